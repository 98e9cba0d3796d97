/*
 * A notification header (sender handle, id, code) followed by event, drawing and colour fields;
 * declaration order fixes the memory layout.
 */
using System;

namespace xJuick.Structs
{
   internal struct TFVCNDATA_NMHDR
  {
    public IntPtr handleFrom;
    public uint idFrom;
    public uint code;
    public int cbSize;
    public byte bEvent;
    public byte bAction;
    public IntPtr hDC;
    public Interop.RECT rcRect;
    public Interop.COLORREF clrBackground;
    public bool fTransparent;
    public IntPtr lparam;
  }
}
