using System.Drawing;
using System.Windows.Forms;

namespace Support_Desktop
{
    partial class FIRSTUI
    {
        private Label IDlabelTxt, PassLabelTXT, STATUSLABEL, SesionTime, lblInternet;
        private TextBox TextBOXID, PassBOXID, txtChat;
        private Button btnConnect, btnDisconnect, btnNewConnection, StartRemoteDESK;
        private CheckBox StartDesktopOnConnect;
        private RichTextBox rtbChat;
        private Panel panelAdvisorPhoto;
        private PictureBox pictureBoxAdvisor;

        private void InitializeComponent()
        {
            Font big = new Font(FontFamily.GenericSansSerif, 16F, FontStyle.Bold);
            IDlabelTxt = new Label { Location = new Point(12, 28), Size = new Size(270, 30), Font = big };
            PassLabelTXT = new Label { Location = new Point(12, 86), Size = new Size(270, 30), Font = big };
            STATUSLABEL = new Label { Location = new Point(290, 12), Size = new Size(330, 24), Font = new Font(FontFamily.GenericSansSerif, 11F, FontStyle.Bold) };
            SesionTime = new Label { Location = new Point(290, 42), Size = new Size(120, 20), Text = "00:00:00" };
            lblInternet = new Label { Location = new Point(290, 68), Size = new Size(330, 20) };
            TextBOXID = new TextBox { Location = new Point(12, 150), Size = new Size(180, 23) };
            PassBOXID = new TextBox { Location = new Point(200, 150), Size = new Size(120, 23) };
            btnConnect = new Button { Location = new Point(330, 148), Size = new Size(90, 27), Text = "Conectar" };
            btnDisconnect = new Button { Location = new Point(425, 148), Size = new Size(95, 27), Text = "Desconectar", Enabled = false };
            btnNewConnection = new Button { Location = new Point(525, 148), Size = new Size(100, 27), Text = "Nueva Conexión" };
            StartDesktopOnConnect = new CheckBox { Location = new Point(12, 184), Size = new Size(260, 24), Text = "Iniciar escritorio al conectar" };
            StartRemoteDESK = new Button { Location = new Point(290, 182), Size = new Size(170, 27), Text = "Compartir Pantalla" };
            rtbChat = new RichTextBox { Location = new Point(12, 218), Size = new Size(470, 200), ReadOnly = true };
            txtChat = new TextBox { Location = new Point(12, 426), Size = new Size(470, 23) };
            panelAdvisorPhoto = new Panel { Location = new Point(492, 218), Size = new Size(130, 130), BorderStyle = BorderStyle.FixedSingle };
            pictureBoxAdvisor = new PictureBox { Visible = false };
            btnConnect.Click += StartChat_Click;
            btnDisconnect.Click += (s, e) => DisconnectInternal(isInitiator);
            btnNewConnection.Click += NewConnection_Click;
            StartRemoteDESK.Click += StartRemoteDESK_Click;
            txtChat.KeyDown += txtChat_KeyDown;
            panelAdvisorPhoto.Paint += panelAdvisorPhoto_Paint;
            Controls.AddRange(new Control[] {
                new Label { Text = "Tu ID", Location = new Point(12, 8), AutoSize = true },
                new Label { Text = "Contraseña", Location = new Point(12, 66), AutoSize = true },
                new Label { Text = "ID remoto (o ip:puerto) y contraseña", Location = new Point(12, 130), AutoSize = true },
                IDlabelTxt, PassLabelTXT, STATUSLABEL, SesionTime, lblInternet, TextBOXID, PassBOXID, btnConnect, btnDisconnect,
                btnNewConnection, StartDesktopOnConnect, StartRemoteDESK, rtbChat, txtChat, panelAdvisorPhoto, pictureBoxAdvisor });
            ClientSize = new Size(634, 460);
            Text = "Support Desktop";
        }
    }
}
