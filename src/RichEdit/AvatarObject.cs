/*
 * A 32 by 32 Windows Forms control that RichEditHandler embeds beside first nicks; it paints the
 * user's avatar scaled to its size, or its background until an image exists. The image comes at
 * once from AvatarProcessor or later through AvatarCallback, and the Guid lets DeleteAvatars
 * recognise these objects.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using xJuick.UI;
using xJuick.Core;
using System.IO;

namespace xJuick.RichEdit
{
    [Guid("a2c9c6c9-aa99-46bd-9f67-c3a8b38c5da2")]
    class AvatarObject : Control, IActionOleGUID, IDisposable
    {
        /// <summary>
        /// Matches the class Guid attribute; DeleteAvatars compares embedded objects' clsid with
        /// it.
        /// </summary>
        public static readonly Guid Guid = new Guid("a2c9c6c9-aa99-46bd-9f67-c3a8b38c5da2");

        protected Image image;

        public AvatarObject(AvatarProcessor ap, string nick, Color bgColor)
        {
            SetStyle(ControlStyles.DoubleBuffer, true);
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            this.BackColor = bgColor;

            // A path returned now is loaded at once; otherwise AvatarCallback receives it later.
            string fileName = ap.GetUserAvatar(nick, AvatarCallback);

            if (!string.IsNullOrEmpty(fileName))
            {
               try
               {
                  image = Image.FromFile(fileName);
               }
               catch (Exception)
               {
                  // A file that Image.FromFile cannot load is deleted and the control keeps
                  // painting its background.
                  File.Delete(fileName);
               }
            }
            this.Width = this.Height = 32;
        }

        public virtual void AvatarCallback(string userName, string avatarPath)
        {
            // Replaces the image and repaints.
            this.image = Image.FromFile(avatarPath);
            this.Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (this.image != null)
            {
                e.Graphics.CompositingQuality = CompositingQuality.HighQuality;
                e.Graphics.DrawImage(this.image, 0, 0, this.Width, this.Height);
            }
            else
            {
                base.OnPaint(e);
            }
        }

        protected virtual new void Invalidate()
        {
            base.Invalidate();
        }

        #region IActionOleGUID Members

        public Guid GUID
        {
            get { return Guid; }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Disposes the image, releasing the avatar file, before base disposal.
        /// </summary>
        public new void Dispose()
        {
           if (image != null)
              image.Dispose();
           image = null;
           base.Dispose();
        }

        #endregion
    }
}
