/*
 * Carries out the actions chosen in the chats' log windows and on the toolbar: text is sent to
 * the bot (or put in the message input when it isn't sent automatically), http(s) actions open the
 * browser, and the xJuick:// actions fork a thread, toggle auto-forking, delete the forks or
 * toggle avatars.
 */
using System;
using System.Runtime.InteropServices;
using Virtuoso.Miranda.Plugins.Infrastructure;
using xJuick.Fork;
using xJuick.Structs;
using xJuick.Utils;

namespace xJuick.Core
{
    class ActionProcessor
    {
        const string Internal = "xJuick://";
        private readonly ContactManager cm;

        public ActionProcessor(ContactManager cm, Buttons buttons)
        {
            this.cm = cm;
            // Chat actions send their ContactContainer as the sender, so the contact handle is
            // read from it. Toolbar clicks already send the handle itself as the sender.
            cm.JuickClicked += (sender, e) => Process(((ContactContainer)sender).Contact.MirandaHandle, e.Action, e.AutoSend);
            buttons.ButtonClicked += (sender, e) => Process((IntPtr)sender, e.Action, e.AutoSend);
        }

        public void Process(IntPtr hContact, string action, bool autoSend)
        {
            // Null or empty actions do nothing.
            if (string.IsNullOrEmpty(action))
                return;
            if (action.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || action.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                Util.OpenURL(action);
            }
            else if (action.StartsWith(Internal + "Fork/", StringComparison.OrdinalIgnoreCase))
            {
                // A fork chosen inside a sub-contact's chat is made from its main contact, so
                // sub-contacts are only ever created under main contacts.
                IntPtr hMain = cm.IsForked(hContact) ? cm.GetMainContactHandle(hContact) : hContact;
                ContactInfo fork = cm.Fork(hMain, action.Substring((Internal + "Fork/").Length));
                // Opens the sub-contact's message window with no text.
                MirandaContext.Current.CallService(API.MS_MSG_SENDMESSAGE, fork.MirandaHandle, IntPtr.Zero);
            }
            else if (action.Equals(Internal + "AutoFork", StringComparison.OrdinalIgnoreCase))
            {
                Settings.Instance.AutoFork = !Settings.Instance.AutoFork;
                // The toggled flag is written to the settings file at once.
                Settings.Save();
            }
            else if (action.Equals(Internal + "ForkDel", StringComparison.OrdinalIgnoreCase))
            {
                cm.DeleteForks();
            }
            else if (action.Equals(Internal + "Avatars", StringComparison.OrdinalIgnoreCase))
            {
                Settings.Instance.ShowAvatars = !Settings.Instance.ShowAvatars;
                Settings.Save();
                // Applies the new ShowAvatars value to every open chat.
                cm.Avatars();
            }
            else if (autoSend)
            {
                // Auto-sent text skips the message window and goes straight through the protocol
                // chain.
                Send(hContact, action);
            }
            else
            {
                // Other text is marshalled as ANSI and given to the message window service, which
                // puts it in the input. The buffer is freed once the call returns.
                IntPtr text = Marshal.StringToHGlobalAnsi(action);
                MirandaContext.Current.CallService(API.MS_MSG_SENDMESSAGE, hContact, text);
                Marshal.FreeHGlobal(text);
            }
        }

        /// <summary>
        /// Sends the text through the contact's protocol chain and adds it to the history.
        /// </summary>
        static void Send(IntPtr hContact, string text)
        {
            int length;
            // PSS_MESSAGE names the protocol service that the contact's protocol chain runs for
            // this send.
            var ccs = new CSSData
            {
                hContact = hContact,
                szProtoService = Marshal.StringToHGlobalAnsi(API.PSS_MESSAGE),
                lParam = Util.GetStringPtr(text, out length)
            };
            // CallService takes a pointer, so the structure is copied to unmanaged memory first.
            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(ccs));
            Marshal.StructureToPtr(ccs, ptr, false);
            MirandaContext.Current.CallService(API.MS_PROTO_CALLCONTACTSERVICE, IntPtr.Zero, ptr);
            // All three unmanaged blocks are freed only after the synchronous call has returned.
            Marshal.FreeHGlobal(ptr);
            Marshal.FreeHGlobal(ccs.szProtoService);
            Marshal.FreeHGlobal(ccs.lParam);
            // Records the text in history as a sent, already-read message under the Jabber
            // protocol's module. The timestamp is whole UTC seconds since Util.unixEpoc.
            MirandaDB.AddEvent(hContact, text, new ContactManager.SettingOwner(Settings.Instance.JabberProtocolName),
                DatabaseEventType.EVENTTYPE_MESSAGE, DatabaseEventFlags.Sent | DatabaseEventFlags.Read,
                (uint)(DateTime.UtcNow - Util.unixEpoc).TotalSeconds);
        }
    }
}
