using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Support_Desktop
{
    public partial class FIRSTUI : Form
    {
        private volatile bool connected, listenerRunning, screenSharing;
        private bool isRelayConnection, isInitiator, AutoReconnect, isFileTransferring;
        private int failedPasswordAttempts;
        private string localId, localPassword, LastRemoteID, LastRemotePass;
        private TcpClient tcpClient;
        internal NetworkStream netStream;
        private TcpListener tcpListener;
        private Thread listenThread, receiveThread, screenSenderThread;
        private System.Windows.Forms.Timer internetTimer, sessionTimer;
        private DateTime sessionStartTime;
        private readonly Random rnd = new Random();
        private int currentFpsDelay, currentAdaptiveFpsDelay, globalQuality = 60, currentAdaptiveQuality;
        private SharingNotifyForm notificationIndicator;
        private RemoteViewer remoteViewer;
        private ChatNotifyForm chatNotification;
        private FileProgressForm progressForm;
        private readonly Queue<Tuple<string, string>> fileTransferQueue = new Queue<Tuple<string, string>>();
        private string pendingFileToSend, pendingFileTarget, incomingFileName;
        private FileStream incomingFileStream;
        private long incomingFileSize, incomingReceivedBytes;
        private Button btnSendFile;
        private readonly object sendLock = new object(), disconnectLock = new object();
        private static readonly ConditionalWeakTable<NetworkStream, ReadBuffer> readBuffers = new ConditionalWeakTable<NetworkStream, ReadBuffer>();

        private class ReadBuffer { public byte[] Data = new byte[65536]; public int Pos, Len; }

        private bool soyAsesor => isInitiator;
        private string RELAY_IP => Properties.Settings.Default.RelayServer;
        private int RELAY_PORT => Properties.Settings.Default.RelayPort;

        public FIRSTUI()
        {
            InitializeComponent();
            this.Load += (s, e) => { SetupFileTransferUI(); InitHelpers(); StartServerRandomPort(); };
        }

        #region CONEXIÓN

        internal void SendLineOverStream(NetworkStream stream, string line)
        {
            byte[] data = Encoding.UTF8.GetBytes(line + "\n");
            try { lock (sendLock) stream.Write(data, 0, data.Length); } catch { }
        }

        private string ReadLineFromStream(NetworkStream stream, int timeoutMs)
        {
            ReadBuffer buffer = readBuffers.GetOrCreateValue(stream);
            MemoryStream line = new MemoryStream();
            stream.ReadTimeout = timeoutMs;
            while (true)
            {
                if (buffer.Pos == buffer.Len && !FillBuffer(stream, buffer, line.Length == 0)) return null;
                int end = Array.IndexOf(buffer.Data, (byte)'\n', buffer.Pos, buffer.Len - buffer.Pos);
                line.Write(buffer.Data, buffer.Pos, (end < 0 ? buffer.Len : end) - buffer.Pos);
                buffer.Pos = end < 0 ? buffer.Len : end + 1;
                if (end >= 0) return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
            }
        }

        private static bool FillBuffer(NetworkStream stream, ReadBuffer buffer, bool nullOnTimeout)
        {
            try { buffer.Len = stream.Read(buffer.Data, 0, buffer.Data.Length); buffer.Pos = 0; }
            catch (IOException ex) when (nullOnTimeout && ex.InnerException is SocketException se && (se.SocketErrorCode == SocketError.TimedOut || se.SocketErrorCode == SocketError.WouldBlock)) { return false; }
            if (buffer.Len <= 0) throw new IOException("Conexión cerrada.");
            return true;
        }

        private byte[] ReadExactOptimized(NetworkStream stream, int len)
        {
            ReadBuffer buffer = readBuffers.GetOrCreateValue(stream);
            byte[] data = new byte[len];
            int got = Math.Min(len, buffer.Len - buffer.Pos);
            Buffer.BlockCopy(buffer.Data, buffer.Pos, data, 0, got);
            buffer.Pos += got;
            while (got < len)
            {
                int n = stream.Read(data, got, len - got);
                if (n <= 0) throw new IOException("Conexión cerrada.");
                got += n;
            }
            return data;
        }

        private string GeneratePassword(int length)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            byte[] bytes = new byte[length];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return new string(bytes.Select(b => chars[b % chars.Length]).ToArray());
        }

        private string GetHardwareIdentifier()
        {
            string raw = "";
            try
            {
                foreach (string[] q in new[] { new[] { "Win32_Processor", "ProcessorId" }, new[] { "Win32_BaseBoard", "SerialNumber" } })
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT " + q[1] + " FROM " + q[0]))
                        foreach (ManagementObject mo in searcher.Get()) raw += mo[q[1]];
            }
            catch { raw = Environment.MachineName; }
            using (SHA256 sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(raw)).Select(b => b.ToString("x2")));
        }

        private string GetLicenseStringForServer()
        {
            return (Properties.Settings.Default.LicenseKey ?? "").Trim().Replace("|", "");
        }

        private bool IsAccessAllowed()
        {
            if (GetLicenseStringForServer() != "") return true;
            MessageBox.Show("Se requiere una licencia válida para conectar con otro equipo.", "Licencia requerida", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        private string GetPhysicalIPAdress()
        {
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                if (ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    foreach (UnicastIPAddressInformation ip in ni.GetIPProperties().UnicastAddresses)
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork) return ip.Address.ToString();
            return "127.0.0.1";
        }

        private void ToggleConnectionControls(bool enabled)
        {
            if (this.InvokeRequired) { this.BeginInvoke(new Action(() => ToggleConnectionControls(enabled))); return; }
            TextBOXID.Enabled = PassBOXID.Enabled = btnConnect.Enabled = enabled;
            btnDisconnect.Enabled = !enabled;
        }

        private void DisconnectInternal(bool fromInitiator)
        {
            bool wasActive;
            lock (disconnectLock)
            {
                wasActive = connected || listenerRunning;
                connected = false; listenerRunning = false;
                try { netStream?.Close(); tcpClient?.Close(); tcpListener?.Stop(); } catch { }
                netStream = null; tcpClient = null; tcpListener = null;
            }
            if (!this.IsHandleCreated) return;
            this.BeginInvoke(new Action(() =>
            {
                if (screenSharing) StopSharing();
                StopSessionTimer();
                foreach (Form f in new Form[] { remoteViewer, chatNotification, progressForm }) if (f != null && !f.IsDisposed) f.Close();
                incomingFileStream?.Close(); incomingFileStream = null;
                fileTransferQueue.Clear(); isFileTransferring = false;
                STATUSLABEL.Text = "DESCONECTADO"; STATUSLABEL.ForeColor = Color.Red;
                ToggleConnectionControls(true);
                if (wasActive) { AppendToChat("[System]", "Sesión finalizada.", false); StartServerRandomPort(); }
            }));
        }

        private void StartPingThread()
        {
            NetworkStream stream = netStream;
            new Thread(() => { while (connected && netStream == stream) { Thread.Sleep(5000); if (connected) SendLineOverStream(stream, "PING|"); } }) { IsBackground = true }.Start();
        }

        private void CheckInternetAndUpdateStatus()
        {
            bool online = NetworkInterface.GetIsNetworkAvailable();
            lblInternet.Text = online ? "Internet: Conectado 🟢" : "Internet: Sin conexión 🔴";
            lblInternet.ForeColor = online ? Color.Green : Color.Red;
        }

        private void InternetTimer_Tick(object sender, EventArgs e) { CheckInternetAndUpdateStatus(); }

        private void NewConnection_Click(object sender, EventArgs e) { new FIRSTUI().Show(); }

        private void OpenChatWindow() { this.Activate(); txtChat.Focus(); }

        #endregion

        #region CHAT Y PERFIL

        private void AppendToChat(string sender, string text, bool isConversation)
        {
            if (this.InvokeRequired) { this.BeginInvoke(new Action(() => AppendToChat(sender, text, isConversation))); return; }
            rtbChat.SelectionStart = rtbChat.TextLength;
            rtbChat.SelectionColor = isConversation ? Color.Black : Color.Gray;
            rtbChat.AppendText(sender + ": " + text + Environment.NewLine);
            rtbChat.ScrollToCaret();
        }

        private void txtChat_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            string text = txtChat.Text.Trim();
            if (!connected || text == "") return;
            SendLineOverStream(netStream, "MSG|" + text);
            AppendToChat("Yo", text, true);
            txtChat.Clear();
        }

        private void PlayNotificationSound() { System.Media.SystemSounds.Asterisk.Play(); }

        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO { public uint cbSize; public IntPtr hwnd; public uint dwFlags, uCount, dwTimeout; }

        [DllImport("user32.dll")] private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        private void FlashApplicationWindow()
        {
            this.BeginInvoke(new Action(() =>
            {
                if (Form.ActiveForm == this) return;
                FLASHWINFO info = new FLASHWINFO { hwnd = this.Handle, dwFlags = 15, uCount = uint.MaxValue };
                info.cbSize = (uint)Marshal.SizeOf(info);
                FlashWindowEx(ref info);
            }));
        }

        private string[] GetProfileValues()
        {
            string safeName = string.IsNullOrEmpty(Properties.Settings.Default.AdvisorName) ? "Asesor" : Properties.Settings.Default.AdvisorName.Replace("|", "");
            string safeExt = string.IsNullOrEmpty(Properties.Settings.Default.AdvisorExtension) ? "000" : Properties.Settings.Default.AdvisorExtension.Replace("|", "");
            string photoHex = "default";

            try { if (File.Exists(Properties.Settings.Default.AdvisorPhotoPath)) { using (Image img = Image.FromFile(Properties.Settings.Default.AdvisorPhotoPath)) { using (Bitmap b = new Bitmap(img, new Size(64, 64))) { using (MemoryStream ms = new MemoryStream()) { b.Save(ms, ImageFormat.Jpeg); photoHex = Convert.ToBase64String(ms.ToArray()); } } } } } catch { photoHex = "default"; }
            return new[] { safeName, safeExt, photoHex };
        }

        private void SendProfileData() { SendLineOverStream(netStream, "PROFILE|" + string.Join("|", GetProfileValues())); }

        private void HandleProfileIncoming(string line)
        {
            string[] p = line.Split('|');
            Image photo = p[3] == "default" ? null : Image.FromStream(new MemoryStream(Convert.FromBase64String(p[3])));
            this.BeginInvoke(new Action(() =>
            {
                pictureBoxAdvisor.Image = photo;
                panelAdvisorPhoto.Invalidate();
                AppendToChat("[System]", (soyAsesor ? "Cliente: " : "Asesor: ") + p[1] + " - Ext. " + p[2], false);
            }));
        }

        #endregion

        #region PANTALLA Y CONTROL

        private void ScreenSenderLoop()
        {
            NetworkStream stream = netStream;
            SendLineOverStream(stream, "CMD|desktopStarted|");
            ImageCodecInfo jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            Rectangle bounds = Screen.PrimaryScreen.Bounds;
            while (screenSharing && connected)
            {
                try
                {
                    using (Bitmap bmp = new Bitmap(bounds.Width, bounds.Height))
                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (Graphics g = Graphics.FromImage(bmp)) g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                        EncoderParameters quality = new EncoderParameters(1);
                        quality.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)currentAdaptiveQuality);
                        bmp.Save(ms, jpeg, quality);
                        Stopwatch watch = Stopwatch.StartNew();
                        lock (sendLock)
                        {
                            SendLineOverStream(stream, "FRAME|" + ms.Length);
                            stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                        }
                        bool slow = watch.ElapsedMilliseconds > currentFpsDelay;
                        currentAdaptiveQuality = slow ? Math.Max(20, currentAdaptiveQuality - 10) : Math.Min(globalQuality, currentAdaptiveQuality + 5);
                        currentAdaptiveFpsDelay = slow ? Math.Min(500, currentAdaptiveFpsDelay + 20) : Math.Max(currentFpsDelay, currentAdaptiveFpsDelay - 10);
                    }
                }
                catch { break; }
                Thread.Sleep(currentAdaptiveFpsDelay);
            }
            SendLineOverStream(stream, "CMD|desktopStopped|");
        }

        private void HandleIncoming(string line)
        {
            string command = line.Split('|')[1];
            if (command == "openDesktopRequest") StartSharing();
            else if (command == "closeDesktopRequest" && screenSharing) StopSharing();
            else if (command == "desktopStarted")
                this.BeginInvoke(new Action(() => { if (remoteViewer == null || remoteViewer.IsDisposed) { remoteViewer = new RemoteViewer(this); remoteViewer.Show(); } }));
            else if (command == "desktopStopped")
                this.BeginInvoke(new Action(() => { if (remoteViewer != null && !remoteViewer.IsDisposed) remoteViewer.Close(); }));
        }

        [DllImport("user32.dll")] private static extern void mouse_event(uint dwFlags, int dx, int dy, uint dwData, UIntPtr dwExtraInfo);

        [DllImport("user32.dll")] private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

        private void HandleControlMessage(string line)
        {
            if (!screenSharing) return;
            string[] p = line.Split('|');
            if (p[1] == "MOVE") Cursor.Position = new Point(int.Parse(p[2]), int.Parse(p[3]));
            else if (p[1] == "DOWN" || p[1] == "UP")
            {
                Rectangle screen = Screen.PrimaryScreen.Bounds;
                uint button = (p[2] == "R" ? 0x08u : 0x02u) * (p[1] == "UP" ? 2u : 1u);
                mouse_event(0x8001 | button, int.Parse(p[3]) * 65535 / (screen.Width - 1), int.Parse(p[4]) * 65535 / (screen.Height - 1), 0, UIntPtr.Zero);
            }
            else if (p[1] == "KEYDOWN" || p[1] == "KEYUP") keybd_event(byte.Parse(p[2]), 0, p[1] == "KEYUP" ? 2u : 0u, UIntPtr.Zero);
        }

        #endregion

        #region ARCHIVOS

        private void HandleFileAck(string line)
        {
            string path = pendingFileToSend, name = Path.GetFileName(pendingFileToSend), target = pendingFileTarget;
            NetworkStream stream = netStream;
            if (line.StartsWith("FILE_ACK|YES"))
            {
                new Thread(() =>
                {
                    try
                    {
                        using (FileStream fs = File.OpenRead(path))
                        {
                            byte[] chunk = new byte[49152];
                            int n;
                            while ((n = fs.Read(chunk, 0, chunk.Length)) > 0) SendLineOverStream(stream, "FILE_DATA|" + Convert.ToBase64String(chunk, 0, n));
                        }
                        SendLineOverStream(stream, "FILE_END|");
                        if (!target.Contains("SXViewer_Clipboard")) AppendToChat("[Archivo]", "Enviado: " + name, true);
                    }
                    catch (Exception ex) { AppendToChat("[Archivo]", "Error al enviar " + name + ": " + ex.Message, true); }
                    isFileTransferring = false;
                    ProcessNextFileTransfer();
                }) { IsBackground = true }.Start();
                return;
            }
            AppendToChat("[Archivo]", "El equipo remoto no pudo recibir: " + name, true);
            isFileTransferring = false;
            ProcessNextFileTransfer();
        }

        private void HandleFileData(string line)
        {
            byte[] data = Convert.FromBase64String(line.Substring(10));
            incomingFileStream.Write(data, 0, data.Length);
            incomingReceivedBytes += data.Length;
            if (incomingFileName.Contains("SXViewer_Clipboard")) return;
            int percent = incomingFileSize > 0 ? (int)(incomingReceivedBytes * 100 / incomingFileSize) : 100;
            string title = "Recibiendo: " + Path.GetFileName(incomingFileName);
            this.BeginInvoke(new Action(() => { if (progressForm != null && !progressForm.IsDisposed) progressForm.UpdateProgress(percent, title, percent + "%"); }));
        }

        private void HandleFileEnd()
        {
            string savedPath = incomingFileName;
            incomingFileStream?.Close();
            incomingFileStream = null;
            this.BeginInvoke(new Action(() =>
            {
                if (progressForm != null && !progressForm.IsDisposed) progressForm.Close();
                AppendToChat("[Archivo]", "Recibido. Guardado en: " + savedPath, true);
            }));
        }

        #endregion
    }

    internal static class ControlExtensions
    {
        public static T InvokeIfRequired<T>(this Control control, Func<T> func)
        {
            return control.InvokeRequired ? (T)control.Invoke(func) : func();
        }
    }
}
