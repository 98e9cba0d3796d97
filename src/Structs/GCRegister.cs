/*
 * Registration record for the group-chat service; its display name is an unmanaged ANSI string
 * made by the ModuleDispName setter and released by Free.
 */
namespace xJuick.Structs
{
    using System;
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential)]
    internal struct GCRegister
    {
        public int cbSize;

        public uint dwFlags;

        [MarshalAs(UnmanagedType.LPStr)]
        public string pszModule;

        public IntPtr pszModuleDispName;

        public int iMaxText;

        public int nColors;

        public IntPtr pColors;

        public string ModuleDispName
        {
            set
			{
				this.pszModuleDispName = Marshal.StringToHGlobalAnsi(value);
			}
        }

        /// <summary>
        /// Only pszModuleDispName is freed; pColors is left to whoever allocated it.
        /// </summary>
        public void Free()
        {
            if (this.pszModuleDispName != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(this.pszModuleDispName);
                this.pszModuleDispName = IntPtr.Zero;
            }
        }
    }
}
