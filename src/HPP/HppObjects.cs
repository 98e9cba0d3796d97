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

    class HppAvatarObject : AvatarObject
    {
        private readonly IntPtr logWnd;

        public HppAvatarObject(IntPtr owner, IntPtr logWnd, AvatarProcessor ap, string nick)
            : base(ap, nick, Color.Transparent)
        {
            Owner = owner;
            this.logWnd = logWnd;
        }

        public IntPtr Owner { get; }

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
