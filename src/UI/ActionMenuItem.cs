/*
 * Owner-drawn menu item, built from a LinkButton, that shows an icon beside text and carries an
 * action command. The display name and the action are templates: %NUMBER% and %NICK% both become
 * MainWord, and %COMMENT% becomes AdditionalWord. Text starts as the raw display name and is
 * rebuilt when MainWord is assigned, while Action is expanded on each read. OnMeasureItem and
 * OnDrawItem both size and place everything from Image, so Image must be set before the menu is
 * shown.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using xJuick.Utils;
using xJuick.Core;

namespace xJuick.UI
{
    public class ActionMenuItem : MenuItem
    {
        private Image itemImage;
        private string displayName;
        private string action;
        private bool autoSend;
        private LinkDisplayType displayType;
        private string mainWord;
        private string additionalWord;

        public ActionMenuItem(LinkButton link)
        {
            OwnerDraw = true;
            Text = displayName = link.DisplayName;
            action = link.Action;
            autoSend = link.AutoSend;
            mainWord = string.Empty;
            additionalWord = string.Empty;
            displayType = link.DisplayType;
        }

        public Image Image
        {
            get { return itemImage; }
            set { itemImage = value; }
        }

        public LinkDisplayType DisplayType
        {
            get { return displayType; }
            set { displayType = value; }
        }

        public string Action
        {
            get { return action.Replace("%NUMBER%", mainWord)
                    .Replace("%NICK%", mainWord)
                    .Replace("%COMMENT%", additionalWord); }
            set { action = value; }
        }

        public bool AutoSend
        {
            get { return autoSend; }
            set { autoSend = value; }
        }

        public string AdditionalWord
        {
            get { return additionalWord; }
            set { additionalWord = value; }
        }

        public string MainWord
        {
            get { return mainWord; }
            set { 
                mainWord = value; 
                // AdditionalWord is read here, so it must be set before MainWord. With display
                // name "Reply %NICK% %COMMENT%", setting AdditionalWord "x" and then MainWord "y"
                // gives "Reply y x"; setting MainWord first leaves the comment out.
                Text = displayName.Replace("%NUMBER%", mainWord)
                    .Replace("%NICK%", mainWord)
                    .Replace("%COMMENT%", additionalWord);
            }
        }

        protected override void OnMeasureItem(MeasureItemEventArgs e)
        {
            Font menuFont = SystemInformation.MenuFont;
            StringFormat sf = new StringFormat();
            SizeF textSize = e.Graphics.MeasureString(this.Text, menuFont, 1000, sf);
            sf.Dispose();

            // Width is the text width plus the icon width. Height is the taller of icon and text,
            // so a 16-pixel icon beside 14.2-pixel text gives 16.
            e.ItemWidth = (int)Math.Ceiling(textSize.Width) + itemImage.Width;
            e.ItemHeight = itemImage.Height > textSize.Height ? 
                itemImage.Height : (int)Math.Ceiling(textSize.Height);

            base.OnMeasureItem(e);
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            Font menuFont = SystemInformation.MenuFont;
            SolidBrush brush = null;

            if (!Enabled)
                brush = new SolidBrush(SystemColors.GrayText);
            else
                brush = (e.State & DrawItemState.Selected) != 0 ?
                    new SolidBrush(SystemColors.HighlightText) :
                    new SolidBrush(SystemColors.MenuText);
           
            StringFormat sf = new StringFormat();
            sf.LineAlignment = StringAlignment.Center;

            Rectangle imageRect = e.Bounds;
            imageRect.Width = itemImage.Width;
            imageRect.Height = itemImage.Height;

            // For Image display the icon is centered both ways within the bounds; otherwise it
            // stays at the left edge and is centered only vertically.
            if (displayType != LinkDisplayType.Image)
                imageRect.Y = e.Bounds.Top + (e.Bounds.Height - itemImage.Height) / 2;
            else
            {
                imageRect.X = e.Bounds.Left + (e.Bounds.Width - itemImage.Width) / 2 ;
                imageRect.Y = e.Bounds.Top + (e.Bounds.Height - itemImage.Height) / 2;
            }

            Rectangle clip = e.Bounds;
            clip.X += imageRect.Width;

            e.Graphics.FillRectangle(
                (e.State & DrawItemState.Selected) != 0 ?
                SystemBrushes.Highlight : SystemBrushes.Menu, e.Bounds);

            e.Graphics.DrawImage(itemImage, imageRect);
            // Text starts just after the icon width and, because LineAlignment is Center, is
            // vertically centered on the middle of the bounds.
            e.Graphics.DrawString(this.Text, menuFont, brush,
                e.Bounds.Left + itemImage.Width,
                e.Bounds.Top + e.Bounds.Height / 2, sf);

            brush.Dispose();
            sf.Dispose();
        }
    }
}
