/*
 * Session record for native code holding three unmanaged ANSI strings, each allocated by its
 * write-only setter with StringToHGlobalAnsi; pszModule is marshalled separately as an LPStr.
 */
namespace xJuick.Structs
{
    using System;
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential)]
    internal struct GSession
    {
        public int cbSize;

        public int iType;

        [MarshalAs(UnmanagedType.LPStr)]
        public string pszModule;

        public IntPtr szName;

        public IntPtr szID;

        public IntPtr szStatusbarText;

        public uint dwFlags;

        public uint dwItemData;

        /// <summary>
        /// The setters keep no managed copy, so the text exists only behind the native pointer.
        /// </summary>
        public string StatusbarText
        {
            set
			{
				this.szStatusbarText = Marshal.StringToHGlobalAnsi(value);
			}
        }

        public string Name
        {
            set
			{
				this.szName = Marshal.StringToHGlobalAnsi(value);
			}
        }

        public string ID
        {
            set
			{
				this.szID = Marshal.StringToHGlobalAnsi(value);
			}
        }

        /// <summary>
        /// Releases each allocated pointer and zeroes it, so a second call, or a field never set,
        /// does nothing.
        /// </summary>
        public void Free()
        {
            if (this.szStatusbarText != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(this.szStatusbarText);
                this.szStatusbarText = IntPtr.Zero;
            }

            if (this.szName!= IntPtr.Zero)
            {
                Marshal.FreeHGlobal(this.szName);
                this.szName = IntPtr.Zero;
            }

            if (this.szID != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(this.szID);
                this.szID = IntPtr.Zero;
            }
        }
    }
}
