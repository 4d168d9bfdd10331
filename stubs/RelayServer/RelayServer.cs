// Stand-in for the maker's relay server, which is not here. Speaks the relay protocol on loopback:
// REGISTER|id|licence|... -> WAITING; CONNECT|id|licence -> LINK_START to both sides, or NOT_FOUND;
// then copies bytes both ways and closes both sides together. It refuses every licence (LICENSE_IN_USE).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RelayServer
{
    public static class Relay
    {
        private class Host { public TcpClient Client, Peer; }

        private static readonly Dictionary<string, Host> hosts = new Dictionary<string, Host>();

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 7070; // the RelayPort setting's default
            Start(port);
            Console.WriteLine("Relay escuchando en 127.0.0.1:" + port);
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() => { while (true) { TcpClient c = listener.AcceptTcpClient(); new Thread(() => Serve(c)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
        }

        private static void Serve(TcpClient client)
        {
            try
            {
                string[] p = ReadLine(client.GetStream()).Split('|');
                if (p.Length < 3 || (p[0] != "REGISTER" && p[0] != "CONNECT")) { client.Close(); return; }
                if (p[2] != "") { Send(client, "LICENSE_IN_USE"); client.Close(); return; }
                Host host;
                if (p[0] == "REGISTER")
                {
                    host = new Host { Client = client };
                    lock (hosts) hosts[p[1]] = host;
                    Send(client, "WAITING");
                    Pump(client, host);
                    lock (hosts) if (hosts.TryGetValue(p[1], out Host h) && h == host) hosts.Remove(p[1]);
                    return;
                }
                lock (hosts) { if (hosts.TryGetValue(p[1], out host)) hosts.Remove(p[1]); }
                if (host == null) { Send(client, "NOT_FOUND"); client.Close(); return; }
                host.Peer = client;
                Send(host.Client, "LINK_START");
                Send(client, "LINK_START");
                Pump(client, new Host { Client = client, Peer = host.Client });
            }
            catch { client.Close(); }
        }

        // Copies what one side sends to its peer, then closes both when that side closes.
        private static void Pump(TcpClient from, Host link)
        {
            byte[] buffer = new byte[65536];
            int n;
            try { while ((n = from.GetStream().Read(buffer, 0, buffer.Length)) > 0) link.Peer?.GetStream().Write(buffer, 0, n); }
            catch { }
            from.Close();
            link.Peer?.Close();
        }

        private static void Send(TcpClient client, string line)
        {
            byte[] data = Encoding.UTF8.GetBytes(line + "\n");
            client.GetStream().Write(data, 0, data.Length);
        }

        private static string ReadLine(NetworkStream stream)
        {
            List<byte> line = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) > 0 && b != '\n') line.Add((byte)b);
            return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
        }
    }
}
