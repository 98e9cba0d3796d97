/*
 * The borderless window that shows an image link's picture while the pointer rests on it; the
 * picture is loaded from Url in the background.
 */
using System.Drawing;
using System.Windows.Forms;

namespace xJuick.UI
{
    public class PreviewForm : Form
    {
        private readonly PictureBox picture;

        public PreviewForm()
        {
            // With a Manual start position the window appears wherever Location says, so the
            // caller sets Location before showing it; TopMost keeps it above other windows while
            // the pointer hovers.
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            Size = new Size(320, 240);
            Text = "xJuick preview";
            // Zoom scales the picture to fit the box and keeps its aspect ratio; Dock Fill makes
            // the box follow the form's 320 by 240 size and any later resize.
            picture = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };
            Controls.Add(picture);
        }

        /// <summary>
        /// LoadAsync stores the address in ImageLocation at once, so the getter returns the last
        /// address assigned even before the picture arrives; the download finishes on a background
        /// thread and raises the PictureBox's LoadCompleted event.
        /// </summary>
        public string Url
        {
            get { return picture.ImageLocation; }
            set { picture.LoadAsync(value); }
        }

        /// <summary>
        /// Gives code in the same assembly the box itself, for example to handle LoadCompleted or
        /// read the loaded Image.
        /// </summary>
        internal PictureBox Picture
        {
            get { return picture; }
        }
    }

    /// <summary>
    /// Edits a preview engine's name and its URL form, where {0} stands for the image's address.
    /// </summary>
    public class PreviewEdit : Form
    {
        private readonly TextBox name = new TextBox { Left = 60, Top = 8, Width = 220 };
        private readonly TextBox url = new TextBox { Left = 60, Top = 36, Width = 220 };

        /// <summary>
        /// Because each button sets DialogResult, ShowDialog closes with OK or Cancel; AcceptButton
        /// and CancelButton tie the Enter and Escape keys to those buttons.
        /// </summary>
        public PreviewEdit()
        {
            Text = "[xJuick] Preview engine";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(290, 100);
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 124, Top = 66 };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 205, Top = 66 };
            Controls.AddRange(new Control[]
            {
                new Label { Text = "Name:", Left = 8, Top = 11, Width = 50 }, name,
                new Label { Text = "URL:", Left = 8, Top = 39, Width = 50 }, url, ok, cancel
            });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Set before showing to fill the box; read after ShowDialog returns OK to get what the
        /// user typed.
        /// </summary>
        public string EngineName
        {
            get { return name.Text; }
            set { name.Text = value; }
        }

        public string EngineUrl
        {
            get { return url.Text; }
            set { url.Text = value; }
        }
    }
}
