/*
 * Copies a native database event record into a managed object once, in the constructor, and then
 * exposes its values through read-only properties. The module name pointer is matched against the
 * host's protocol table. The blob is decoded as UTF-8 text through Util.GetNormalRussian. The raw
 * timestamp becomes local time through Util.GetDateTime.
 */
using System;
using Virtuoso.Miranda.Plugins;
using Virtuoso.Miranda.Plugins.Infrastructure;
using xJuick.Utils;
using Virtuoso.Miranda.Plugins.Native;

namespace xJuick.Core
{
    class DatabaseEventInfoEx
    {
        private string data;
        private DatabaseEventType eventType;
        private DatabaseEventProperties flags;
        private DateTime timeStamp;
        private Protocol ownerModule;

        public DatabaseEventInfoEx(DBEVENTINFO unmanagedDBEvent)
        {
            ownerModule = Protocol.UnknownProtocol;
            if (unmanagedDBEvent.Module != IntPtr.Zero && 
              !MirandaContext.Current.Protocols.TryGetValue(Translate.ToString(unmanagedDBEvent.Module, Virtuoso.Miranda.Plugins.Native.StringEncoding.Ansi), out ownerModule))
            {
                // TryGetValue leaves the out value at its default when the name is not found, so
                // the fallback has to be assigned again here.
                ownerModule = Protocol.UnknownProtocol;
            }

            flags = (DatabaseEventProperties)unmanagedDBEvent.Flags;
            eventType = (DatabaseEventType)unmanagedDBEvent.EventType;
            data = Util.GetNormalRussian(unmanagedDBEvent.BlobPtr, unmanagedDBEvent.BlobSize);
            timeStamp = Util.GetDateTime(unmanagedDBEvent.Timestamp);
        }

        public string Data
        {
            get { return data; }
        }

        public DatabaseEventType EventType
        {
            get { return eventType; }
        }

        public DatabaseEventProperties Flags
        {
            get { return flags; }
        }

        public DateTime TimeStamp
        {
            get { return timeStamp; }
        }

        public Protocol OwnerModule
        {
            get { return ownerModule; }
        }
    }
}
