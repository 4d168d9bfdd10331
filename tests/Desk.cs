using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Support_Desktop;
using Xunit;

namespace SupportDesktop.Tests
{
    // Drives real FIRSTUI windows on one UI thread, against the relay stand-in on a free loopback port.
    public abstract class Desk : IDisposable
    {
        private static readonly Control ui;
        private static readonly List<FIRSTUI> opened = new List<FIRSTUI>();
        protected static readonly int RelayPort = FreePort();
        internal static Support_Desktop.Properties.Settings Settings => Support_Desktop.Properties.Settings.Default;

        static Desk()
        {
            RelayServer.Relay.Start(RelayPort);
            Settings.RelayPort = RelayPort;
            ManualResetEvent ready = new ManualResetEvent(false);
            Control context = null;
            Thread thread = new Thread(() => { context = new Control(); context.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            ui = context;
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Ui(Application.ExitThread);
        }

        protected static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        protected static T Ui<T>(Func<T> f) => (T)ui.Invoke(f);
        protected static void Ui(Action a) => ui.Invoke(a);
        protected static T Get<T>(object o, string field) => Ui(() => (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o));
        protected static string Text(FIRSTUI f, string control) => Ui(() => Get<Control>(f, control).Text);
        protected static string Log(FIRSTUI f) => Text(f, "rtbChat");
        protected static string Id(FIRSTUI f) => Text(f, "IDlabelTxt").Replace(" ", "");
        protected static string Pass(FIRSTUI f) => Text(f, "PassLabelTXT").Replace(" ", "");
        protected static bool Connected(FIRSTUI f) => Get<bool>(f, "connected");
        protected static void Click(FIRSTUI f, string button) => ui.BeginInvoke(new Action(() => Get<Button>(f, button).PerformClick()));
        protected static int Count(string text, string part) => text.Split(new[] { part }, StringSplitOptions.None).Length - 1;

        protected static void WaitFor(Func<bool> condition, string what, int seconds = 20)
        {
            for (DateTime end = DateTime.Now.AddSeconds(seconds); !condition(); Thread.Sleep(100))
                Assert.True(DateTime.Now < end, "No llegó: " + what);
        }

        protected static FIRSTUI Open()
        {
            FIRSTUI f = Ui(() => { FIRSTUI w = new FIRSTUI(); w.Show(); opened.Add(w); return w; });
            WaitFor(() => Text(f, "STATUSLABEL") == "LISTO 🟢" || Text(f, "STATUSLABEL") == "Modo Local", "registro");
            return f;
        }

        protected static (FIRSTUI host, FIRSTUI advisor) Connect(bool autoDesktop = false, bool relay = true, bool shareFirst = false)
        {
            if (!relay) Settings.RelayPort = FreePort();
            FIRSTUI host, advisor;
            try { host = Open(); advisor = Open(); } finally { Settings.RelayPort = RelayPort; }
            Ui(() => Get<CheckBox>(host, "StartDesktopOnConnect").Checked = autoDesktop);
            if (shareFirst) Ui(() => Get<Button>(host, "StartRemoteDESK").PerformClick());
            advisor.AutoConnect(relay ? Id(host) : "127.0.0.1:" + Id(host).Split(':')[1], Pass(host));
            WaitFor(() => Connected(host) && Connected(advisor) && Log(host).Contains("Asesor: "), "sesión");
            return (host, advisor);
        }

        protected static string CloseMessageBox()
        {
            Form box = null;
            WaitFor(() => (box = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm"))) != null, "mensaje");
            return Ui(() => { string caption = box.Text; box.Close(); return caption; });
        }

        protected static RemoteViewer Viewer(FIRSTUI f) => Ui(() => Get<Form>(f, "remoteViewer") is RemoteViewer v && !v.IsDisposed && v.Visible ? v : null);
        protected static Image Frame(FIRSTUI f) => Ui(() => Viewer(f) == null ? null : Get<PictureBox>(Viewer(f), "picture").Image);

        public void Dispose()
        {
            foreach (FIRSTUI f in Ui(() => opened.ToArray()))
                if (Connected(f)) Click(f, "btnDisconnect");
            Ui(() => { foreach (FIRSTUI f in opened) f.Hide(); opened.Clear(); });
        }
    }
}
