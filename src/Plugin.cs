/*
 * Hosts the messenger plugin. On load it only creates the options object and waits for every
 * module to finish loading. ModulesLoaded then resolves the profile directory, builds the buttons
 * and registers a filter protocol, whose marshalled name pointer goes to the ContactManager.
 * Subscribe attaches the window, database, history-rendering, options and send hooks only if the
 * manager and its ActionProcessor were built without throwing, so every handler that uses cm
 * depends on that order. Unread incoming messages on the main bot contact are diverted to
 * per-thread sub-contacts as they arrive, and outgoing text is rewritten by CommandFilter and then
 * chained on, sometimes twice.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Virtuoso.Hyphen.Mini;
using Virtuoso.Miranda.Plugins;
using Virtuoso.Miranda.Plugins.Infrastructure;
using Virtuoso.Miranda.Plugins.Native;
using Virtuoso.Miranda.Plugins.ThirdParty.Updater;
using xJuick.Core;
using xJuick.Fork;
using xJuick.Opt;
using xJuick.Sites;
using xJuick.Structs;
using API = xJuick.Structs.API;

namespace xJuick
{
    [LoaderOptions("0.8.5.1628")]
    internal class Plugin : StandalonePlugin
    {
        /// <summary>
        /// A single GUID serves as both the plugin's UUID and its only advertised interface.
        /// </summary>
        private static readonly Guid uuid = new Guid("1FEBDAFB-4C01-4dc6-934B-723CEFA1A041");

        public static Version VERSION = new Version(0, 0, 6, 1);

        private Buttons buttons;
        /// <summary>
        /// Flipped on every accepted window event in ChatWindow while events are not doubled, so
        /// only alternate events open a chat. It is reset to true on load and on each uType 3
        /// event.
        /// </summary>
        private bool chatOpened;
        private ContactManager cm;
        private ContactManager.SettingOwner settingsOwner;
        /// <summary>
        /// Set only after both cm and ap are built; BeforeEventAdded ignores every event until
        /// then.
        /// </summary>
        private bool managerInitialized;
        /// <summary>
        /// Flipped on each history-item callback while events are doubled or HPP is imitated. Calls
        /// that flip it to true return early, so only every other call is processed.
        /// </summary>
        private bool hppEvent = true;
        private ActionProcessor ap;
        /// <summary>
        /// Stays IntPtr.Zero until Register stores the marshalled protocol name; InitManager hands
        /// it to the ContactManager.
        /// </summary>
        private IntPtr namePtr;
        private Options opts;

        #region StandalonePlugin Members

        public override Guid[] PluginInterfaces
        {
            get { return new[] { uuid }; }
        }

        public override string AuthorEmail
        {
            get { return "norlevo@norlevo.example"; }
        }

        public override string Copyright
        {
            get { return "2010 © norlevo"; }
        }

        public override int ReplacesDefaultModule
        {
            get { return 0; }
        }

        public override Guid UUID
        {
            get { return uuid; }
        }

        public override string Author
        {
            get { return "norlevo"; }
        }

        public override string Description
        {
            get { return ".NET Juick.com messages"; }
        }

        public override bool HasOptions
        {
            get { return false; }
        }

        public override Uri HomePage
        {
            get { return new Uri("http://norlevo.example"); }
        }

        public override string Name
        {
            get { return "xJuick.NET"; }
        }

        public override Version Version
        {
            get { return VERSION; }
        }

        /// <summary>
        /// Only the options object is created here; anything that needs other modules waits for the
        /// ModulesLoaded event.
        /// </summary>
        protected override void Load(IntPtr pPluginLink)
        {
            base.Load(pPluginLink);
            namePtr = IntPtr.Zero;
            chatOpened = true;
            opts = new Options();

            MirandaContext.Current.ModulesLoaded += ModulesLoaded;
        }

        private void ModulesLoaded(object sender, EventArgs e)
        {
            // The profile path and profile name are each read into a 512-byte native buffer, freed
            // right after decoding. The working directory is the path joined with the name minus
            // its extension, so a name like work.dat gives a "work" subfolder, created if absent.
            if (ServiceManager.ServiceExists(API.MS_DB_GETPROFILEPATH))
            {
                IntPtr ptr = Marshal.AllocHGlobal(512);
                MirandaContext.Current.CallService(API.MS_DB_GETPROFILEPATH, new IntPtr(512), ptr);
                string dir = Utils.Util.GetNormalRussian(ptr);
                Marshal.FreeHGlobal(ptr);

                ptr = Marshal.AllocHGlobal(512);
                MirandaContext.Current.CallService(API.MS_DB_GETPROFILENAME, new IntPtr(512), ptr);
                string fileName = Utils.Util.GetNormalRussian(ptr);
                Marshal.FreeHGlobal(ptr);

                string profileDir = Path.Combine(dir, Path.GetFileNameWithoutExtension(fileName));

                if (!Directory.Exists(profileDir))
                {
                    Directory.CreateDirectory(profileDir);
                }
                Settings.InitDirectories(profileDir);
            }

            // Fallback owner for copied events whose own module has no name.
            settingsOwner = new ContactManager.SettingOwner(Settings.Instance.JabberProtocolName);

            buttons = new Buttons();
            buttons.AddButtons(Settings.Instance.Buttons);

            // Register must run before InitManager because it sets namePtr, which the
            // ContactManager receives.
            Register();
            RegisterUpdater();

            // If the manager fails to build, no hooks are attached and the plugin stays passive.
            if (InitManager())
            {
                Subscribe();
            }
        }

        /// <summary>
        /// The History++ hook is added only when its window service exists, and the toolbar hook
        /// only when the button service exists. Both the ANSI and the wide send services of the
        /// filter protocol route to SendMessage.
        /// </summary>
        private void Subscribe()
        {
            EventManager.CreateEventHook(API.ME_MSG_WINDOWEVENT, ChatWindow, this);
            EventManager.CreateEventHook(API.ME_DB_EVENT_ADDED, NewDBEvent, this);

            if (ServiceManager.ServiceExists(API.MS_HPP_EG_WINDOW))
            {
                EventManager.CreateEventHook(API.ME_HPP_RICHEDIT_ITEMPROCESS, HppEvent, this);
            }
            EventManager.CreateEventHook(API.ME_OPT_INITIALISE, opts.Opts, this);
            opts.OnSettingsChanged += OnSettingsChanged;

            ServiceManager.CreateServiceFunction(Name + API.PSS_MESSAGE, SendMessage, this);
            ServiceManager.CreateServiceFunction(Name + API.PSS_MESSAGEW, SendMessage, this);

            MirandaContext.Current.MirandaDatabase.BeforeEventAdded += MirandaDatabase_BeforeEventAdded;

            if (!ServiceManager.ServiceExists(API.MS_BB_ADDBUTTON))
            {
                return;
            }
            EventManager.CreateEventHook(API.ME_MSG_TOOLBARLOADED, ButtonModuleLoaded, this);
        }

        /// <summary>
        /// The options page can raise this before the manager exists, hence the null check.
        /// </summary>
        private void OnSettingsChanged(object sender, EventArgs e)
        {
            if (cm == null)
            {
                return;
            }
            cm.SettingsChanged();
        }

        /// <summary>
        /// Looks only at unread message events. It returns true only after copying such an event
        /// from a main contact to a matching sub-contact; every other path returns false.
        /// </summary>
        private bool MirandaDatabase_BeforeEventAdded(object sender, MirandaDatabaseEventArgs e)
        {
            if (!managerInitialized)
            {
                return false;
            }
            if (e.EventInfo.Type == DatabaseEventType.EVENTTYPE_MESSAGE &&
                (e.EventInfo.Flags & DatabaseEventFlags.Read) != DatabaseEventFlags.Read)
            {
                if (cm.IsMainContact(e.ContactInfo.MirandaHandle))
                {
                    ContactInfo subContact = cm.CheckForHandle(e.ContactInfo.MirandaHandle, e.EventInfo.Data);
                    if (subContact != null)
                    {
                        // The event keeps its own owning module when that has a name; otherwise
                        // settingsOwner is used.
                        ISettingOwner owner = !string.IsNullOrEmpty(e.EventInfo.OwningModule.Name) ? e.EventInfo.OwningModule : settingsOwner;
                        MirandaDB.AddEvent(subContact.MirandaHandle, e.EventInfo.Data, owner, DatabaseEventType.EVENTTYPE_MESSAGE,
                                           e.EventInfo.Flags, e.EventInfo.Timestamp);
                        return true;
                    }
                }
                else if (cm.IsForked(e.ContactInfo.MirandaHandle))
                {
                    ISettingOwner owner = !string.IsNullOrEmpty(e.EventInfo.OwningModule.Name) ? e.EventInfo.OwningModule : settingsOwner;
                    // For an already forked contact, the event is copied only when the matched
                    // sub-contact differs from the receiving one, and the method still returns
                    // false.
                    ContactInfo subContact = cm.CheckForHandlePure(e.ContactInfo.MirandaHandle, e.EventInfo.Data);

                    if (subContact != null && subContact.MirandaHandle != e.ContactInfo.MirandaHandle)
                    {
                        MirandaDB.AddEvent(subContact.MirandaHandle, e.EventInfo.Data, owner,
                                           DatabaseEventType.EVENTTYPE_MESSAGE, e.EventInfo.Flags, e.EventInfo.Timestamp);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Any exception while building the manager is swallowed and reported as false, which
        /// leaves managerInitialized false.
        /// </summary>
        private bool InitManager()
        {
            try
            {
                cm = new ContactManager(namePtr, Settings.Instance.Sites, Settings.Instance.JabberProtocolName);
                ap = new ActionProcessor(cm, buttons);
                managerInitialized = true;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        private void RegisterUpdater()
        {
            if (!UpdaterPlugin.IsUpdateSupported())
            {
                return;
            }
            UpdaterPlugin.RegisterForUpdate(new Update(this, new Uri("http://coding.norlevo.example/files/xjuick_last.zip"),
                                                       new Uri("http://coding.norlevo.example/updaters/xjuick_updater_version.txt"), " "));
        }

        private int IconsChanged(UIntPtr wParam, IntPtr lParam)
        {
            buttons.Create();
            return 0;
        }

        /// <summary>
        /// Clicks in any chat other than a main bot contact are ignored; otherwise the button ID
        /// and contact go to Buttons.
        /// </summary>
        private int TabSRMMButtonPressed(UIntPtr wParam, IntPtr lParam)
        {
            var buttonData = (CustomButtonClickData)Marshal.PtrToStructure(lParam, typeof(CustomButtonClickData));
            if (!cm.IsMainContact(buttonData.hContact))
            {
                return 0;
            }
            buttons.Click(buttonData.dwButtonID, buttonData.hContact);
            return 0;
        }

        /// <summary>
        /// Buttons are enabled, and the press and icon-change hooks attached, only once the toolbar
        /// module reports that it has loaded.
        /// </summary>
        private int ButtonModuleLoaded(UIntPtr wParam, IntPtr lParam)
        {
            buttons.Enabled = true;
            buttons.Create();
            EventManager.CreateEventHook(API.ME_MSG_BUTTONPRESSED, TabSRMMButtonPressed, this);
            EventManager.CreateEventHook(API.ME_SKIN2_ICONSCHANGED, IconsChanged, this);
            return 0;
        }

        /// <summary>
        /// Only received message events reach cm.Update, with the contact handle taken from wParam;
        /// sent messages and other event types return 0 untouched.
        /// </summary>
        private int NewDBEvent(UIntPtr wParam, IntPtr lParam)
        {
            DatabaseEventInfo evInfo = DatabaseEventInfo.FromHandle(lParam);

            if (evInfo.Type != DatabaseEventType.EVENTTYPE_MESSAGE)
            {
                return 0;
            }

            if ((evInfo.Flags & DatabaseEventFlags.Sent) == DatabaseEventFlags.Sent)
            {
                return 0;
            }

            cm.Update(new IntPtr(wParam.ToUInt32()));

            return 0;
        }

        /// <summary>
        /// Registers the plugin name as a Filter-type protocol. The descriptor is marshalled into
        /// an unmanaged handle that the finally block frees even if the service call throws.
        /// </summary>
        private void Register()
        {
            var proto = new PROTOCOLDESCRIPTOR(Name, ProtocolType.Filter);
            var dataPtr = UnmanagedStructHandle<PROTOCOLDESCRIPTOR>.Empty;
            try
            {
                dataPtr = new UnmanagedStructHandle<PROTOCOLDESCRIPTOR>(ref proto);
                // store the pointer to the marshalled name for the ContactManager
                namePtr = proto.Name;
                Context.CallService(API.MS_PROTO_REGISTERMODULE, UIntPtr.Zero, dataPtr.IntPtr);
            }
            finally
            {
                dataPtr.Free();
            }
        }



        /// <summary>
        /// When CommandFilter changes the text, a new native string and a fresh copy of the CSSData
        /// block replace lParam, so the rest of the chain sees the rewritten message. Both are
        /// freed once the chain has returned.
        /// </summary>
        private int SendMessage(UIntPtr wParam, IntPtr lParam)
        {
            CSSData pData = (CSSData)Marshal.PtrToStructure(lParam, typeof(CSSData));
            ISite site = SitesManager.GetContactSite(pData.hContact);

            string strMsg = Utils.Util.GetNormalRussian(pData.lParam);

            bool messageChanged = CommandFilter.ReplaceCommand(site, ref strMsg);
            IntPtr ownData = IntPtr.Zero;

            if (messageChanged)
            {
                int len;
                pData.lParam = Utils.Util.GetStringPtr(strMsg, out len);
                lParam = ownData = Marshal.AllocHGlobal(Marshal.SizeOf(pData));
                Marshal.StructureToPtr(pData, lParam, false);
            }

            // status stays 0 unless the forked path sends first; a nonzero status from that send
            // takes priority over the second send's status.
            int status = 0;
            int status1 = 0;
            try
            {
                // For a forked sub-contact the message is chained as it is. Only a bot command is
                // then pointed at the main contact and chained again below, in this plug-in's own
                // block.
                if (!cm.IsMainContact(pData.hContact) && cm.IsForked(pData.hContact))
                {
                    status = MirandaContext.Current.CallService(API.MS_PROTO_CHAINSEND, wParam, lParam);

                    if (CommandFilter.IsJuickCommand(site, strMsg))
                    {
                        pData.hContact = cm.GetMainContactHandle(pData.hContact);
                        if (ownData == IntPtr.Zero)
                            lParam = ownData = Marshal.AllocHGlobal(Marshal.SizeOf(pData));
                        Marshal.StructureToPtr(pData, lParam, false);
                    }
                    else
                    {
                        return status;
                    }
                }

                status1 = MirandaContext.Current.CallService(API.MS_PROTO_CHAINSEND, wParam, lParam);
            }
            finally
            {
                if (ownData != IntPtr.Zero)
                    Marshal.FreeHGlobal(ownData);
                if (messageChanged)
                    Marshal.FreeHGlobal(pData.lParam);
            }
            if (status != 0)
            {
                return status;
            }
            return status1;
        }

        /// <summary>
        /// Events that carry a log handle and have a uType other than 1, 2 or 3 are ignored.
        /// </summary>
        private int ChatWindow(UIntPtr wParam, IntPtr lParam)
        {
            var msgData = (MessageWindowEventData)Marshal.PtrToStructure(lParam, typeof(MessageWindowEventData));

            if (msgData.hLog != IntPtr.Zero && (msgData.uType != 1 && msgData.uType != 2 && msgData.uType != 3))
            {
                return 0;
            }

            Settings.CurrentLog = LogWindow.GetViewMode();
            LogHandler forced = LogWindow.GetForcedContactLogSettings(msgData.hContact);

            // pos is 1 when the log is History++ or imitated HPP, when HPP is forced, or when
            // IEView is forced while HPP is imitated; otherwise it is 2.
            uint pos = (uint)((Settings.CurrentLog == LogHandler.HistoryPP || Settings.CurrentLog == LogHandler.ImitatedHPP
                || forced == LogHandler.ForcedHPP ||
                ((forced == LogHandler.ForcedIEView) && LogWindow.hppImitated)) ? 1 : 2);

            // Unless events are doubled, the assignment flips chatOpened on every accepted event,
            // including non-matching ones. Starting from true, the first flip gives false and the
            // chat opens; the next flip gives true and nothing opens.
            if ((Settings.SomeEventsDoubled || !(chatOpened = !chatOpened)) && msgData.uType == pos)
            {
                cm.OpenChat(msgData.hContact, msgData.hWnd);
                if (buttons.Enabled && cm.IsMainContact(msgData.hContact))
                {
                    buttons.Show(msgData.hContact);
                }
            }
            else if (msgData.uType == 3)
            {
                chatOpened = true;
                if (buttons.Enabled && cm.IsMainContact(msgData.hContact))
                {
                    buttons.Hide(msgData.hContact);
                }
                cm.CloseChat(msgData.hContact);
            }

            return 0;
        }

        private int HppEvent(UIntPtr wParam, IntPtr lParam)
        {
            // Passing this gate depends on the alternating toggle only when events are doubled or
            // HPP is imitated; otherwise every call gets through.
            if ((Settings.SomeEventsDoubled || Settings.CurrentLog == LogHandler.ImitatedHPP) && (hppEvent = !hppEvent))
            {
                return 0;
            }

            var renderDetails = (ItemRenderDetails)Marshal.PtrToStructure(lParam, typeof(ItemRenderDetails));

            // Items are skipped unless the IRDHW_EXTERNALGRID bit (0x4) of bHistoryWindow is set,
            // when the IRDF_INLINE bit (0x2) of dwFlags is set, or when the contact is neither main
            // nor forked. The rest go to ProcessHistoryItem with wParam as the handle.
            if ((renderDetails.bHistoryWindow & HppConstaints.IRDHW_EXTERNALGRID) != HppConstaints.IRDHW_EXTERNALGRID)
            {
                return 0;
            }

            if ((renderDetails.dwFlags & HppConstaints.IRDF_INLINE) == HppConstaints.IRDF_INLINE)
            {
                return 0;
            }

            if (!cm.IsMainContact(renderDetails.hContact) && !cm.IsForked(renderDetails.hContact))
            {
                return 0;
            }

            cm.ProcessHistoryItem(new IntPtr(wParam.ToUInt32()), renderDetails);
            return 0;
        }
        #endregion
    }
}
