/*
 * Example host: a stand-in for the Miranda IM host and its Hyphen .NET loader, playing the host's
 * part and no more. It provides the host services the plug-in calls (profile folder, protocol
 * registration and chained send, contacts and database events, toolbar buttons, message window,
 * open URL, options pages, the log engines' presence), loads the plug-in assembly and creates its
 * StandalonePlugin class the way the loader does, and fires the host's events on request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Virtuoso.Hyphen.Mini;
using Virtuoso.Miranda.Plugins;
using Virtuoso.Miranda.Plugins.Infrastructure;
using Virtuoso.Miranda.Plugins.Native;

namespace ExampleHost
{
    public class Host
    {
        [StructLayout(LayoutKind.Sequential)]
        struct CCSDATA
        {
            public IntPtr hContact;
            public IntPtr szProtoService;
            public IntPtr wParam;
            public IntPtr lParam;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct WindowEventData
        {
            public int cbSize;
            public IntPtr hContact;
            public IntPtr hWnd;
            public IntPtr szModule;
            public uint uType;
            public uint uFlags;
            public IntPtr local;
            public IntPtr hInput;
            public IntPtr hLog;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct ButtonClickData
        {
            public int cbSize;
            public int ptX;
            public int ptY;
            public IntPtr pszModule;
            public uint dwButtonID;
            public IntPtr hwndFrom;
            public IntPtr hContact;
            public uint flags;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct BBButton
        {
            public int cbSize;
            public uint dwButtonID;
            public IntPtr pszModuleName;
            public IntPtr pszTooltip;
            public uint dwDefPos;
            public int iButtonWidth;
            public uint bbbFlags;
            public IntPtr hIcon;
        }

        public const string Jabber = "JABBER";
        const uint BBSF_HIDDEN = 1;

        static readonly MirandaDatabase db = MirandaContext.Current.MirandaDatabase;
        static readonly Owner protocolOwner = new Owner("Protocol");
        readonly Dictionary<IntPtr, List<string>> filters = new Dictionary<IntPtr, List<string>>();
        string profileDir;

        public StandalonePlugin Plugin { get; private set; }
        /// <summary>What the protocol sent: "uid: text".</summary>
        public List<string> Sent { get; } = new List<string>();
        public List<string> OpenedUrls { get; } = new List<string>();
        /// <summary>Message windows opened by SRMsg/SendCommand: "uid: inserted text".</summary>
        public List<string> MessageWindows { get; } = new List<string>();
        /// <summary>Toolbar buttons by id: tooltip, and the contacts they are shown for.</summary>
        public Dictionary<uint, string> Toolbar { get; } = new Dictionary<uint, string>();
        public HashSet<string> ShownButtons { get; } = new HashSet<string>();
        public List<string> OptionPages { get; } = new List<string>();
        public Action<string> Log { get; set; } = Console.WriteLine;

        /// <summary>
        /// Registers the host's services, adds the profile's contacts, loads the plug-in and raises
        /// ModulesLoaded, then reports the toolbar module as loaded.
        /// </summary>
        public void Start(string pluginPath, string profileDirectory, params string[] contacts)
        {
            profileDir = profileDirectory;
            RegisterServices();
            foreach (string jid in contacts)
                AddContact(jid);
            Type type = Assembly.LoadFrom(pluginPath).GetTypes().First(t => typeof(StandalonePlugin).IsAssignableFrom(t) && !t.IsAbstract);
            Plugin = (StandalonePlugin)Activator.CreateInstance(type, true);
            typeof(StandalonePlugin).GetMethod("Load", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(Plugin, new object[] { IntPtr.Zero });
            MirandaContext.Current.RaiseModulesLoaded();
            EventManager.NotifyEventHooks("TabSRMM/ButtonsBar/ModuleLoaded", UIntPtr.Zero, IntPtr.Zero);
            Log("loaded " + Plugin.Name + " " + Plugin.Version);
        }

        void Service(string name, Callback callback)
        {
            ServiceManager.CreateServiceFunction(name, callback, this);
        }

        static IntPtr H(UIntPtr wParam)
        {
            return new IntPtr((long)wParam.ToUInt64());
        }

        static void WriteString(IntPtr buffer, int size, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            int length = Math.Min(bytes.Length, size - 1);
            Marshal.Copy(bytes, 0, buffer, length);
            Marshal.WriteByte(buffer, length, 0);
        }

        static string ReadUtf8(IntPtr ptr)
        {
            var bytes = new List<byte>();
            for (byte b; (b = Marshal.ReadByte(ptr, bytes.Count)) != 0;)
                bytes.Add(b);
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        void RegisterServices()
        {
            Service("DB/GetProfilePath", (w, l) => { WriteString(l, (int)w.ToUInt64(), profileDir); return 0; });
            // This stub always returns "default.dat", whereas Miranda returns the name of the
            // profile that is actually open.
            Service("DB/GetProfileName", (w, l) => { WriteString(l, (int)w.ToUInt64(), "default.dat"); return 0; });
            MirandaContext.Current.Protocols[Jabber] = new Protocol(Jabber, ProtocolType.Protocol);
            Service("Proto/RegisterModule", (w, l) =>
            {
                var pd = (PROTOCOLDESCRIPTOR)Marshal.PtrToStructure(l, typeof(PROTOCOLDESCRIPTOR));
                string name = Marshal.PtrToStringAnsi(pd.Name);
                MirandaContext.Current.Protocols[name] = new Protocol(name, (ProtocolType)pd.Type);
                Log("protocol registered: " + name);
                return 0;
            });
            // A filter protocol joins the contact's send chain; any other becomes its protocol.
            Service("Proto/AddToContact", (w, l) =>
            {
                string name = Marshal.PtrToStringAnsi(l);
                if (MirandaContext.Current.Protocols.TryGetValue(name, out var proto) && proto.Type == ProtocolType.Filter)
                    FiltersOf(H(w)).Add(name);
                else
                    ContactInfo.FromHandle(H(w)).WriteSetting("p", protocolOwner, name);
                return 0;
            });
            Service("Proto/IsProtoOnContact", (w, l) =>
            {
                string name = Marshal.PtrToStringAnsi(l);
                return FiltersOf(H(w)).Contains(name) || ProtocolOf(H(w)) == name ? 1 : 0;
            });
            Service("Proto/CallContactService", (w, l) => ChainSend(0, l));
            Service("Proto/ChainSend", (w, l) => ChainSend((int)w.ToUInt64(), l));
            // This stub's protocol only records the text and returns 1; it sends nothing and posts
            // no message acknowledgement, unlike a real Jabber protocol.
            Service(Jabber + "/SendMsg", (w, l) =>
            {
                var ccs = (CCSDATA)Marshal.PtrToStructure(l, typeof(CCSDATA));
                string line = Uid(ccs.hContact) + ": " + ReadUtf8(ccs.lParam);
                Sent.Add(line);
                Log("sent to " + line);
                return 1;
            });
            Service("DB/Contact/Add", (w, l) => (int)db.AddContact());
            Service("DB/Contact/Delete", (w, l) => db.DeleteContact(H(w)) ? 0 : 1);
            Service("DB/Event/Add", (w, l) =>
            {
                var dbei = (DBEVENTINFO)Marshal.PtrToStructure(l, typeof(DBEVENTINFO));
                var blob = new byte[dbei.BlobSize];
                Marshal.Copy(dbei.BlobPtr, blob, 0, blob.Length);
                return (int)db.AddEvent(H(w), Marshal.PtrToStringAnsi(dbei.Module), (DatabaseEventType)dbei.EventType,
                    (DatabaseEventFlags)dbei.Flags, dbei.Timestamp, blob);
            });
            // This stub returns the timestamp unchanged, whereas Miranda converts it from UTC to
            // local time.
            Service("DB/Time/TimestampToLocal", (w, l) => (int)w.ToUInt64());
            // This stub only records the address, whereas Miranda opens it in the browser.
            Service("Utils/OpenURL", (w, l) => { OpenedUrls.Add(Marshal.PtrToStringAnsi(l)); Log("open URL " + OpenedUrls.Last()); return 0; });
            Service("MessageAPI/WindowClass", (w, l) => { WriteString(H(w), (int)l, "tabSRMM"); return 0; });
            // This stub only records the contact and the text, whereas Miranda opens the contact's
            // message window and puts the text in its input box.
            Service("SRMsg/SendCommand", (w, l) =>
            {
                MessageWindows.Add(Uid(H(w)) + ": " + (l == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(l)));
                Log("message window " + MessageWindows.Last());
                return 0;
            });
            // This stub keys buttons by id alone and ignores the module name, whereas tabSRMM
            // tells buttons apart by module name together with id.
            Service("TabSRMM/ButtonsBar/AddButton", (w, l) =>
            {
                var bb = (BBButton)Marshal.PtrToStructure(l, typeof(BBButton));
                Toolbar[bb.dwButtonID] = Marshal.PtrToStringAnsi(bb.pszTooltip);
                return 0;
            });
            Service("TabSRMM/ButtonsBar/RemoveButton", (w, l) => Toolbar.Remove(((BBButton)Marshal.PtrToStructure(l, typeof(BBButton))).dwButtonID) ? 0 : 1);
            Service("TabSRMM/ButtonsBar/SetButtonState", (w, l) =>
            {
                var bb = (BBButton)Marshal.PtrToStructure(l, typeof(BBButton));
                string key = Uid(H(w)) + "#" + bb.dwButtonID;
                if ((bb.bbbFlags & BBSF_HIDDEN) != 0)
                    ShownButtons.Remove(key);
                else
                    ShownButtons.Add(key);
                return 0;
            });
            // This stub records only the page title, read at byte 8 of OPTIONSDIALOGPAGE, whereas
            // Miranda adds the page to the options dialog.
            Service("Opt/AddPage", (w, l) => { OptionPages.Add(Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(l, 8))); return 0; });
            // The log engines present: IEView, and History++ (version 1.5.1.4) serving IEView's
            // API, which tabSRMM uses by default.
            Service("IEVIEW/NewWindow", (w, l) => 0);
            Service("History++/ExtGrid/NewWindow", (w, l) => 0);
            Service("History++/GetVersion", (w, l) => 0x01050104);
            var global = ContactInfo.FromHandle(IntPtr.Zero);
            global.WriteSetting("IEViewAPI", new Owner("HistoryPlusPlus"), (byte)1);
            global.WriteSetting("default_ieview", new Owner("Tab_SRMsg"), (byte)1);
        }

        List<string> FiltersOf(IntPtr hContact)
        {
            if (!filters.TryGetValue(hContact, out var list))
                filters[hContact] = list = new List<string>();
            return list;
        }

        static string ProtocolOf(IntPtr hContact)
        {
            return (string)ContactInfo.FromHandle(hContact).ReadSetting("p", protocolOwner, DatabaseSettingType.AsciiString);
        }

        /// <summary>
        /// Hands the call to filter number <paramref name="position"/> of the contact, with the
        /// next position as wParam, and after the last filter to the contact's protocol.
        /// </summary>
        int ChainSend(int position, IntPtr lParam)
        {
            var ccs = (CCSDATA)Marshal.PtrToStructure(lParam, typeof(CCSDATA));
            string service = Marshal.PtrToStringAnsi(ccs.szProtoService);
            List<string> chain = FiltersOf(ccs.hContact);
            string proto = position < chain.Count ? chain[position] : ProtocolOf(ccs.hContact);
            return MirandaContext.Current.CallService(proto + service, new UIntPtr((uint)position + 1), lParam);
        }

        public IntPtr AddContact(string jid)
        {
            IntPtr hContact = db.AddContact();
            var contact = ContactInfo.FromHandle(hContact);
            contact.WriteSetting("p", protocolOwner, Jabber);
            contact.WriteSetting("jid", new Owner(Jabber), jid);
            return hContact;
        }

        public IntPtr Find(string jid)
        {
            return db.GetContactHandles().FirstOrDefault(h => Uid(h) == jid);
        }

        public static string Uid(IntPtr hContact)
        {
            return ContactInfo.FromHandle(hContact)?.UniqueID as string;
        }

        /// <summary>
        /// Fires ME_MSG_WINDOWEVENT; like the loader, it delivers each window event twice.
        /// </summary>
        public void WindowEvent(IntPtr hContact, uint uType)
        {
            var data = new WindowEventData { cbSize = Marshal.SizeOf(typeof(WindowEventData)), hContact = hContact, hWnd = new IntPtr(0x1000 + (int)hContact), uType = uType };
            IntPtr ptr = Marshal.AllocHGlobal(data.cbSize);
            Marshal.StructureToPtr(data, ptr, false);
            EventManager.NotifyEventHooks("MessageAPI/WindowEvent", UIntPtr.Zero, ptr);
            EventManager.NotifyEventHooks("MessageAPI/WindowEvent", UIntPtr.Zero, ptr);
            Marshal.FreeHGlobal(ptr);
        }

        /// <summary>Opening (1) and open (2) events.</summary>
        public void OpenChat(IntPtr hContact)
        {
            WindowEvent(hContact, 1);
            WindowEvent(hContact, 2);
        }

        /// <summary>Closing (3) and close (4) events.</summary>
        public void CloseChat(IntPtr hContact)
        {
            WindowEvent(hContact, 3);
            WindowEvent(hContact, 4);
        }

        /// <summary>A message arrives on the contact from its protocol.</summary>
        public IntPtr Receive(IntPtr hContact, string text)
        {
            return db.AddEvent(hContact, Jabber, DatabaseEventType.EVENTTYPE_MESSAGE, DatabaseEventFlags.None,
                (uint)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds, Encoding.UTF8.GetBytes(text + "\0"));
        }

        /// <summary>The user sends a message from the contact's window: PSS_MESSAGE down its chain.</summary>
        public int Send(IntPtr hContact, string text)
        {
            var ccs = new CCSDATA { hContact = hContact, szProtoService = Marshal.StringToHGlobalAnsi("/SendMsg"), lParam = Marshal.AllocHGlobal(Encoding.UTF8.GetByteCount(text) + 1) };
            WriteString(ccs.lParam, Encoding.UTF8.GetByteCount(text) + 1, text);
            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(ccs));
            Marshal.StructureToPtr(ccs, ptr, false);
            int result = MirandaContext.Current.CallService("Proto/CallContactService", UIntPtr.Zero, ptr);
            Marshal.FreeHGlobal(ptr);
            Marshal.FreeHGlobal(ccs.szProtoService);
            Marshal.FreeHGlobal(ccs.lParam);
            return result;
        }

        public void PressButton(IntPtr hContact, uint id)
        {
            var data = new ButtonClickData { cbSize = Marshal.SizeOf(typeof(ButtonClickData)), dwButtonID = id, hContact = hContact };
            IntPtr ptr = Marshal.AllocHGlobal(data.cbSize);
            Marshal.StructureToPtr(data, ptr, false);
            EventManager.NotifyEventHooks("TabSRMM/ButtonsBar/ButtonPressed", new UIntPtr((ulong)hContact), ptr);
            Marshal.FreeHGlobal(ptr);
        }

        /// <summary>The options dialog opens: ME_OPT_INITIALISE, delivered twice like the loader does.</summary>
        public void OpenOptions()
        {
            EventManager.NotifyEventHooks("Opt/Initialise", UIntPtr.Zero, IntPtr.Zero);
            EventManager.NotifyEventHooks("Opt/Initialise", UIntPtr.Zero, IntPtr.Zero);
        }

        public IEnumerable<string> List()
        {
            foreach (IntPtr h in db.GetContactHandles())
            {
                yield return h + " " + Uid(h) + (FiltersOf(h).Count > 0 ? " [" + string.Join(",", FiltersOf(h)) + "]" : "");
                foreach (DatabaseEventInfo e in db.GetEvents(h))
                    yield return "  " + ((e.Flags & DatabaseEventFlags.Sent) != 0 ? "> " : "< ") + e.Data;
            }
        }

        class Owner : ISettingOwner
        {
            public Owner(string name)
            {
                Name = name;
            }

            public string Name { get; }
        }
    }
}
