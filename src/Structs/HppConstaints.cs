/*
 * Named numeric codes for calls and notifications exchanged with the host's history viewer, plus a
 * minimum Version value.
 */
namespace xJuick.Structs
{
    using System;

    public static class HppConstaints
    {
        /// <summary>
        /// The IRDHW_ values run from 1 to 4, so they are alternatives, not flags.
        /// </summary>
        public const uint IRDHW_CONTACTHISTORY = 0x00000001;

        public const uint IRDHW_GLOBALHISTORY = 0x00000002;

        public const uint IRDHW_GLOBALSEARCH = 0x00000003;

        public const uint IRDHW_EXTERNALGRID = 0x00000004;

        /// <summary>
        /// IRDF_ values are distinct bits (1, 2, 4) and can be combined with OR.
        /// </summary>
        public const uint IRDF_SELECTED = 0x00000001;

        public const uint IRDF_INLINE = 0x00000002;

        public const uint IRDF_EVENT = 0x00000004;

        public const int NM_FIREVIEWCHANGE = 0x00000001;

        public const int FVCN_PREFIRE = 0x00000001;

        public const int FVCN_POSTFIRE = 0x00000002;

        public const int FVCA_NONE = 0x00000000;

        public const int FVCA_INFO = 0x000000FF;

        public const int FVCN_GETINFO = 0x000000FF;

        public const int FVCA_DRAW = 0x00000001;

        public const int FVCA_CUSTOMDRAW = 0x00000002;

        public static Version MinumumVersion = new Version(1, 5, 1, 4);
    }
}
