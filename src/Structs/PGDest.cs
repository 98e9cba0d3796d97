/*
 * pszModule is marshalled as ANSI automatically, while szID is allocated by the ID setter with
 * StringToHGlobalAnsi and released by Free, which zeroes it so a second call does nothing.
 */
namespace xJuick.Structs
{
    using System;
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential)]
    internal struct PGDest
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public string pszModule;

        public IntPtr szID;

        public int iType;

        public string ID
        {
            set
			{
				this.szID = Marshal.StringToHGlobalAnsi(value);
			}
        }

        public void Free()
        {
            if (this.szID != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(this.szID);
                this.szID = IntPtr.Zero;
            }
        }
    }
}
