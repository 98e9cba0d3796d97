/*
 * Finds out which log engine shows the chat's messages: the message window's own RichEdit log,
 * IEView, History++, or History++ imitating IEView, possibly forced per contact by tabSRMM; and
 * finds that log's window inside a message window.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using Virtuoso.Miranda.Plugins.Infrastructure;
using xJuick.Interop;
using xJuick.Structs;
using xJuick.Utils;
using xJuick.Fork;

namespace xJuick.Core
{
    /// <summary>
    /// The view-mode checks read host settings fresh on each call. The only state kept is
    /// hppImitated, which GetViewMode rewrites every time it runs.
    /// </summary>
    static class LogWindow
    {
        /// <summary>Set by GetViewMode when History++ serves the IEView API.</summary>
        public static bool hppImitated;

        /// <summary>
        /// Modules holding the settings read here: tabSRMM's, the standard message window's and
        /// History++'s.
        /// </summary>
        static readonly ContactManager.SettingOwner tabSRMM = new ContactManager.SettingOwner("Tab_SRMsg");
        static readonly ContactManager.SettingOwner srmm = new ContactManager.SettingOwner("SRMsg");
        static readonly ContactManager.SettingOwner hpp = new ContactManager.SettingOwner("HistoryPlusPlus");

        public static string CurrentLogEngine
        {
            // GetViewMode tests the name's "tabSRMM" prefix to pick the settings module.
            get { return Util.CurrentMessageEngine(); }
        }

        /// <summary>
        /// The log background colour of the message window (its "BkgColour" setting), else the
        /// window colour.
        /// </summary>
        public static Color SRMMBackColor
        {
            get
            {
                // ReadGlobal gives null when the setting is missing. Otherwise the value is
                // converted as a Win32 COLORREF.
                object color = ReadGlobal(srmm, "BkgColour");
                return color == null ? SystemColors.Window : ColorTranslator.FromWin32(Convert.ToInt32(color));
            }
        }

        public static LogHandler GetViewMode()
        {
            bool ieView = ServiceManager.ServiceExists(API.MS_IEVIEW_WINDOW);
            bool historyPP = ServiceManager.ServiceExists(API.MS_HPP_EG_WINDOW);
            // Recomputed on each call. It is true only when both services exist and History++'s
            // IEViewAPI setting is exactly 1.
            hppImitated = ieView && historyPP && IsOn(ReadGlobal(hpp, "IEViewAPI"));
            // tabSRMM keeps its settings under Tab_SRMsg; any other engine is read from SRMsg.
            ContactManager.SettingOwner owner = CurrentLogEngine.StartsWith("tabSRMM", StringComparison.OrdinalIgnoreCase) ? tabSRMM : srmm;
            // History++ is checked before IEView, so it wins when both are enabled.
            if (historyPP && IsOn(ReadGlobal(owner, "default_hpp")))
                return LogHandler.HistoryPP;
            // The IEView switch is "default_ieview" in tabSRMM but "UseIEView" in SRMsg.
            if (ieView && IsOn(ReadGlobal(owner, owner == tabSRMM ? "default_ieview" : "UseIEView")))
                return hppImitated ? LogHandler.ImitatedHPP : LogHandler.IEView;
            return LogHandler.Default;
        }

        /// <summary>
        /// tabSRMM's per-contact choice of log ("hpplog" / "ieview" set to 1), else Default.
        /// </summary>
        public static LogHandler GetForcedContactLogSettings(IntPtr hContact)
        {
            ContactInfo contact = ContactInfo.FromHandle(hContact);
            if (contact == null)
                return LogHandler.Default;
            // "hpplog" is checked first, so a contact with both flags at 1 gets ForcedHPP.
            if (IsOn(contact.ReadSetting("hpplog", tabSRMM, DatabaseSettingType.Byte)))
                return LogHandler.ForcedHPP;
            if (IsOn(contact.ReadSetting("ieview", tabSRMM, DatabaseSettingType.Byte)))
                return LogHandler.ForcedIEView;
            return LogHandler.Default;
        }

        /// <summary>
        /// Looks for the log window of the given engine among the message window's children;
        /// found is the engine whose window was found.
        /// </summary>
        public static IntPtr FindRealLogWindow(IntPtr hWnd, LogHandler log, IntPtr hContact, out LogHandler found)
        {
            // If no window is found, found keeps the requested engine and IntPtr.Zero is returned.
            found = log;
            // The requested engine is searched first and the others follow as fallbacks. Default
            // and ImitatedHPP both use the last order: Default, History++, IEView.
            LogHandler[] order = log == LogHandler.IEView || log == LogHandler.ForcedIEView
                ? new[] { LogHandler.IEView, LogHandler.HistoryPP, LogHandler.Default }
                : log == LogHandler.HistoryPP || log == LogHandler.ForcedHPP
                    ? new[] { LogHandler.HistoryPP, LogHandler.IEView, LogHandler.Default }
                    : new[] { LogHandler.Default, LogHandler.HistoryPP, LogHandler.IEView };
            foreach (LogHandler engine in order)
            {
                // The test is on a class-name prefix. "RichEdit20" therefore matches both
                // RichEdit20A and RichEdit20W.
                IntPtr window = FindChild(hWnd, ClassOf(engine));
                if (window != IntPtr.Zero)
                {
                    found = engine;
                    return window;
                }
            }
            return IntPtr.Zero;
        }

        static string ClassOf(LogHandler engine)
        {
            switch (engine)
            {
                case LogHandler.IEView: return "Internet Explorer_Server";
                case LogHandler.HistoryPP: return "TExtHistoryGrid";
                default: return "RichEdit20";
            }
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        /// <summary>
        /// Depth-first search over all descendants. Each child's class is checked before its own
        /// children are searched.
        /// </summary>
        static IntPtr FindChild(IntPtr parent, string classPrefix)
        {
            IntPtr child = IntPtr.Zero;
            // Passing the previous child as the "after" window walks the direct children one at a
            // time.
            while ((child = WinApi.FindWindowEx(parent, child, null, null)) != IntPtr.Zero)
            {
                // Class names longer than 255 characters are cut off before the comparison.
                var name = new StringBuilder(256);
                GetClassName(child, name, name.Capacity);
                if (name.ToString().StartsWith(classPrefix, StringComparison.OrdinalIgnoreCase))
                    return child;
                IntPtr inner = FindChild(child, classPrefix);
                if (inner != IntPtr.Zero)
                    return inner;
            }
            return IntPtr.Zero;
        }

        static object ReadGlobal(ContactManager.SettingOwner owner, string name)
        {
            // Handle zero refers to the global settings rather than a contact.
            ContactInfo global = ContactInfo.FromHandle(IntPtr.Zero);
            return global == null ? null : global.ReadSetting(name, owner, DatabaseSettingType.Byte);
        }

        static bool IsOn(object value)
        {
            // Only exactly 1 counts as on. Missing, 0, 2 and any other value are off.
            return value != null && Convert.ToInt32(value) == 1;
        }
    }
}
