/*
 * COM interfaces of the rich edit control (TOM and IRichEditOle) as far as the handlers call
 * them, in the vtable order Windows defines, with the structs they marshal and helpers that
 * reach them from a window handle and embed a Windows Forms control as an OLE object.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using xJuick.Interop;

namespace xJuick.RichEdit
{
    [ComImport, Guid("8CC497C0-A1DF-11CE-8098-00AA0047BE5D"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    interface ITextDocument
    {
        string Name { get; }
        ITextRange Selection { get; }
        int StoryCount { get; }
        object StoryRanges { get; }
        int Saved { get; set; }
        float DefaultTabStop { get; set; }
        void New();
        void Open(ref object pVar, int flags, int codePage);
        void Save(ref object pVar, int flags, int codePage);
        int Freeze();
        int Unfreeze();
        void BeginEditCollection();
        void EndEditCollection();
        int Undo(int count);
        int Redo(int count);
        ITextRange Range(int cp1, int cp2);
        ITextRange RangeFromPoint(int x, int y);
    }

    /// <summary>
    /// ITextRange; the selection (ITextSelection) starts with the same vtable and is used through it.
    /// </summary>
    [ComImport, Guid("8CC497C2-A1DF-11CE-8098-00AA0047BE5D"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    interface ITextRange
    {
        string Text { get; set; }
        int Char { get; set; }
        ITextRange Duplicate { get; }
        ITextRange FormattedText { get; set; }
        int Start { get; set; }
        int End { get; set; }
        ITextFont Font { get; set; }
        object Para { get; set; }
        int StoryLength { get; }
        int StoryType { get; }
        void Collapse(int bStart);
        int Expand(int unit);
        int GetIndex(int unit);
        void SetIndex(int unit, int index, int extend);
        void SetRange(int cpActive, int cpOther);
        int InRange(ITextRange range);
        int InStory(ITextRange range);
        int IsEqual(ITextRange range);
        void Select();
        int StartOf(int unit, int extend);
        int EndOf(int unit, int extend);
        int Move(int unit, int count);
        int MoveStart(int unit, int count);
        int MoveEnd(int unit, int count);
        int MoveWhile(ref object cset, int count);
        int MoveStartWhile(ref object cset, int count);
        int MoveEndWhile(ref object cset, int count);
        int MoveUntil(ref object cset, int count);
        int MoveStartUntil(ref object cset, int count);
        int MoveEndUntil(ref object cset, int count);
        int FindText(string text, int count, int flags);
        int FindTextStart(string text, int count, int flags);
        int FindTextEnd(string text, int count, int flags);
        int Delete(int unit, int count);
        void Cut(out object pVar);
        void Copy(out object pVar);
        void Paste(ref object pVar, int format);
        int CanPaste(ref object pVar, int format);
        int CanEdit();
        void ChangeCase(int type);
        void GetPoint(int type, out int x, out int y);
    }

    [ComImport, Guid("8CC497C3-A1DF-11CE-8098-00AA0047BE5D"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    interface ITextFont
    {
        ITextFont Duplicate { get; set; }
        int CanChange();
        int IsEqual(ITextFont font);
        void Reset(int value);
        int Style { get; set; }
        int AllCaps { get; set; }
        int Animation { get; set; }
        int BackColor { get; set; }
        int Bold { get; set; }
        int Emboss { get; set; }
        int ForeColor { get; set; }
        int Hidden { get; set; }
        int Engrave { get; set; }
        int Italic { get; set; }
        float Kerning { get; set; }
        int LanguageID { get; set; }
        string Name { get; set; }
        int Outline { get; set; }
        float Position { get; set; }
        int Protected { get; set; }
        int Shadow { get; set; }
        float Size { get; set; }
    }

    [ComImport, Guid("00020D00-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IRichEditOle
    {
        [PreserveSig]
        int GetClientSite(out IntPtr site);
        [PreserveSig]
        int GetObjectCount();
        [PreserveSig]
        int GetLinkCount();
        [PreserveSig]
        int GetObject(int iob, [In, Out] REOBJECT lpreobject, GETOBJECTOPTIONS flags);
        [PreserveSig]
        int InsertObject([In] REOBJECT lpreobject);
    }

    [ComImport, Guid("00000112-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IOleObject
    {
        [PreserveSig]
        int SetClientSite(IntPtr pClientSite);
    }

    enum GETOBJECTOPTIONS
    {
        REO_GETOBJ_NO_INTERFACES = 0,
        REO_GETOBJ_POLEOBJ = 1,
        REO_GETOBJ_PSTG = 2,
        REO_GETOBJ_POLESITE = 4,
        REO_GETOBJ_ALL_INTERFACES = 7
    }

    [StructLayout(LayoutKind.Sequential)]
    class REOBJECT
    {
        public int cbStruct = Marshal.SizeOf(typeof(REOBJECT));
        public int cp;
        public Guid clsid;
        public IntPtr poleobj;
        public IntPtr pstg;
        public IntPtr polesite;
        public int sizel_cx;
        public int sizel_cy;
        public uint dvaspect = 1;
        public uint dwFlags;
        public uint dwUser;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    struct CHARFORMAT2_STRUCT
    {
        public uint cbSize;
        public uint dwMask;
        public uint dwEffects;
        public int yHeight;
        public int yOffset;
        public int crTextColor;
        public byte bCharSet;
        public byte bPitchAndFamily;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public char[] szFaceName;
        public ushort wWeight;
        public short sSpacing;
        public int crBackColor;
        public int lcid;
        public int dwReserved;
        public short sStyle;
        public short wKerning;
        public byte bUnderlineType;
        public byte bAnimation;
        public byte bRevAuthor;
        public byte bReserved1;
    }

    /// <summary>
    /// A log area's place in the log window and its background colour.
    /// </summary>
    struct RichEditInfo
    {
        public static readonly RichEditInfo Empty = new RichEditInfo();

        public RECT Rect;
        public Color BgColor;
    }

    static class RichEditHelpers
    {
        const int EM_SETBKGNDCOLOR = 0x400 + 67;

        public static IRichEditOle SendMessage(IntPtr hWnd, int msg, int wParam)
        {
            IRichEditOle ole;
            WinApi.SendMessage(hWnd, msg, wParam, out ole);
            return ole;
        }

        public static ITextDocument GetIText(IntPtr hWnd)
        {
            return (ITextDocument)SendMessage(hWnd, REConstants.EM_GETOLEINTERFACE, 0);
        }

        /// <summary>
        /// The item's rectangle in the log window's client coordinates and its background colour
        /// (EM_SETBKGNDCOLOR returns the previous colour, which is set back at once).
        /// </summary>
        public static RichEditInfo GetRichEditInfo(IntPtr item, IntPtr logWnd)
        {
            RichEditInfo info = new RichEditInfo();
            WinApi.GetWindowRect(item, out info.Rect);
            WinApi.MapWindowPoints(WinApi.HWND_DESKTOP, logWnd, ref info.Rect, 2);
            int color = WinApi.SendMessage(item, EM_SETBKGNDCOLOR, 0, 0);
            WinApi.SendMessage(item, EM_SETBKGNDCOLOR, 0, color);
            info.BgColor = ColorTranslator.FromWin32(color);
            return info;
        }

        [DllImport("ole32.dll")]
        static extern int CreateILockBytesOnHGlobal(IntPtr hGlobal, bool fDeleteOnRelease, out IntPtr ppLkbyt);

        [DllImport("ole32.dll")]
        static extern int StgCreateDocfileOnILockBytes(IntPtr plkbyt, uint grfMode, uint reserved, out IntPtr ppstgOpen);

        [DllImport("ole32.dll")]
        static extern int OleSetContainedObject([MarshalAs(UnmanagedType.IUnknown)] object pUnknown, bool fContained);

        /// <summary>
        /// Embeds a control at the current selection as an OLE object whose clsid is the
        /// control's Guid, so the handlers can find it again.
        /// </summary>
        public static void InsertControl(IRichEditOle richEditOle, Control control)
        {
            IntPtr site, lockBytes, storage;
            richEditOle.GetClientSite(out site);
            CreateILockBytesOnHGlobal(IntPtr.Zero, true, out lockBytes);
            // STGM_SHARE_EXCLUSIVE | STGM_CREATE | STGM_READWRITE
            StgCreateDocfileOnILockBytes(lockBytes, 0x10 | 0x1000 | 0x2, 0, out storage);
            IntPtr unknown = Marshal.GetIUnknownForObject(control);
            Guid iid = typeof(IOleObject).GUID;
            IntPtr oleObject;
            Marshal.QueryInterface(unknown, ref iid, out oleObject);
            OleSetContainedObject(control, true);
            ((IOleObject)Marshal.GetObjectForIUnknown(oleObject)).SetClientSite(site);
            REOBJECT reobject = new REOBJECT();
            reobject.cp = -1; // REO_CP_SELECTION
            reobject.clsid = control is IActionOleGUID ? ((IActionOleGUID)control).GUID : control.GetType().GUID;
            reobject.poleobj = oleObject;
            reobject.pstg = storage;
            reobject.polesite = site;
            reobject.dwFlags = 0x2; // REO_BELOWBASELINE
            richEditOle.InsertObject(reobject);
            Marshal.Release(unknown);
        }
    }
}
