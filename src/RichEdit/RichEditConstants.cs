/*
 * Holds window-message, style, stream-format, character-format and text-align numbers for a
 * rich-text control, plus a two-int point for native coordinates.
 */
namespace xJuick.RichEdit
{
    static class REConstants
    {
        /// <summary>
        /// Some messages are written as offsets from this base and others as literals. For example,
        /// EM_STREAMOUT is 1024 + 74 = 1098.
        /// </summary>
        public const int WM_USER = 0x0400;
        public const int EM_STREAMIN = 1097;
        public const int EM_STREAMOUT = (WM_USER + 74);
        public const int ES_READONLY = 2048;
        public const int ES_AUTOVSCROLL = 0x0040;
        public const int EM_GETCHARFORMAT = (WM_USER + 58);
        public const int EM_CHARFROMPOS = 0x00D7;
        public const int LF_FACESIZE = 32;

        public static int ErrTransparentConst = -9999997;
        public static int SF_RTF = 0x0002;
        public static int SF_TEXT = 0x0001;
        public static int SF_UNICODE = 0x0010;
        public static int SCF_SELECTION = 0x0001;
        public static int SCF_WORD = 0x0002;
        public static int SCF_ALL = 0x0004;

        /// <summary>
        /// Mask and effect share 0x20: the mask bit selects the link attribute, and the effect bit
        /// says whether it is on.
        /// </summary>
        public static uint CFM_LINK = 0x00000020;
        public static uint CFE_LINK = 0x00000020;

        public static int EM_GETLINE = 0x00C4;   // winuser
        public static int EM_LINELENGTH = 0x00C1;   // winuser
        public static int EM_POSFROMCHAR = 0x00D6;

        public static int EM_GETTEXTRANGE = WM_USER + 75;
        public static int EM_SETCHARFORMAT = WM_USER + 68;
        public static int EM_HIDESELECTION = (WM_USER + 63);
        public static int EM_LINEINDEX = 0x00BB;
        public static int EM_EXLINEFROMCHAR = (WM_USER + 54);
        public static int EM_GETOLEINTERFACE = WM_USER + 60;
        public static int EM_SETREADONLY = 0x00CF;
        public static int TomStart = 32;
        public static int TomEnd = 0;

        /// <summary>
        /// TA_TOP and TA_LEFT are zero, so ORing them changes nothing, while TA_BOTTOM | TA_RIGHT
        /// is 10.
        /// </summary>
        public static int TA_TOP = 0;
        public static int TA_BOTTOM = 8;
        public static int TA_LEFT = 0;
        public static int TA_RIGHT = 2;

    }

    /// <summary>
    /// Fields x then y with default sequential layout match two native 32-bit ints, so their order
    /// must stay.
    /// </summary>
    public struct POINTL
    {
        public int x;
        public int y;

        public POINTL(int x, int y)
        {
            this.x = x;
            this.y = y;
        }
    };
}
