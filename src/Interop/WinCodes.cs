/*
 * Maps window and rich edit message codes to their symbolic names, and returns the decimal number
 * for any code not in the table. The table is filled once in the static constructor from literal
 * values and from constants in WinApi and REConstants.
 */
using System.Collections.Generic;
using xJuick.RichEdit;

namespace xJuick.Interop
{
    static class WinCodes
    {
        private static Dictionary<int, string> codes;

        static WinCodes()
        {
            // Dictionary.Add throws on a repeated key, so every code added here must be distinct.
            // A clash with a WinApi or REConstants value would make the static constructor fail
            // and leave the whole class unusable with a TypeInitializationException.
            codes = new Dictionary<int, string>();
            codes.Add(0x0115, "WM_VSCROLL");
            codes.Add(0x0400, "WM_USER");
            codes.Add(0x000C, "WM_SETTEXT");
            codes.Add(0x0205, "WM_RBUTTONUP");
            codes.Add(0x0204, "WM_RBUTTONDOWN");
            codes.Add(0x0206, "WM_RBUTTONDBLCLK");
            codes.Add(0x000F, "WM_PAINT");
            codes.Add(0x0200, "WM_MOUSEMOVE");
            codes.Add(0x0208, "WM_MBUTTONUP");
            codes.Add(0x0207, "WM_MBUTTONDOWN");
            codes.Add(0x0209, "WM_MBUTTONDBLCLK");
            codes.Add(0x0202, "WM_LBUTTONUP");
            codes.Add(0x0201, "WM_LBUTTONDOWN");
            codes.Add(0x0203, "WM_LBUTTONDBLCLK");
            codes.Add(WinApi.WM_HTML_GETOBJECT, "WM_HTML_GETOBJECT");
            codes.Add(0x0002, "WM_DESTROY");
            codes.Add(REConstants.EM_GETOLEINTERFACE, "EM_GETOLEINTERFACE");
            codes.Add(REConstants.EM_SETREADONLY, "EM_SETREADONLY");
            codes.Add(0xD7, "EM_CHARFROMPOS");
            codes.Add(0x044A, "EM_STREAMOUT");
            codes.Add(0x0449, "EM_STREAMIN");
            codes.Add(REConstants.EM_SETCHARFORMAT, "EM_SETCHARFORMAT");
            codes.Add(REConstants.EM_POSFROMCHAR, "EM_POSFROMCHAR");
            codes.Add(REConstants.EM_LINELENGTH, "EM_LINELENGTH");
            codes.Add(REConstants.EM_LINEINDEX, "EM_LINEINDEX");
            codes.Add(REConstants.EM_HIDESELECTION, "EM_HIDESELECTION");
            codes.Add(REConstants.EM_GETTEXTRANGE, "EM_GETTEXTRANGE");
            codes.Add(REConstants.EM_GETLINE, "EM_GETLINE");
            codes.Add(0x043A, "EM_GETCHARFORMAT");
            codes.Add(REConstants.EM_EXLINEFROMCHAR, "EM_EXLINEFROMCHAR");
            codes.Add(0x0046, "WM_WINDOWPOSCHANGING");
            codes.Add(0x0047, "WM_WINDOWPOSCHANGED");
            codes.Add(0x0083, "WM_NCCALCSIZE");
            codes.Add(0x0005, "WM_SIZE");
            codes.Add(0x0113, "WM_TIMER");
            codes.Add(0x0003, "WM_MOVE");
            codes.Add(0x0020, "WM_SETCURSOR");
            codes.Add(0x0084, "WM_NCHITTEST");
            codes.Add(0x0281, "WM_IME_SETCONTEXT");
            codes.Add(0x0085, "WM_NCPAINT");
            codes.Add(0x0007, "WM_SETFOCUS");
            codes.Add(0x0087, "WM_GETDLGCODE");
            codes.Add(0x0215, "WM_CAPTURECHANGED");
            codes.Add(0x0434, "EM_EXGETSEL");
            codes.Add(0x0437, "EM_EXSETSEL");
            codes.Add(0x00B7, "EM_SCROLLCARET");
        }

        public static string Name(int code)
        {
            // An unknown code such as 4660 comes back as the string "4660", so callers always get
            // a printable value.
            if (codes.ContainsKey(code))
                return codes[code];
            return code.ToString();
        }
    }
}
