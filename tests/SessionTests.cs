using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Support_Desktop;
using Xunit;

namespace SupportDesktop.Tests
{
    public class SessionTests : Desk
    {
        private static void Say(FIRSTUI f, string text) => Ui(() =>
        {
            Get<TextBox>(f, "txtChat").Text = text;
            f.GetType().GetMethod("txtChat_KeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, new object[] { null, new KeyEventArgs(Keys.Enter) });
        });

        private static string Downloads() => Directory.CreateDirectory(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads")).FullName;

        [Fact]
        public void ChatLinesReachThePeerWithTheSenderRole()
        {
            var (host, advisor) = Connect();
            Say(advisor, "hola cliente");
            WaitFor(() => Log(host).Contains("ASESOR: hola cliente"), "mensaje en el cliente");
            Assert.Contains("Yo: hola cliente", Log(advisor));
            WaitFor(() => Ui(() => Get<Form>(host, "chatNotification")?.Visible == true), "aviso del mensaje");
            Say(host, "hola asesor");
            WaitFor(() => Log(advisor).Contains("CLIENTE: hola asesor"), "mensaje en el asesor");
            Say(advisor, "   ");
            Thread.Sleep(500);
            Assert.Equal(1, Count(Log(host), "ASESOR: "));
        }

        [Fact]
        public void AfterConnectingTheAdvisorChatBoxHasTheFocus()
        {
            var (_, advisor) = Connect();
            WaitFor(() => Ui(() => advisor.ActiveControl == Get<TextBox>(advisor, "txtChat")), "foco en el chat");
        }

        [Fact]
        public void TheClientShowsTheAdvisorProfile()
        {
            var (host, _) = Connect();
            Assert.Contains("Asesor: Asesor - Ext. 000", Log(host));
            Assert.Null(Get<PictureBox>(host, "pictureBoxAdvisor").Image);
            string photo = Path.GetTempFileName();
            using (Bitmap b = new Bitmap(32, 32)) { using (Graphics g = Graphics.FromImage(b)) g.Clear(Color.Red); b.Save(photo, ImageFormat.Png); }
            Settings.AdvisorName = "Ana"; Settings.AdvisorExtension = "123"; Settings.AdvisorPhotoPath = photo;
            try { (host, _) = Connect(); } finally { Settings.AdvisorName = Settings.AdvisorExtension = Settings.AdvisorPhotoPath = ""; }
            WaitFor(() => Log(host).Contains("Asesor: Ana - Ext. 123"), "perfil");
            Color center = Ui(() =>
            {
                Panel panel = Get<Panel>(host, "panelAdvisorPhoto");
                using (Bitmap shot = new Bitmap(panel.Width, panel.Height))
                {
                    panel.DrawToBitmap(shot, new Rectangle(Point.Empty, panel.Size));
                    return shot.GetPixel(panel.Width / 2, panel.Height / 2);
                }
            });
            Assert.True(center.R > 200 && center.G < 60 && center.B < 60, "foto dibujada: " + center);
        }

        [Fact]
        public void AdvisorAsksForTheDesktopAndKeepsSeeingTheClientScreen()
        {
            var (host, advisor) = Connect();
            Click(advisor, "StartRemoteDESK");
            WaitFor(() => Frame(advisor) != null, "visor con imagen");
            Assert.Equal("Detener Pantalla", Text(host, "StartRemoteDESK"));
            Assert.True(Ui(() => Get<Form>(host, "notificationIndicator").Visible && Get<Button>(host, "btnSendFile").Visible));
            Image first = Frame(advisor);
            WaitFor(() => Frame(advisor) != first, "imagen nueva");
        }

        [Fact]
        public void CheckedBoxStartsSharingOnConnectByIdAndByIpPort()
        {
            foreach (var (relay, shareFirst) in new[] { (true, false), (false, false), (true, true) })
            {
                var (host, advisor) = Connect(autoDesktop: true, relay: relay, shareFirst: shareFirst);
                WaitFor(() => Frame(advisor) != null, "visor con imagen");
                Thread.Sleep(1000);
                Image frame = Frame(advisor);
                WaitFor(() => Frame(advisor) != null && Frame(advisor) != frame, "sigue compartiendo");
                Click(advisor, "btnDisconnect");
            }
        }

        [Fact]
        public void EitherSideEndsTheSharingAndTheAdvisorCanAskAgain()
        {
            var (host, advisor) = Connect();
            Click(advisor, "StartRemoteDESK");
            WaitFor(() => Viewer(advisor) != null, "visor");
            Click(host, "StartRemoteDESK");
            WaitFor(() => Viewer(advisor) == null && Text(host, "StartRemoteDESK") == "Compartir Pantalla", "visor cerrado");
            Click(advisor, "StartRemoteDESK");
            WaitFor(() => Viewer(advisor) != null, "visor nuevo");
            Ui(() => Viewer(advisor).Close());
            WaitFor(() => !Get<bool>(host, "screenSharing"), "el cliente deja de compartir");
        }

        [Fact]
        public void ClicksAndKeysInTheViewerReachTheClientScreen()
        {
            var (host, advisor) = Connect();
            Click(advisor, "StartRemoteDESK");
            WaitFor(() => Frame(advisor) != null, "visor");
            int clicks = 0;
            Button button = new Button { Text = "OK", Bounds = new Rectangle(10, 10, 100, 40) };
            TextBox box = new TextBox { Bounds = new Rectangle(10, 70, 200, 24) };
            button.Click += (s, e) => clicks++;
            Ui(() => { Form target = new Form { StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(900, 450, 260, 160) }; target.Controls.AddRange(new Control[] { button, box }); target.Show(); });
            RemoteViewer viewer = Viewer(advisor);
            PictureBox picture = Get<PictureBox>(viewer, "picture");
            void Press(Control c)
            {
                Ui(() =>
                {
                    Point p = c.PointToScreen(new Point(c.Width / 2, c.Height / 2));
                    float scale = System.Math.Min((float)picture.Width / picture.Image.Width, (float)picture.Height / picture.Image.Height);
                    MouseEventArgs e = new MouseEventArgs(MouseButtons.Left, 1, (int)(p.X * scale + (picture.Width - picture.Image.Width * scale) / 2), (int)(p.Y * scale + (picture.Height - picture.Image.Height * scale) / 2), 0);
                    foreach (string m in new[] { "OnMouseDown", "OnMouseUp" }) typeof(Control).GetMethod(m, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(picture, new object[] { e });
                });
            }
            Press(button);
            WaitFor(() => Ui(() => clicks) == 1, "clic en el botón del cliente");
            Press(box);
            Thread.Sleep(300);
            foreach (Keys k in new[] { Keys.H, Keys.D1 })
                foreach (string m in new[] { "OnKeyDown", "OnKeyUp" }) Ui(() => typeof(Control).GetMethod(m, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(viewer, new object[] { new KeyEventArgs(k) }));
            WaitFor(() => Ui(() => box.Text) == "h1", "teclas en la caja del cliente");
        }

        [Fact]
        public void TwoFilesArriveOneAfterTheOtherInDownloads()
        {
            var (host, advisor) = Connect();
            string downloads = Downloads();
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            string big = Path.Combine(dir, Path.GetRandomFileName()), small = Path.Combine(dir, Path.GetRandomFileName() + ".txt");
            byte[] bytes = new byte[300000];
            new System.Random(1).NextBytes(bytes);
            File.WriteAllBytes(big, bytes);
            File.WriteAllText(small, "hola");
            File.WriteAllText(Path.Combine(downloads, Path.GetFileName(small)), "ya estaba");
            Ui(() => { advisor.StartFileTransferRequest(big); advisor.StartFileTransferRequest(small); });
            WaitFor(() => Count(Log(host), "Recibido. Guardado en: ") == 2 && Count(Log(advisor), "Enviado: ") == 2, "dos archivos");
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(downloads, Path.GetFileName(big))));
            Assert.Equal("hola", File.ReadAllText(Directory.GetFiles(downloads, Path.GetFileNameWithoutExtension(small) + "_*.txt").Single()));
            Assert.NotNull(Get<Form>(host, "progressForm"));
        }

        [Fact]
        public void AMissingFileIsSkippedAndARefusedOneIsLoggedAndTargetsStayInDownloads()
        {
            var (host, advisor) = Connect();
            string downloads = Downloads();
            string dir = Directory.CreateDirectory(Path.Combine(downloads, Path.GetRandomFileName())).FullName;
            string target = Directory.CreateDirectory(Path.Combine(dir, "destino")).FullName;
            File.WriteAllText(Path.Combine(dir, "bloqueado.txt"), "x");
            Directory.CreateDirectory(Path.Combine(target, "bloqueado.txt"));
            File.WriteAllText(Path.Combine(dir, "bien.txt"), "bien");
            Ui(() => { foreach (string name in new[] { "no-existe.txt", "bloqueado.txt", "bien.txt" }) advisor.StartFileTransferRequest(Path.Combine(dir, name), target); });
            string outside = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            Ui(() => advisor.StartFileTransferRequest(Path.Combine(dir, "bien.txt"), outside));
            WaitFor(() => Log(host).Contains("Recibido. Guardado en: " + Path.Combine(downloads, "bien.txt")), "el archivo de fuera");
            Assert.Contains("Recibido. Guardado en: " + Path.Combine(target, "bien.txt"), Log(host));
            Assert.Contains("no pudo recibir: bloqueado.txt", Log(advisor));
            Assert.Equal("bien", File.ReadAllText(Path.Combine(target, "bien.txt")));
            Assert.Empty(Directory.GetFiles(outside));
        }
    }
}
