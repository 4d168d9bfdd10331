using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Support_Desktop
{
    public class RemoteViewer : Form
    {
        private readonly FIRSTUI owner;
        private readonly PictureBox picture = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Black };

        public RemoteViewer(FIRSTUI owner)
        {
            this.owner = owner;
            Text = "Escritorio Remoto"; Size = new Size(1024, 640); KeyPreview = true;
            Controls.Add(picture);
            picture.MouseMove += (s, e) => SendMouse("MOVE|", e);
            picture.MouseDown += (s, e) => SendMouse("DOWN|" + (e.Button == MouseButtons.Right ? "R|" : "L|"), e);
            picture.MouseUp += (s, e) => SendMouse("UP|" + (e.Button == MouseButtons.Right ? "R|" : "L|"), e);
            KeyDown += (s, e) => { Send("CTRL|KEYDOWN|" + (int)e.KeyCode); e.Handled = e.SuppressKeyPress = true; };
            KeyUp += (s, e) => { Send("CTRL|KEYUP|" + (int)e.KeyCode); e.Handled = true; };
            FormClosed += (s, e) => Send("CMD|closeDesktopRequest|");
        }

        public void UpdateImage(byte[] jpeg)
        {
            Image frame = Image.FromStream(new MemoryStream(jpeg));
            try { BeginInvoke(new Action(() => { Image old = picture.Image; picture.Image = frame; old?.Dispose(); })); } catch (InvalidOperationException) { }
        }

        private void Send(string line) { owner.SendLineOverStream(owner.netStream, line); }

        private void SendMouse(string action, MouseEventArgs e)
        {
            Image img = picture.Image;
            if (img == null) return;
            float scale = Math.Min((float)picture.Width / img.Width, (float)picture.Height / img.Height);
            int x = (int)((e.X - (picture.Width - img.Width * scale) / 2) / scale);
            int y = (int)((e.Y - (picture.Height - img.Height * scale) / 2) / scale);
            Send("CTRL|" + action + x + "|" + y);
        }
    }
}
