/*
 * The History++ flavours of the embedded objects: each belongs to one history item's rich edit
 * (Owner) inside the log window, which positions and redraws them itself.
 */
using System;
using System.Drawing;
using xJuick.Core;
using xJuick.Interop;
using xJuick.RichEdit;

namespace xJuick.HPP
{
    class HppActionOleObject : ActionOleObject
    {
        public IntPtr Owner { get; set; }
        public IntPtr MainHandle { get; set; }
        public bool Drawn { get; set; }

        /// <summary>
        /// Repaints the button unless it was drawn since the last reset.
        /// </summary>
        public void Draw()
        {
            if (Drawn)
                return;
            Invalidate();
            Drawn = true;
        }
    }

    /// <summary>
    /// SetActionObjectPosition places avatars through IActionOleObject like the buttons; an avatar
    /// is never a first nick, so ShowAvatars passes it by.
    /// </summary>
    class HppAvatarObject : AvatarObject, IActionOleObject
    {
        private readonly IntPtr logWnd;

        public HppAvatarObject(IntPtr owner, IntPtr logWnd, AvatarProcessor ap, string nick)
            : base(ap, nick, Color.Transparent)
        {
            Owner = owner;
            this.logWnd = logWnd;
        }

        public IntPtr Owner { get; }
        public new int Left { get; set; }
        public new int Bottom { get; set; }
        public bool IsTailObjectSet { get; set; }
        public ActionObjectType ObjectType => ActionObjectType.Default;

        public Color BgColor
        {
            set { BackColor = value; }
        }

        /// <summary>
        /// The avatar lives in an item's rich edit, so the log window is asked to repaint too.
        /// </summary>
        protected override void Invalidate()
        {
            base.Invalidate();
            WinApi.PostMessage(logWnd, 0x000F, 0, IntPtr.Zero);
        }
    }
}
