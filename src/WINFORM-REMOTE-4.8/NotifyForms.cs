using System;
using System.Drawing;
using System.Windows.Forms;

namespace Support_Desktop
{
    public class ChatNotifyForm : Form
    {
        private readonly Label lblMessage = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8) };

        public ChatNotifyForm(string msg)
        {
            FormBorderStyle = FormBorderStyle.None; TopMost = true; ShowInTaskbar = false; BackColor = Color.LightYellow;
            StartPosition = FormStartPosition.Manual; Size = new Size(320, 70);
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(area.Right - Width - 10, area.Bottom - Height - 10);
            Controls.Add(lblMessage);
            lblMessage.Click += (s, e) => Close();
            UpdateMessage(msg);
        }

        protected override bool ShowWithoutActivation => true;

        public void UpdateMessage(string msg) { lblMessage.Text = msg; }
    }

    public class SharingNotifyForm : ChatNotifyForm
    {
        public SharingNotifyForm(string who) : base("🔴 " + who + " está viendo su pantalla")
        {
            BackColor = Color.MistyRose;
            Location = new Point((Screen.PrimaryScreen.WorkingArea.Width - Width) / 2, 10);
        }
    }

    public class FileProgressForm : Form
    {
        private readonly Label lblTitle = new Label { Location = new Point(12, 10), Size = new Size(296, 20) };
        private readonly ProgressBar bar = new ProgressBar { Location = new Point(12, 34), Size = new Size(296, 23) };
        private readonly Label lblPercent = new Label { Location = new Point(12, 62), Size = new Size(296, 20) };

        public FileProgressForm()
        {
            Text = "Transferencia de archivo"; ClientSize = new Size(320, 90); FormBorderStyle = FormBorderStyle.FixedToolWindow; TopMost = true;
            Controls.AddRange(new Control[] { lblTitle, bar, lblPercent });
        }

        public void UpdateProgress(int percent, string title, string percentText)
        {
            bar.Value = Math.Min(100, percent); lblTitle.Text = title; lblPercent.Text = percentText;
        }
    }
}
