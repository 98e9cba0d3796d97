/*
 * A notification header (sender handle, id, code) followed by event, drawing and colour fields;
 * declaration order fixes the memory layout.
 */
using System;

namespace xJuick.Structs
{
   internal struct TFVCNDATA_NMHDR
  {
    public nint handleFrom;
    public uint idFrom;
    public uint code;
    public int cbSize;
    public byte bEvent;
    public byte bAction;
    public nint hDC;
    public Interop.RECT rcRect;
    public Interop.COLORREF clrBackground;
    public bool fTransparent;
    public nint lparam;
  }
}
