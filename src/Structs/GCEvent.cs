/*
 * Event record for native code: the LPStr fields are copied as ANSI by the marshaller, while szUID
 * is an unmanaged ANSI string the struct holds from the UID setter until Free.
 */
namespace xJuick.Structs
{
    using System;
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential)]
    internal struct GCEvent
    {
        public int cbSize;

        public IntPtr pDest;

        [MarshalAs(UnmanagedType.LPStr)]
        public string szText;

        [MarshalAs(UnmanagedType.LPStr)]
        public string szNick;

        public IntPtr szUID;

        [MarshalAs(UnmanagedType.LPStr)]
        public string szStatus;

        [MarshalAs(UnmanagedType.LPStr)]
        public string szUserInfo;

        /// <summary>
        /// By default a Boolean field marshals as a four-byte Win32 BOOL, not a single byte.
        /// </summary>
        public Boolean bIsMe;

        public uint dwFlags;

        public uint dwItemData;

        public uint time;

        /// <summary>
        /// Sets every field to zero or null; new IntPtr() equals IntPtr.Zero.
        /// </summary>
        public GCEvent(bool z)
        {
            this.cbSize = 0;
            this.pDest = new IntPtr();
            this.szText = null;
            this.szNick = null;
            this.szUID = new IntPtr();
            this.szStatus = null;
            this.szUserInfo = null;
            this.bIsMe = false;
            this.dwFlags = 0;
            this.dwItemData = 0;
            this.time = 0;
        }

        public string UID
        {
            set
			{
                this.szUID = Marshal.StringToHGlobalAnsi(value);
			}
        }

        /// <summary>
        /// Zeroing after the release makes a repeated call do nothing.
        /// </summary>
        public void Free()
        {
            if (this.szUID != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(this.szUID);
                this.szUID = IntPtr.Zero;
            }
        }
    }
}
