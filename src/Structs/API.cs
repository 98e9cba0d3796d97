/*
 * Collects the host client's service and event names as strings, plus the numeric result meaning a
 * called service was not found. The rest of the plug-in uses these fields instead of retyping the
 * text. Most entries are full slash-separated paths, while a few begin with a slash.
 */
namespace xJuick.Structs
{
    /// <summary>
    /// With no access modifier this top-level class is internal, so these names are visible only
    /// inside this assembly. Its fields are static but not const, so their values are read at run
    /// time.
    /// </summary>
    static class API
    {
        public static string MS_SYSTEM_GETVERSION = ("Miranda/System/GetVersion");
        public static string MS_DB_EVENT_ADD = ("DB/Event/Add");
        public static string MS_DB_EVENT_GET = ("DB/Event/Get");
        public static string MS_DB_EVENT_DELETE = ("DB/Event/Delete");
        public static string MS_DB_EVENT_GETBLOBSIZE = ("DB/Event/GetBlobSize");
        public static string MS_DB_TIME_TIMESTAMPTOLOCAL = ("DB/Time/TimestampToLocal");
        public static string MS_DB_CONTACT_ADD = ("DB/Contact/Add");
        public static string MS_DB_CONTACT_DELETE = ("DB/Contact/Delete");
        public static string MS_PROTO_ADDTOCONTACT = ("Proto/AddToContact");
        public static string MS_PROTO_ISPROTOONCONTACT = ("Proto/IsProtoOnContact");
        public static string MS_PROTO_REGISTERMODULE = ("Proto/RegisterModule");
        public static string MS_PROTO_CHAINSEND = ("Proto/ChainSend");
        public static string MS_PROTO_CHAINRECV = ("Proto/ChainRecv");
        public static string MS_PROTO_CALLCONTACTSERVICE = ("Proto/CallContactService");
        /// <summary>
        /// These six names begin with a slash and carry no leading segment, unlike the full paths
        /// above. They read as suffixes to be joined to a protocol or module name.
        /// </summary>
        public static string PS_SETSTATUS = ("/SetStatus");
        public static string PS_GETSTATUS = ("/GetStatus");
        public static string PSR_MESSAGE = ("/RecvMessage");
        public static string PSR_MESSAGEW = ("/RecvMessageW");
        public static string PSS_MESSAGE = ("/SendMsg");
        public static string PSS_MESSAGEW = ("/SendMsgW");
        public static string MS_MSG_SENDMESSAGE = ("SRMsg/SendCommand");
        public static string ME_MSG_WINDOWEVENT = ("MessageAPI/WindowEvent");
        public static string MS_SKIN2_ADDICON = ("Skin2/Icons/AddIcon");
        public static string MS_SKIN2_GETICON = ("Skin2/Icons/GetIcon");
        public static string MS_SKIN2_GETICONBYHANDLE = ("Skin2/Icons/GetIconByHandle");
        public static string ME_SKIN2_ICONSCHANGED = ("Skin2/IconsChanged");
        public static string MS_BB_ADDBUTTON = ("TabSRMM/ButtonsBar/AddButton");
        public static string MS_BB_REMOVEBUTTON = ("TabSRMM/ButtonsBar/RemoveButton");
        public static string MS_BB_GETBUTTONSTATE = ("TabSRMM/ButtonsBar/GetButtonState");
        public static string MS_BB_SETBUTTONSTATE = ("TabSRMM/ButtonsBar/SetButtonState");
        public static string ME_MSG_TOOLBARLOADED = ("TabSRMM/ButtonsBar/ModuleLoaded");
        public static string ME_MSG_BUTTONPRESSED = ("TabSRMM/ButtonsBar/ButtonPressed");
        public static string ME_IEVIEW_OPTIONSCHANGED = ("IEVIEW/OptionsChanged");
        public static string ME_DB_CONTACT_SETTINGCHANGED = ("DB/Contact/SettingChanged");
        public static string ME_DB_EVENT_ADDED = ("DB/Event/Added");
        public static string MS_UTILS_OPENURL = ("Utils/OpenURL");
        public static string ME_OPT_INITIALISE = ("Opt/Initialise");
        public static string MS_OPT_ADDPAGE = ("Opt/AddPage");
        public static string MS_GC_NEWSESSION = ("GChat/NewChat");
        public static string MS_MSG_GETWINDOWCLASS = ("MessageAPI/WindowClass");
        public static string MS_PROTO_ENUMPROTOS = ("Proto/EnumProtos");
        public static string MS_PROTO_ENUMPROTOCOLS = ("Proto/EnumProtocols");
        public static string MS_PROTO_ENUMACCOUNTS = ("Proto/EnumAccounts");
        public static string MS_IEVIEW_WINDOW = ("IEVIEW/NewWindow");
        public static string ME_HPP_RICHEDIT_ITEMPROCESS = ("History++/RichEdit/ItemProcessEvent");
        public static string MS_HPP_EG_WINDOW = ("History++/ExtGrid/NewWindow");
        public static string MS_HPP_GETVERSION = ("History++/GetVersion");
        public static string MS_DB_GETPROFILEPATH = ("DB/GetProfilePath");
        public static string MS_DB_GETPROFILENAME = ("DB/GetProfileName");
        /// <summary>
        /// Equals int.MinValue, with only the sign bit set. unchecked is needed because 0x80000000
        /// is a uint literal above int.MaxValue, and casting it to int in a constant expression is
        /// otherwise a compile-time error.
        /// </summary>
        public static int CALLSERVICE_NOTFOUND = (unchecked((int)0x80000000));
    }
}
