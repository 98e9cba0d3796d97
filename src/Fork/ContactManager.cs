/*
 * Knows the bot's main contacts and the sub-contacts forked from them, one per post thread, and
 * keeps one ContactContainer per open chat window. Sub-contacts are host contacts of the Jabber
 * protocol whose id is the bot's id with the post number as resource, carrying the plug-in's
 * filter protocol and, in the plug-in's settings, their post and main contact, so they survive a
 * restart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Virtuoso.Miranda.Plugins.Infrastructure;
using xJuick.Core;
using xJuick.HPP;
using xJuick.Sites;
using xJuick.Structs;

namespace xJuick.Fork
{
    internal class ContactManager
    {
        internal class SettingOwner : ISettingOwner
        {
            public SettingOwner(string moduleName)
            {
                Name = moduleName;
            }

            public string Name { get; }
        }

        static readonly SettingOwner protocolOwner = new SettingOwner("Protocol");
        static readonly SettingOwner pluginOwner = new SettingOwner(Settings.ModuleName);

        private readonly IntPtr protoNamePtr;
        private ISite[] sites;
        private string jabberProtocolName;
        private readonly Dictionary<IntPtr, ContactContainer> chats = new Dictionary<IntPtr, ContactContainer>();

        /// <summary>
        /// Raised for an action chosen in any open chat; the sender is its ContactContainer.
        /// </summary>
        public event EventHandler<ActionClickEvent> JuickClicked;

        public ContactManager(IntPtr protoNamePtr, ISite[] sites, string jabberProtocolName)
        {
            this.protoNamePtr = protoNamePtr;
            this.sites = sites;
            this.jabberProtocolName = jabberProtocolName;
            // Sends from main contacts have to pass the plug-in's filter protocol.
            foreach (IntPtr hContact in MirandaContext.Current.MirandaDatabase.GetContactHandles())
            {
                if (IsMainContact(hContact) && MirandaContext.Current.CallService(API.MS_PROTO_ISPROTOONCONTACT, hContact, protoNamePtr) == 0)
                    MirandaContext.Current.CallService(API.MS_PROTO_ADDTOCONTACT, hContact, protoNamePtr);
            }
        }

        string UniqueId(IntPtr hContact)
        {
            ContactInfo info = ContactInfo.FromHandle(hContact);
            return info == null || info.UniqueID == null ? null : info.UniqueID.ToString();
        }

        ISite SiteOf(string uid)
        {
            if (uid == null)
                return null;
            return sites.FirstOrDefault(s => uid.Equals(s.MainContact, StringComparison.OrdinalIgnoreCase) ||
                Array.Exists(s.AdditionalContacts, c => uid.Equals(c, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// A bot contact of one of the sites on the chosen Jabber protocol.
        /// </summary>
        public bool IsMainContact(IntPtr hContact)
        {
            ContactInfo info = ContactInfo.FromHandle(hContact);
            if (info == null || info.UniqueID == null || SiteOf(info.UniqueID.ToString()) == null)
                return false;
            return jabberProtocolName == (string)info.ReadSetting("p", protocolOwner, DatabaseSettingType.AsciiString);
        }

        public bool IsForked(IntPtr hContact)
        {
            return PostOf(hContact) != null;
        }

        string PostOf(IntPtr hContact)
        {
            ContactInfo info = ContactInfo.FromHandle(hContact);
            return info == null ? null : (string)info.ReadSetting("Post", pluginOwner, DatabaseSettingType.AsciiString);
        }

        string MainOf(IntPtr hContact)
        {
            ContactInfo info = ContactInfo.FromHandle(hContact);
            return info == null ? null : (string)info.ReadSetting("Main", pluginOwner, DatabaseSettingType.AsciiString);
        }

        public IntPtr GetMainContactHandle(IntPtr hContact)
        {
            string main = MainOf(hContact);
            return MirandaContext.Current.MirandaDatabase.GetContactHandles()
                .FirstOrDefault(h => IsMainContact(h) && main == UniqueId(h));
        }

        /// <summary>
        /// The thread of a bot message: the post of the first post number in it, or null.
        /// </summary>
        static string ThreadOf(ISite site, string data)
        {
            if (site == null || string.IsNullOrEmpty(data))
                return null;
            var m = site.NumRegex.Match(data);
            return m.Success ? m.Groups["post"].Value : null;
        }

        ContactInfo FindFork(string mainUid, string post)
        {
            IntPtr hFork = MirandaContext.Current.MirandaDatabase.GetContactHandles()
                .FirstOrDefault(h => post == PostOf(h) && mainUid == MainOf(h));
            return hFork == IntPtr.Zero ? null : ContactInfo.FromHandle(hFork);
        }

        /// <summary>
        /// The sub-contact of the thread of a message on a main contact; created when auto-forking
        /// is on. Null for a message with no post number.
        /// </summary>
        public ContactInfo CheckForHandle(IntPtr hContact, string data)
        {
            string mainUid = UniqueId(hContact);
            string post = ThreadOf(SiteOf(mainUid), data);
            if (post == null)
                return null;
            ContactInfo fork = FindFork(mainUid, post);
            if (fork == null && Settings.Instance.AutoFork)
                fork = Fork(hContact, post);
            return fork;
        }

        /// <summary>
        /// The existing sub-contact of the thread of a message on a sub-contact; never creates one.
        /// </summary>
        public ContactInfo CheckForHandlePure(IntPtr hContact, string data)
        {
            string mainUid = MainOf(hContact);
            string post = ThreadOf(SiteOf(mainUid), data);
            return post == null ? null : FindFork(mainUid, post);
        }

        /// <summary>
        /// Finds or creates the sub-contact of a post (#1234) of a main contact.
        /// </summary>
        public ContactInfo Fork(IntPtr hMain, string post)
        {
            string mainUid = UniqueId(hMain);
            ContactInfo fork = FindFork(mainUid, post);
            if (fork != null)
                return fork;
            IntPtr hFork = new IntPtr(MirandaContext.Current.CallService(API.MS_DB_CONTACT_ADD, IntPtr.Zero, IntPtr.Zero));
            IntPtr jabber = Marshal.StringToHGlobalAnsi(jabberProtocolName);
            MirandaContext.Current.CallService(API.MS_PROTO_ADDTOCONTACT, hFork, jabber);
            Marshal.FreeHGlobal(jabber);
            MirandaContext.Current.CallService(API.MS_PROTO_ADDTOCONTACT, hFork, protoNamePtr);
            fork = ContactInfo.FromHandle(hFork);
            fork.WriteSetting("jid", new SettingOwner(jabberProtocolName), mainUid + "/" + post.TrimStart('#'));
            fork.WriteSetting("Nick", new SettingOwner(jabberProtocolName), post);
            fork.WriteSetting("Main", pluginOwner, mainUid);
            fork.WriteSetting("Post", pluginOwner, post);
            return fork;
        }

        /// <summary>
        /// Deletes every sub-contact.
        /// </summary>
        public void DeleteForks()
        {
            foreach (IntPtr hContact in MirandaContext.Current.MirandaDatabase.GetContactHandles().Where(IsForked).ToList())
            {
                CloseChat(hContact);
                MirandaContext.Current.CallService(API.MS_DB_CONTACT_DELETE, hContact, IntPtr.Zero);
            }
        }

        public void Update(IntPtr hContact)
        {
            ContactContainer chat;
            if (chats.TryGetValue(hContact, out chat))
                chat.UpdateProcessor();
        }

        public void OpenChat(IntPtr hContact, IntPtr hWnd)
        {
            if (chats.ContainsKey(hContact) || (!IsMainContact(hContact) && !IsForked(hContact)))
                return;
            var chat = new ContactContainer(this, ContactInfo.FromHandle(hContact));
            chats[hContact] = chat;
            chat.InitMessageProcessor(SitesManager.GetContactSite(hContact), hContact, hWnd);
        }

        public void CloseChat(IntPtr hContact)
        {
            ContactContainer chat;
            if (!chats.TryGetValue(hContact, out chat))
                return;
            chats.Remove(hContact);
            chat.Dispose();
        }

        internal IMessageProcessor GetProcessor(IntPtr hContact)
        {
            ContactContainer chat;
            return chats.TryGetValue(hContact, out chat) ? chat.Processor : null;
        }

        public void SettingsChanged()
        {
            sites = Settings.Instance.Sites;
            jabberProtocolName = Settings.Instance.JabberProtocolName;
            foreach (ContactContainer chat in chats.Values)
            {
                if (chat.Processor != null)
                    chat.Processor.SettingsChanged();
            }
        }

        /// <summary>
        /// Turns avatars on or off in every open chat.
        /// </summary>
        public void Avatars()
        {
            foreach (ContactContainer chat in chats.Values)
            {
                if (chat.Processor != null)
                    chat.Processor.Avatars();
            }
        }

        internal void ProcessHistoryItem(IntPtr richEditHandle, ItemRenderDetails ird)
        {
            var handler = GetProcessor(ird.hContact) as HistoryppHandler;
            if (handler != null)
                handler.ProcessHistoryItem(richEditHandle, ird);
        }

        internal void OnJuickClicked(ContactContainer sender, ActionClickEvent e)
        {
            JuickClicked?.Invoke(sender, e);
        }
    }
}
