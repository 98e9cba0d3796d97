/*
 * Holds a format string in unmanaged memory, together with an output pointer and buffer size, for
 * a native time-to-string call.
 */
namespace xJuick.Structs
{
    using System;
    using System.Runtime.InteropServices;
    using Virtuoso.Miranda.Plugins.Native;

    [StructLayout(LayoutKind.Sequential)]
    internal struct DBTimeToString
    {
        public IntPtr Format; // (TCHAR*)
        public IntPtr Output; // (TCHAR*)
        public int MaxBytes; // size of output buffer

        public DBTimeToString(string format)
        {
            // Only the raw pointer is kept; Output starts null and MaxBytes at 0, and Free
            // releases Format alone.
            var format2 = new UnmanagedStringHandle(format, StringEncoding.Ansi);
            this.Format = format2.IntPtr;
            this.Output = IntPtr.Zero;
            this.MaxBytes = 0;
        }

        public void Free()
        {
            if (this.Format != IntPtr.Zero)
                Marshal.FreeHGlobal(this.Format);
        }
    }
}
