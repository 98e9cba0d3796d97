/*
 * Two sets of unsigned flags for toolbar buttons: BBBF_ bits describe a button's kind and
 * placement, and BBSF_ values describe its state.
 */
namespace xJuick.Structs
{
    public static class TabSRMMConstants
    {
        // Button constants
        public const uint BBBF_DISABLED = 1;
        /// <summary>
        /// Each BBBF_ value is a distinct power of two, so several can be combined with bitwise OR.
        /// </summary>
        public const uint BBBF_HIDDEN = 2;
        public const uint BBBF_ISPUSHBUTTON = 4;
        public const uint BBBF_ISARROWBUTTON = 8;
        public const uint BBBF_ISCHATBUTTON = 16;
        public const uint BBBF_ISIMBUTTON = 32;
        public const uint BBBF_ISLSIDEBUTTON = 64;
        public const uint BBBF_ISRSIDEBUTTON = 128;
        public const uint BBBF_CANBEHIDDEN = 256;
        public const uint BBBF_ISDUMMYBUTTON = 512;
        public const uint BBBF_ANSITOOLTIP = 1024;
        public const uint BBBF_CREATEBYID = 2048;
        /// <summary>
        /// Zero sets no bit, so it can only be matched by equality, not by masking.
        /// </summary>
        public const uint BBSF_DOSNT_EXISTS = 0;
        public const uint BBSF_HIDDEN = 1;
        public const uint BBSF_DISABLED = 2;
        public const uint BBSF_PUSHED = 4;
        public const uint BBSF_RELEASED = 8;
    }
}
