/*
 * Adds database events through the host's DB/Event/Add service.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Virtuoso.Miranda.Plugins.Infrastructure;
using Virtuoso.Miranda.Plugins.Native;
using xJuick.Structs;

namespace xJuick.Core
{
    static class MirandaDB
    {
        /// <summary>
        /// Stores the text as a UTF-8, zero-terminated blob; returns the host's event handle.
        /// </summary>
        public static IntPtr AddEvent(IntPtr hContact, string data, ISettingOwner owner, DatabaseEventType type, DatabaseEventFlags flags, uint timestamp)
        {
            // Appending "\0" before encoding puts the terminator inside the blob, and BlobSize
            // counts it. For example, "hi" gives 3 bytes.
            byte[] blob = Encoding.UTF8.GetBytes(data + "\0");
            var dbei = new DBEVENTINFO
            {
                Size = Marshal.SizeOf(typeof(DBEVENTINFO)),
                Module = Marshal.StringToHGlobalAnsi(owner.Name),
                Timestamp = timestamp,
                Flags = (uint)flags,
                EventType = (ushort)type,
                BlobSize = (uint)blob.Length,
                BlobPtr = Marshal.AllocHGlobal(blob.Length)
            };
            Marshal.Copy(blob, 0, dbei.BlobPtr, blob.Length);
            // The host receives a pointer to an unmanaged copy of the structure, held by this
            // handle.
            var handle = new UnmanagedStructHandle<DBEVENTINFO>(ref dbei);
            try
            {
                // The service's integer result is returned as the new event's handle.
                return new IntPtr(MirandaContext.Current.CallService(API.MS_DB_EVENT_ADD, hContact, handle.IntPtr));
            }
            finally
            {
                // The finally block frees the structure copy, the module name and the blob even if
                // the service call throws.
                handle.Free();
                Marshal.FreeHGlobal(dbei.Module);
                Marshal.FreeHGlobal(dbei.BlobPtr);
            }
        }
    }
}
