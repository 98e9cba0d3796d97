/*
 * A post number, comment number or nick drawn as a link-like button that RichEditHandler embeds
 * in the log in place of the word. The log window's procedure forwards mouse messages to it: a
 * click raises ActionClicked with the place to open the context menu, a click with Ctrl held
 * raises it with Point.Empty for the word's default action.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace xJuick.RichEdit
{
    [Guid("5b8f0a43-7c1d-4e7e-8f55-0d3c2e9a6b71")]
    class ActionOleObject : Control, IActionOleObject, IActionOleGUID
    {
        public static readonly Guid Guid = new Guid("5b8f0a43-7c1d-4e7e-8f55-0d3c2e9a6b71");

        private bool pressed;
        private bool hover;
        private int bottom;

        public event EventHandler<ActionObjectClickEvent> ActionClicked;

        public ActionOleObject()
        {
            SetStyle(ControlStyles.DoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        }

        public ActionObjectType ObjectType { get; set; }
        public ActionWordType ActionType { get; set; }
        public bool IsTailObjectSet { get; set; }

        public Color BgColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        /// <summary>Left edge in the log window's client coordinates.</summary>
        public new int Left { get; set; }

        /// <summary>Bottom edge in the log window's client coordinates.</summary>
        public new int Bottom
        {
            get { return bottom; }
            set { bottom = value; }
        }

        public Guid GUID
        {
            get { return Guid; }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Size = TextRenderer.MeasureText(Text ?? string.Empty, Font);
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            Size = TextRenderer.MeasureText(Text ?? string.Empty, Font);
        }

        public bool HitTest(int x, int y)
        {
            return x >= Left && x < Left + Width && y >= bottom - Height && y < bottom;
        }

        public void SetLMBDownState()
        {
            pressed = true;
        }

        /// <summary>
        /// Ends a click; yOffset moves the menu down (int.MinValue: none).
        /// </summary>
        public void SetLMBUpState(IntPtr hWnd, int yOffset)
        {
            if (!pressed)
                return;
            pressed = false;
            Point menu = (ModifierKeys & Keys.Control) == Keys.Control
                ? Point.Empty
                : new Point(Left, bottom + (yOffset == int.MinValue ? 0 : yOffset));
            ActionClicked?.Invoke(this, new ActionObjectClickEvent(ActionType, Text, menu));
        }

        public void MouseMoving(int x, int y)
        {
            bool over = HitTest(x, y);
            if (over == hover)
                return;
            hover = over;
            if (!over)
                pressed = false;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            using (var font = new Font(Font, hover ? FontStyle.Underline | FontStyle.Bold : FontStyle.Underline))
                TextRenderer.DrawText(e.Graphics, Text, font, Point.Empty, ForeColor);
        }
    }
}
