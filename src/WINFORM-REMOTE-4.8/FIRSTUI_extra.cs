using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Management;
using Open.Nat;

namespace Support_Desktop
{
    public partial class FIRSTUI : Form
    {
        #region IMPLEMENTACIÓN DE ARRASTRA Y SUELTA (Drag & Drop)

        private void SetupFileTransferUI()
        {
            this.AllowDrop = true;
            this.DragEnter += FIRSTUI_DragEnter;
            this.DragDrop += FIRSTUI_DragDrop;

            Button existingBtn = Controls.Find("btnSendFile", true).FirstOrDefault() as Button;

            if (existingBtn != null)
            {
                btnSendFile = existingBtn;
            }
            else
            {
                btnSendFile = new Button();
                btnSendFile.Name = "btnSendFile";
                btnSendFile.Text = "Transferencia Rapida";
                btnSendFile.Size = new Size(100, 35);

                if (txtChat != null)
                {
                    btnSendFile.Location = new Point(txtChat.Location.X, txtChat.Location.Y - 35);
                }
                else
                {
                    btnSendFile.Location = new Point(10, 10);
                }

                btnSendFile.BackColor = Color.LightGray;
                this.Controls.Add(btnSendFile);
                btnSendFile.BringToFront();
            }

            btnSendFile.Click -= BtnSendFile_Click;
            btnSendFile.Click += BtnSendFile_Click;
            btnSendFile.Visible = false;
        }

        public void ToggleFileButton(bool visible)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => ToggleFileButton(visible)));
                return;
            }

            btnSendFile.Visible = visible;
        }

        private void FIRSTUI_DragEnter(object sender, DragEventArgs e)
        {
            if (connected && e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effect = DragDropEffects.Copy;
            }
            else
            {
                e.Effect = DragDropEffects.None;
            }
        }

        private void FIRSTUI_DragDrop(object sender, DragEventArgs e)
        {
            if (!connected) return;

            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (files != null && files.Length > 0)
            {
                foreach (string file in files)
                {
                    StartFileTransferRequest(file);
                }
            }
        }

        private void BtnSendFile_Click(object sender, EventArgs e)
        {
            if (!connected) return;

            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Multiselect = true;
                ofd.Title = "Seleccionar archivo para enviar";
                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    foreach (string path in ofd.FileNames)
                    {
                        StartFileTransferRequest(path);
                    }
                }
            }
        }

        private void panelAdvisorPhoto_Paint(object sender, PaintEventArgs e)
        {
            if (pictureBoxAdvisor != null && pictureBoxAdvisor.Image != null)
            {
                Image img = pictureBoxAdvisor.Image;
                float panelRatio = (float)panelAdvisorPhoto.Width / panelAdvisorPhoto.Height;
                float imgRatio = (float)img.Width / img.Height;

                int drawWidth, drawHeight, x, y;

                if (panelRatio > imgRatio)
                {
                    drawHeight = panelAdvisorPhoto.Height;
                    drawWidth = (int)(panelAdvisorPhoto.Height * imgRatio);
                    y = 0;
                    x = (panelAdvisorPhoto.Width - drawWidth) / 2;
                }
                else
                {
                    drawWidth = panelAdvisorPhoto.Width;
                    drawHeight = (int)(panelAdvisorPhoto.Width / imgRatio);
                    x = 0;
                    y = (panelAdvisorPhoto.Height - drawHeight) / 2;
                }

                e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                e.Graphics.DrawImage(img, new Rectangle(x, y, drawWidth, drawHeight));
            }
        }

        #endregion

        #region HELPERS (UI, TIMERS & ID)

        private void InitHelpers()
        {
            internetTimer = new System.Windows.Forms.Timer();
            internetTimer.Interval = 4000;
            internetTimer.Tick += InternetTimer_Tick;
            internetTimer.Start();

            CheckInternetAndUpdateStatus();
            sessionTimer = new System.Windows.Forms.Timer();
            sessionTimer.Interval = 1000; 
            sessionTimer.Tick += SessionTimer_Tick;
        }

        private void SessionTimer_Tick(object sender, EventArgs e)
        {
            if (connected && SesionTime != null)
            {
                TimeSpan elapsed = DateTime.Now - sessionStartTime;
                SesionTime.Text = elapsed.ToString(@"hh\:mm\:ss"); 
            }
        }

        private void StartSessionTimer()
        {
            sessionStartTime = DateTime.Now;
            sessionTimer.Start();
            if (SesionTime != null) SesionTime.Text = "00:00:00";
        }

        private void StopSessionTimer()
        {
            sessionTimer.Stop();
        }

        private string GenerateRandomNumericID(int length = 6)
        {
            const string chars = "0123456789";
            return new string(Enumerable.Range(0, length).Select(_ => chars[rnd.Next(chars.Length)]).ToArray());
        }

        private string FormatSpaced(string input, int interval)
        {
            if (string.IsNullOrEmpty(input)) return input;
            input = input.Replace(" ", "");
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < input.Length; i++)
            {
                if (i > 0 && i % interval == 0) sb.Append(" ");
                sb.Append(input[i]);
            }
            return sb.ToString();
        }

        private async Task StartServerRandomPort() 
        {
            // Solo regeneramos el ID y la Contraseña si NO hay intentos fallidos pendientes.
            // Si estamos reiniciando la escucha tras un fallo, conservamos lo que estaba mostrado en pantalla.
            if (failedPasswordAttempts == 0)
            {
                localPassword = GeneratePassword(6).Trim();
                localId = GenerateRandomNumericID(9); 
            }

            this.BeginInvoke(new Action(() => {
                IDlabelTxt.Text = "Registrando...";
                PassLabelTXT.Text = FormatSpaced(localPassword, 3);
                STATUSLABEL.Text = "ESPERANDO...";
                STATUSLABEL.ForeColor = Color.Green;
            }));

            try {
                await StartRelayHost(localId);
            }
            catch (Exception ex) {
                AppendToChat("[System]", "Relay falló: " + ex.Message, false); 
                await StartLegacyHost();
            }
        }

        private async Task StartRelayHost(string publicId) {
            AppendToChat("[System]", "Conectando a los servidores...", false);

            tcpClient = new TcpClient();
            tcpClient.NoDelay = true;
            tcpClient.ReceiveBufferSize = 5242880;
            tcpClient.SendBufferSize = 5242880;

            await tcpClient.ConnectAsync(RELAY_IP, RELAY_PORT);
            netStream = tcpClient.GetStream();

            string cleanLocalKey = GetLicenseStringForServer();
            string[] profile = GetProfileValues();
            string safeName = profile[0], safeExt = profile[1], photoHex = profile[2];
            string safeMachineKey = GetHardwareIdentifier().Replace("|", "").Replace("~", "");

            SendLineOverStream(netStream, "REGISTER|" + publicId + "|" + cleanLocalKey + "|" + safeName + "|" + safeExt + "|" + photoHex + "|" + safeMachineKey);

            string response = ReadLineFromStream(netStream, 10000);

            if (response == "LICENSE_IN_USE")
            {
                MessageBox.Show("Error: Esta licencia ya está siendo usada en otro equipo.");
                DisconnectInternal(false);
                return;
            }

            if (response != null && response.StartsWith("WAITING"))
            {
                localId = publicId;
                listenerRunning = true;
                isRelayConnection = true;
                isInitiator = false;

                this.BeginInvoke(new Action(() => {
                    IDlabelTxt.Text = FormatSpaced(localId, 3);
                    STATUSLABEL.Text = "LISTO 🟢";
                    STATUSLABEL.ForeColor = Color.Green;
                    AppendToChat("[System]", "ID: " + FormatSpaced(localId, 3), false);
                }));

                listenThread = new Thread(RelayWaitLoop);
                listenThread.IsBackground = true;
                listenThread.Start();

                ToggleConnectionControls(true);
            }
            else throw new Exception("Rechazado por el servidor.");
        }

        private void RelayWaitLoop() 
        {
            NetworkStream currentStream = netStream;

            try
            {
                while (listenerRunning && currentStream != null)
                {
                    string line = "";

                    while (listenerRunning && currentStream != null)
                    {
                        line = ReadLineFromStream(currentStream, 5000);

                        if (line == null)
                        {
                            if (listenerRunning) continue; 
                            else return; 
                        }

                        if (line.Trim() == "LINK_START") break; 
                    }

                    if (!listenerRunning || currentStream == null) return;

                    this.BeginInvoke(new Action(() => {
                        STATUSLABEL.Text = "Verificando...";
                        AppendToChat("[System]", "Enlace detectado. Autenticando...", false);
                    }));

                    string authIntent = ReadLineFromStream(currentStream, 20000);

                    if (authIntent != null && authIntent.StartsWith("AUTH|"))
                    {
                        string userPass = authIntent.Substring(5).Trim();

                        if (userPass == localPassword) 
                        {
                            failedPasswordAttempts = 0; // Se reinicia el contador
                            SendLineOverStream(currentStream, "AUTH_OK");
                            connected = true;

                            this.BeginInvoke(new Action(() => {
                                STATUSLABEL.Text = "ASESOR CONECTADO ☑";
                                STATUSLABEL.ForeColor = Color.LightGreen;
                                AppendToChat("[System]", "Conexión establecida. Iniciando servicios...", false);
                            }));

                            this.BeginInvoke(new Action(() => {
                                StartSessionTimer();
                            }));

                            ToggleConnectionControls(false);
                            SendProfileData();

                            receiveThread = new Thread(ReceiveLoop);
                            receiveThread.IsBackground = true;
                            receiveThread.Start();
                            StartPingThread(); 

                            this.BeginInvoke(new Action(() => {
                                if (StartDesktopOnConnect.Checked)
                                {
                                    StartSharing(); 
                                }
                            }));

                            break; 
                        }
                        else
                        {
                            failedPasswordAttempts++; // Incrementa contador
                            SendLineOverStream(currentStream, "AUTH_FAIL");

                            if (failedPasswordAttempts >= 3)
                            {
                                failedPasswordAttempts = 0; // Resetea para la próxima ronda
                                this.BeginInvoke(new Action(() => {
                                    AppendToChat("[System]", "3 Intentos fallidos. Generando nuevo ID y Contraseña...", false);
                                }));
                                DisconnectInternal(false);
                                return; 
                            }
                            else
                            {
                                this.BeginInvoke(new Action(() => {
                                    AppendToChat("[System]", $"Intento de contraseña incorrecto ({failedPasswordAttempts}/3)", false);
                                }));
                            }
                        }
                    }
                }
            }
            catch (Exception )
            {
                DisconnectInternal(false);
            }
        }

        private async Task StartLegacyHost() {
            int port = rnd.Next(49152, 65535);
            string ipDisplay = GetPhysicalIPAdress();
            try {
                var discoverer = new NatDiscoverer();
                var device = await discoverer.DiscoverDeviceAsync(PortMapper.Upnp, new CancellationTokenSource(RELAY_PORT));
                var extIp = await device.GetExternalIPAsync();
                await device.CreatePortMapAsync(new Mapping(Protocol.Tcp, port, port, "SupportApp"));
                ipDisplay = extIp.ToString();
            } catch { }
            localId = ipDisplay + ":" + port.ToString();
            tcpListener = new TcpListener(IPAddress.Any, port);
            tcpListener.Start();
            listenerRunning = true;
            isRelayConnection = false;
            listenThread = new Thread(() => LegacyAcceptLoop(tcpListener));
            listenThread.IsBackground = true;
            listenThread.Start();
            this.BeginInvoke(new Action(() => { IDlabelTxt.Text = FormatSpaced(localId, 3); STATUSLABEL.Text = "Modo Local"; STATUSLABEL.ForeColor = Color.Orange; }));
            ToggleConnectionControls(false);
        }

        private void LegacyAcceptLoop(TcpListener listener) {
            try {
                while (listenerRunning) {
                    TcpClient client = listener.AcceptTcpClient();
                    client.NoDelay = true; client.ReceiveBufferSize = 1048576; client.SendBufferSize = 1048576;
                    if (connected) { client.Close(); continue; }

                    NetworkStream s = client.GetStream();
                    string authLine = ReadLineFromStream(s, 5000);
                    if (authLine != null && authLine.StartsWith("AUTH|")) {
                        string userPass = authLine.Substring(5);

                        if (userPass == localPassword) {
                            failedPasswordAttempts = 0; // Se reinicia el contador
                            SendLineOverStream(s, "AUTH_OK"); 
                            tcpClient = client; netStream = s; connected = true; isInitiator = false;
                            this.BeginInvoke(new Action(() => STATUSLABEL.Text = "CONECTADO (LAN)"));
                            this.BeginInvoke(new Action(() => StartSessionTimer()));
                            SendProfileData();
                            receiveThread = new Thread(ReceiveLoop); receiveThread.IsBackground = true; receiveThread.Start(); 
                            StartPingThread();
                            this.BeginInvoke(new Action(() => { if (StartDesktopOnConnect.Checked) { StartSharing(); } }));
                        } else {
                            failedPasswordAttempts++; // Incrementa contador
                            SendLineOverStream(s, "AUTH_FAIL");

                            if (failedPasswordAttempts >= 3)
                            {
                                failedPasswordAttempts = 0;
                                this.BeginInvoke(new Action(() => {
                                    AppendToChat("[System]", "3 Intentos fallidos. Reiniciando conexión local...", false);
                                }));
                                client.Close(); 
                                DisconnectInternal(false);
                            }
                            else
                            {
                                this.BeginInvoke(new Action(() => {
                                    AppendToChat("[System]", $"Intento de contraseña incorrecto ({failedPasswordAttempts}/3)", false);
                                }));
                                client.Close();
                            }
                        }
                    } else {
                        client.Close();
                    }
                }
            } catch { }
        }

        private void StartChat_Click(object sender, EventArgs e)
        {
            if (!IsAccessAllowed()) return;
            string remote = this.InvokeIfRequired(() => TextBOXID.Text.Replace(" ", "").Trim());
            string pw = this.InvokeIfRequired(() => PassBOXID.Text.Replace(" ", "").Trim());
            if (string.IsNullOrEmpty(remote) || string.IsNullOrEmpty(pw)) { MessageBox.Show("Faltan datos de conexión."); return; }

            if (remote == localId)
            {
                var result = MessageBox.Show(
                    "Estás intentando conectarte a este mismo equipo (Loopback).\n\nPara hacer esto, se debe abrir una nueva pestaña de conexión.\n¿Deseas continuar?",
                    "Conexión a Propio Equipo",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information);

                if (result == DialogResult.Yes)
                    OpenNewTabAndAutoConnect(remote, pw);
                return;
            }

            ToggleConnectionControls(false); 
            LastRemoteID = remote; LastRemotePass = pw; 
            AutoReconnect = false; 
            new Thread(() => ConnectToRemote(remote, pw)) { IsBackground = true }.Start();
        }

        public void AutoConnect(string id, string pass)
        {
            if (this.InvokeRequired) { this.BeginInvoke(new Action(() => AutoConnect(id, pass))); return; }
            TextBOXID.Text = id;
            PassBOXID.Text = pass;
            ToggleConnectionControls(false);
            new Thread(() => ConnectToRemote(id.Replace(" ", ""), pass.Replace(" ", ""))) { IsBackground = true }.Start();
        }

        private void OpenNewTabAndAutoConnect(string id, string pass)
        {
            NewConnection_Click(null, null);
        }

        private void ConnectToRemote(string remoteAddress, string password) {
            try {
                bool isDirectIP = remoteAddress.Contains(":");
                tcpClient = new TcpClient(); tcpClient.NoDelay = true; tcpClient.ReceiveBufferSize = 1048576; tcpClient.SendBufferSize = 1048576;

                if (isDirectIP) {
                    string[] p = remoteAddress.Split(':'); tcpClient.Connect(IPAddress.Parse(p[0]), int.Parse(p[1])); netStream = tcpClient.GetStream();
                } else {
                    this.BeginInvoke(new Action(() => AppendToChat("[System]", "Buscando ID...", false)));
                    tcpClient.Connect(RELAY_IP, RELAY_PORT); 
                    netStream = tcpClient.GetStream();

                    string cleanLocalKey = GetLicenseStringForServer(); 

                    SendLineOverStream(netStream, "CONNECT|" + remoteAddress + "|" + cleanLocalKey);

                    string response = ReadLineFromStream(netStream, 15000); 

                    if (response == "LICENSE_IN_USE") {
                        this.BeginInvoke(new Action(() => {
                            MessageBox.Show("Tu licencia ya está en uso en otra sesión.", "Licencia en uso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }));
                        DisconnectInternal(true);
                        return;
                    }
                    if (response == "NOT_FOUND" || string.IsNullOrEmpty(response) || !response.Contains("LINK_START")) {
                        this.BeginInvoke(new Action(() => {
                            MessageBox.Show("El ID introducido no existe o el equipo remoto no está en línea.", "ID Incorrecto", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            STATUSLABEL.Text = "ID No Encontrado";
                            STATUSLABEL.ForeColor = Color.Orange;
                        }));
                        DisconnectInternal(true);
                        return;
                    }
                }

                Thread.Sleep(1000); 

                string cleanExtPass = password.Trim();
                SendLineOverStream(netStream, "AUTH|" + cleanExtPass);

                string authResult = ReadLineFromStream(netStream, 20000);

                if (authResult == "AUTH_OK") {
                    connected = true;
                    isInitiator = true; AutoReconnect = false; 
                    SendProfileData(); 

                    this.BeginInvoke(new Action(() => {
                        AppendToChat("[System]", "Conectado!", false);
                        STATUSLABEL.Text = "☑ Conectado a " + remoteAddress;
                        STATUSLABEL.ForeColor = Color.Green;
                        OpenChatWindow(); 
                    }));

                    this.BeginInvoke(new Action(() => {
                        StartSessionTimer();
                    }));

                    ToggleConnectionControls(false); 
                    receiveThread = new Thread(ReceiveLoop);
                    receiveThread.IsBackground = true;
                    receiveThread.Start();
                    StartPingThread(); 

                    this.BeginInvoke(new Action(() => {
                        if (StartDesktopOnConnect.Checked)
                        {
                            SendLineOverStream(netStream, "CMD|openDesktopRequest|");
                            AppendToChat("[System]", "Solicitando escritorio automáticamente...", false);
                        }
                    }));
                }
                else {
                    this.BeginInvoke(new Action(() => {
                        MessageBox.Show("Contraseña incorrecta Verifique la Contraseña", "Error de Autenticación", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }));
                    DisconnectInternal(true);
                }
            } catch (Exception ex) {
                this.BeginInvoke(new Action(() => {
                    AppendToChat("[System]", "Error: " + ex.Message, false);
                    STATUSLABEL.Text = "Error Conexion";
                    STATUSLABEL.ForeColor = Color.Red;
                }));
                DisconnectInternal(true);
            }
        }

        private void StartRemoteDESK_Click(object sender, EventArgs e)
        {
            if (isInitiator && connected) {
                SendLineOverStream(netStream, "CMD|openDesktopRequest|");
                AppendToChat("[System]", "Solicitando escritorio...", false);
            }
            else if (!isInitiator && connected) {
                if (!screenSharing) StartSharing();
                else StopSharing();
            }
            else {
                if (!listenerRunning) StartServerRandomPort(); 
                if (!screenSharing) { screenSharing = true; StartRemoteDESK.Text = "🔴 Detener Pantalla"; }
                else { screenSharing = false; StartRemoteDESK.Text = "🖥 Compartir Pantalla"; }
            }
        }

        private void StartSharing() {
            if (screenSharing && screenSenderThread != null && screenSenderThread.IsAlive) return;
            screenSharing = true;

            if (screenSenderThread != null && screenSenderThread.IsAlive) {
                try { screenSenderThread.Abort(); } catch { }
            }

            currentFpsDelay = Properties.Settings.Default.VideoFPSDelay < 16 ? 16 : Properties.Settings.Default.VideoFPSDelay;
            currentAdaptiveFpsDelay = currentFpsDelay;
            currentAdaptiveQuality = globalQuality;

            screenSenderThread = new Thread(ScreenSenderLoop);
            screenSenderThread.IsBackground = true;
            screenSenderThread.Start();

            this.Invoke(new Action(() => {
                if (notificationIndicator == null || notificationIndicator.IsDisposed) {
                    notificationIndicator = new SharingNotifyForm("Asesor"); notificationIndicator.Show();
                }
                StartRemoteDESK.Text = "Detener Pantalla";
                ToggleFileButton(true); 
            }));
            AppendToChat("[System]", "Compartiendo pantalla...", false);
        }

        private void StopSharing() 
        { 
            screenSharing = false;

            this.Invoke(new Action(() => {
                if (notificationIndicator != null && !notificationIndicator.IsDisposed) 
                    notificationIndicator.Close();
                StartRemoteDESK.Text = "Compartir Pantalla";
                ToggleFileButton(false); 
            }));

            AppendToChat("[System]", "Pantalla detenida.", false); 
        }

        private void ReceiveLoop() {
            NetworkStream currentStream = netStream;
            try {
                while (connected && currentStream != null) {
                    string line = ReadLineFromStream(currentStream, 60000);

                    if (line == null) {
                        if (connected) continue; 
                        else break; 
                    }

                    if (line.StartsWith("FRAME|")) { 
                        int len; 
                        if (int.TryParse(line.Substring(6), out len) && len > 0 && len < 5000000) { 
                            byte[] data = ReadExactOptimized(currentStream, len); 
                            if (data != null && remoteViewer != null && !remoteViewer.IsDisposed) {
                                remoteViewer.UpdateImage(data); 
                            }
                        } 
                    }
                    else if (line.StartsWith("PING|")) { SendLineOverStream(currentStream, "PONG|"); }
                    else if (line.StartsWith("PONG|")) { }
                    else if (line.StartsWith("CTRL|")) { HandleControlMessage(line); }
                    else if (line.StartsWith("CMD|")) { HandleIncoming(line); }
                    else if (line.StartsWith("PROFILE|")) { HandleProfileIncoming(line); }

                    else if (line.StartsWith("FILE_REQ|")) { HandleFileRequest(line); }
                    else if (line.StartsWith("FILE_ACK|")) { HandleFileAck(line); }
                    else if (line.StartsWith("FILE_DATA|")) { HandleFileData(line); }
                    else if (line.StartsWith("FILE_END|")) { HandleFileEnd(); }

                    else if (line.StartsWith("MSG|"))
                    {
                        string content = line.Length > 4 ? line.Substring(4) : line;

                        // El remitente se calcula dinámicamente aquí en el receptor
                        string remitente = soyAsesor ? "CLIENTE" : "ASESOR";

                        AppendToChat(remitente, content, true);
                        PlayNotificationSound();
                        FlashApplicationWindow();

                        this.BeginInvoke(new Action(() => {
                            ShowChatNotification(remitente + ": " + content);
                        }));
                    }
                }
            } catch { }
            finally { if (connected) DisconnectInternal(false); }
        }

        private void ShowChatNotification(string msg)
        {
            if (chatNotification == null || chatNotification.IsDisposed)
            {
                chatNotification = new ChatNotifyForm(msg);
                chatNotification.Show();
            }
            else
            {
                chatNotification.UpdateMessage(msg);
                chatNotification.BringToFront();
            }
        }

        public void StartFileTransferRequest(string path, string targetRemotePath = "")
        {
            fileTransferQueue.Enqueue(new Tuple<string, string>(path, targetRemotePath));
            ProcessNextFileTransfer();
        }

        private void ProcessNextFileTransfer()
        {
            if (this.InvokeRequired) { this.BeginInvoke(new Action(ProcessNextFileTransfer)); return; }
            if (isFileTransferring || fileTransferQueue.Count == 0) return;

            isFileTransferring = true;
            var item = fileTransferQueue.Dequeue();
            string path = item.Item1;
            string targetPath = item.Item2;

            if (!File.Exists(path)) { isFileTransferring = false; ProcessNextFileTransfer(); return; }

            long size = new FileInfo(path).Length;
            string name = Path.GetFileName(path);

            pendingFileToSend = path;
            pendingFileTarget = targetPath;

            string msg = $"FILE_REQ|{name}|{size}|{targetPath}";
            if (!targetPath.Contains("SXViewer_Clipboard"))
                AppendToChat("[Archivo]", $"Solicitando enviar: {name} ({size / 1024} KB)", true);
            SendLineOverStream(netStream, msg);
        }

        private void HandleFileRequest(string line)
        {
            try
            {
                string[] parts = line.Split('|');
                if (parts.Length < 3) return;
                string name = parts[1]; long size; long.TryParse(parts[2], out size);
                string specificPath = parts.Length > 3 ? parts[3] : "";
                bool isClipboardFile = specificPath.Contains("SXViewer_Clipboard");

                this.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (incomingFileStream != null)
                        {
                            incomingFileStream.Close();
                            incomingFileStream = null;
                        }

                        string downloadsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

                        if (!Directory.Exists(downloadsPath))
                        {
                            downloadsPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                        }

                        if (!string.IsNullOrEmpty(specificPath) && Directory.Exists(specificPath)
                            && (Path.GetFullPath(specificPath) + Path.DirectorySeparatorChar).StartsWith(Path.GetFullPath(downloadsPath) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        {
                            downloadsPath = specificPath;
                        }

                        string safeName = name;
                        foreach (char c in Path.GetInvalidFileNameChars()) safeName = safeName.Replace(c, '_');

                        string finalPath = Path.Combine(downloadsPath, safeName);

                        if (File.Exists(finalPath))
                        {
                            safeName = Path.GetFileNameWithoutExtension(safeName) + "_" + DateTime.Now.Ticks + Path.GetExtension(safeName);
                            finalPath = Path.Combine(downloadsPath, safeName);
                        }

                        incomingFileName = finalPath;
                        incomingFileSize = size;
                        incomingReceivedBytes = 0;
                        incomingFileStream = new FileStream(incomingFileName, FileMode.Create, FileAccess.Write);

                        if (!isClipboardFile)
                        {
                            if (progressForm == null || progressForm.IsDisposed) progressForm = new FileProgressForm();
                            progressForm.Show();
                            progressForm.UpdateProgress(0, "Recibiendo: " + name, "0%");

                            AppendToChat("[Archivo]", "Aceptado. Guardando en: " + downloadsPath, true);
                        }

                        SendLineOverStream(netStream, "FILE_ACK|YES");
                    }
                    catch (Exception ex)
                    {
                        AppendToChat("[Archivo]", "Error al preparar recepción: " + ex.Message, true);
                        SendLineOverStream(netStream, "FILE_ACK|NO");
                    }
                }));
            }
            catch { }
        }
        #endregion
    }
}
