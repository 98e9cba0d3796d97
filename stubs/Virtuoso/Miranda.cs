/*
 * Stand-in for the Miranda IM host as the Hyphen loader exposes it (Virtuoso.Miranda.Plugins.*):
 * just the members xJuick calls, over real state kept here: a table of named services called with
 * (wParam, lParam), a table of hooks the host fires, contacts with their settings, and database
 * events per contact. The example host in stubs/ExampleHost fills in the host's own services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Virtuoso.Miranda.Plugins.Native;

namespace Virtuoso.Miranda.Plugins
{
    public delegate int Callback(UIntPtr wParam, IntPtr lParam);

    public enum ProtocolType
    {
        Protocol = 1000,
        Encryption = 2000,
        Filter = 3000,
        Translation = 4000,
        Other = 10000
    }

    public enum StatusMode
    {
        Offline = 40071,
        Online = 40072,
        Away = 40073,
        DND = 40074,
        NA = 40075,
        Occupied = 40076,
        FreeForChat = 40077,
        Invisible = 40078
    }
}

namespace Virtuoso.Miranda.Plugins.Infrastructure
{
    public interface ISettingOwner
    {
        string Name { get; }
    }

    public class Protocol : ISettingOwner
    {
        public static readonly Protocol UnknownProtocol = new Protocol(string.Empty, ProtocolType.Other);

        public Protocol(string name, ProtocolType type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; }
        public ProtocolType Type { get; }
    }

    public enum DatabaseEventType : ushort
    {
        EVENTTYPE_MESSAGE = 0,
        EVENTTYPE_URL = 1,
        EVENTTYPE_CONTACTS = 2
    }

    [Flags]
    public enum DatabaseEventFlags
    {
        None = 0,
        First = 1,
        Sent = 2,
        Read = 4
    }

    [Flags]
    public enum DatabaseEventProperties
    {
        None = 0,
        First = 1,
        Sent = 2,
        Read = 4
    }

    public enum DatabaseSettingType
    {
        Byte = 1,
        Word = 2,
        DWord = 4,
        AsciiString = 255
    }

    public static class ServiceManager
    {
        internal static readonly Dictionary<string, Callback> Services = new Dictionary<string, Callback>();

        public static bool ServiceExists(string name)
        {
            return Services.ContainsKey(name);
        }

        public static void CreateServiceFunction(string name, Callback function, object owner)
        {
            if (Services.ContainsKey(name))
                throw new InvalidOperationException("Service already exists: " + name);
            Services[name] = function;
        }
    }

    public static class EventManager
    {
        private static readonly Dictionary<string, List<Callback>> hooks = new Dictionary<string, List<Callback>>();

        public static void CreateEventHook(string name, Callback function, object owner)
        {
            if (!hooks.TryGetValue(name, out var list))
                hooks[name] = list = new List<Callback>();
            list.Add(function);
        }

        /// <summary>
        /// Fires the hooks of an event in the order they were added; like the host, it stops at the
        /// first hook that returns nonzero and returns that value.
        /// </summary>
        public static int NotifyEventHooks(string name, UIntPtr wParam, IntPtr lParam)
        {
            if (!hooks.TryGetValue(name, out var list))
                return 0;
            foreach (Callback hook in list.ToArray())
            {
                int result = hook(wParam, lParam);
                if (result != 0)
                    return result;
            }
            return 0;
        }

        public static int HookCount(string name)
        {
            return hooks.TryGetValue(name, out var list) ? list.Count : 0;
        }
    }

    public class MirandaContext
    {
        public const int CALLSERVICE_NOTFOUND = unchecked((int)0x80000000);

        public static MirandaContext Current { get; } = new MirandaContext();

        private MirandaContext()
        {
            Protocols = new Dictionary<string, Protocol>();
            MirandaDatabase = new MirandaDatabase();
        }

        public event EventHandler ModulesLoaded;

        public IDictionary<string, Protocol> Protocols { get; }

        public MirandaDatabase MirandaDatabase { get; }

        public void RaiseModulesLoaded()
        {
            ModulesLoaded?.Invoke(this, EventArgs.Empty);
        }

        public int CallService(string name, UIntPtr wParam, IntPtr lParam)
        {
            if (!ServiceManager.Services.TryGetValue(name, out var service))
                return CALLSERVICE_NOTFOUND;
            return service(wParam, lParam);
        }

        public int CallService(string name, IntPtr wParam, IntPtr lParam)
        {
            return CallService(name, new UIntPtr(unchecked((ulong)wParam.ToInt64())), lParam);
        }
    }

    public delegate bool MirandaDatabaseEventHandler(object sender, MirandaDatabaseEventArgs e);

    public class MirandaDatabaseEventArgs : EventArgs
    {
        public MirandaDatabaseEventArgs(ContactInfo contactInfo, DatabaseEventInfo eventInfo)
        {
            ContactInfo = contactInfo;
            EventInfo = eventInfo;
        }

        public ContactInfo ContactInfo { get; }
        public DatabaseEventInfo EventInfo { get; }
    }

    /// <summary>
    /// The profile database: contacts with their settings and the events of each contact.
    /// </summary>
    public class MirandaDatabase
    {
        public const string ME_DB_EVENT_ADDED = "DB/Event/Added";

        internal readonly Dictionary<IntPtr, Dictionary<string, object>> Contacts = new Dictionary<IntPtr, Dictionary<string, object>>();
        internal readonly Dictionary<IntPtr, DatabaseEventInfo> Events = new Dictionary<IntPtr, DatabaseEventInfo>();
        private int lastContact;

        public MirandaDatabase()
        {
            // The NULL contact holds the profile's global settings.
            Contacts[IntPtr.Zero] = new Dictionary<string, object>();
        }
        private int lastEvent = 0x10000;

        /// <summary>
        /// Raised before an event is stored; a handler that returns true keeps it out of the
        /// database.
        /// </summary>
        public event MirandaDatabaseEventHandler BeforeEventAdded;

        public IEnumerable<IntPtr> GetContactHandles()
        {
            return Contacts.Keys.Where(h => h != IntPtr.Zero).ToList();
        }

        /// <summary>
        /// Miranda IM fires its ME_DB_CONTACT_ADDED hook when a contact is added; this stub only
        /// creates an empty settings table under the next handle and fires no hook.
        /// </summary>
        public IntPtr AddContact()
        {
            IntPtr hContact = new IntPtr(++lastContact);
            Contacts[hContact] = new Dictionary<string, object>();
            return hContact;
        }

        /// <summary>
        /// Miranda IM fires ME_DB_CONTACT_DELETED before a contact is removed; this stub fires
        /// nothing and simply drops the contact's events and settings.
        /// </summary>
        public bool DeleteContact(IntPtr hContact)
        {
            foreach (var ev in Events.Where(e => e.Value.Contact == hContact).ToList())
                Events.Remove(ev.Key);
            return Contacts.Remove(hContact);
        }

        public IEnumerable<DatabaseEventInfo> GetEvents(IntPtr hContact)
        {
            return Events.Values.Where(e => e.Contact == hContact).ToList();
        }

        /// <summary>
        /// Stores an event unless a BeforeEventAdded handler filters it out, then fires
        /// ME_DB_EVENT_ADDED with the contact and the new event handle. Returns the event handle,
        /// or IntPtr.Zero when the contact is unknown or the event was filtered.
        /// </summary>
        public IntPtr AddEvent(IntPtr hContact, string module, DatabaseEventType type, DatabaseEventFlags flags, uint timestamp, byte[] blob)
        {
            if (!Contacts.ContainsKey(hContact))
                return IntPtr.Zero;
            Protocol owner;
            if (module == null || !MirandaContext.Current.Protocols.TryGetValue(module, out owner))
                owner = new Protocol(module ?? string.Empty, ProtocolType.Other);
            var info = new DatabaseEventInfo(hContact, owner, type, flags, timestamp, blob);
            var handler = BeforeEventAdded;
            if (handler != null)
            {
                var args = new MirandaDatabaseEventArgs(ContactInfo.FromHandle(hContact), info);
                foreach (MirandaDatabaseEventHandler h in handler.GetInvocationList())
                {
                    if (h(this, args))
                        return IntPtr.Zero;
                }
            }
            IntPtr hEvent = new IntPtr(++lastEvent);
            Events[hEvent] = info;
            EventManager.NotifyEventHooks(ME_DB_EVENT_ADDED, new UIntPtr((ulong)hContact.ToInt64()), hEvent);
            return hEvent;
        }
    }

    public class ContactInfo
    {
        private readonly Dictionary<string, object> settings;

        private ContactInfo(IntPtr hContact, Dictionary<string, object> settings)
        {
            MirandaHandle = hContact;
            this.settings = settings;
        }

        public static ContactInfo FromHandle(IntPtr hContact)
        {
            Dictionary<string, object> settings;
            if (!MirandaContext.Current.MirandaDatabase.Contacts.TryGetValue(hContact, out settings))
                return null;
            return new ContactInfo(hContact, settings);
        }

        public IntPtr MirandaHandle { get; }

        /// <summary>
        /// The unique id of the contact on its protocol (setting "p" of module "Protocol"); this
        /// stand-in knows the Jabber kind, whose unique setting is "jid".
        /// </summary>
        public object UniqueID
        {
            get
            {
                string proto = settings.TryGetValue("Protocol/p", out var p) ? p as string : null;
                if (proto == null)
                    return null;
                return settings.TryGetValue(proto + "/jid", out var uid) ? uid : null;
            }
        }

        public object ReadSetting(string name, ISettingOwner owner, DatabaseSettingType type)
        {
            return settings.TryGetValue(owner.Name + "/" + name, out var value) ? value : null;
        }

        /// <summary>
        /// In Miranda IM, writing a contact setting fires ME_DB_CONTACT_SETTINGCHANGED; this stub
        /// only stores the value under "module/name", so no hook learns of the change.
        /// </summary>
        public void WriteSetting(string name, ISettingOwner owner, object value)
        {
            settings[owner.Name + "/" + name] = value;
        }
    }

    public class DatabaseEventInfo
    {
        internal DatabaseEventInfo(IntPtr hContact, Protocol owner, DatabaseEventType type, DatabaseEventFlags flags, uint timestamp, byte[] blob)
        {
            Contact = hContact;
            OwningModule = owner;
            Type = type;
            Flags = flags;
            Timestamp = timestamp;
            Blob = blob ?? new byte[0];
        }

        public static DatabaseEventInfo FromHandle(IntPtr hDbEvent)
        {
            DatabaseEventInfo info;
            MirandaContext.Current.MirandaDatabase.Events.TryGetValue(hDbEvent, out info);
            return info;
        }

        public IntPtr Contact { get; }
        public Protocol OwningModule { get; }
        public DatabaseEventType Type { get; }
        public DatabaseEventFlags Flags { get; }
        public uint Timestamp { get; }
        public byte[] Blob { get; }

        /// <summary>
        /// The blob as UTF-8 text up to its first zero byte.
        /// </summary>
        public string Data
        {
            get
            {
                int end = Array.IndexOf(Blob, (byte)0);
                return Encoding.UTF8.GetString(Blob, 0, end < 0 ? Blob.Length : end);
            }
        }
    }

    public static class Translate
    {
        public static string ToString(IntPtr pointer, StringEncoding encoding)
        {
            return encoding == StringEncoding.Unicode
                ? System.Runtime.InteropServices.Marshal.PtrToStringUni(pointer)
                : System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pointer);
        }
    }
}
