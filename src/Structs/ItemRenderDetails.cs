/*
 * Mirrors a native record for one history item and turns its pointer fields into managed strings
 * on demand.
 */
namespace xJuick.Structs
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Pack = 1 removes all padding, so field order and sizes must match the native side byte for
    /// byte; changing one field shifts every later offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct ItemRenderDetails
    {
        public UInt32 cbSize;

        public IntPtr hContact;

        public IntPtr hDBEvent;

        public UInt32 dwEventTime;

        public UInt16 wEventType;

        public Byte isEventSent;

        public UInt32 dwFlags;

        public Byte bHistoryWindow;

        public IntPtr pProto;

        public IntPtr pModule;

        public IntPtr pText;

        public IntPtr pExtended;

        public string Proto
        {
            get
            {
                // A null pointer yields an empty string; Proto, Module and Extended are read as
                // ANSI, Text as UTF-16.
                return this.pProto == IntPtr.Zero ? String.Empty : Marshal.PtrToStringAnsi(this.pProto);
            }
        }

        public string Module
        {
            get
            {
                return this.pModule == IntPtr.Zero ? String.Empty : Marshal.PtrToStringAnsi(this.pModule);
            }
        }

        public string Text
        {
            get
            {
                return this.pText == IntPtr.Zero ? String.Empty : Marshal.PtrToStringUni(this.pText);
            }
        }

        public string Extended
        {
            get
            {
                return this.pExtended == IntPtr.Zero ? String.Empty : Marshal.PtrToStringAnsi(this.pExtended);
            }
        }

        public Boolean IsEventSent
        {
            get
            {
                // Any nonzero byte counts as sent.
                return Convert.ToBoolean(this.isEventSent);
            }
        }
    }
}
