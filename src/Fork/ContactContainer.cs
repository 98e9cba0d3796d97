/*
 * Holds the message processor for one contact's window. It picks the handler type from the active
 * log engine and forwards the processor's JuickClicked events to the parent ContactManager.
 */
using Virtuoso.Miranda.Plugins.Infrastructure;
using xJuick.Core;
using xJuick.HPP;
using xJuick.Interop;
using xJuick.RichEdit;
using xJuick.Sites;
using System.Windows.Forms;
using System;

namespace xJuick.Fork
{
    class ContactContainer : IDisposable
    {
        private ContactManager parent;
        private ContactInfo contact;
        private IMessageProcessor processor;
        public ContactContainer(ContactManager parent, ContactInfo contact) {
            this.parent = parent;
            this.contact = contact;
            this.processor = null;
        }
        public ContactInfo Contact {
            get {
                return this.contact;
            }
        }
        internal IMessageProcessor Processor {
            get {
                return this.processor;
            }
        }
        /// <summary>
        /// Asks an existing processor to refresh; does nothing if none was created.
        /// </summary>
        public void UpdateProcessor() {
            if (this.processor != null) {
                this.processor.Update();
            }
        }
        /// <summary>
        /// Creates the processor only once, on the first call. Later calls keep the existing
        /// processor.
        /// </summary>
        public void InitMessageProcessor(ISite site, IntPtr hContact, IntPtr hWnd) {
            if (this.processor == null) {
                LogHandler log = Settings.CurrentLog;
                // FindRealLogWindow may replace log with the engine it actually found, and the
                // switch below uses that value. ImitatedHPP skips the search and starts from
                // IntPtr.Zero.
                IntPtr wHandle = (log != LogHandler.ImitatedHPP) ? LogWindow.FindRealLogWindow(hWnd, log, hContact, out log) : IntPtr.Zero;
                if (wHandle == IntPtr.Zero && log != LogHandler.ImitatedHPP) {
                    MessageBox.Show(String.Concat("Cant find LOG window of '", LogWindow.CurrentLogEngine,
                        "'.", Environment.NewLine, "Links highlighting will be disabled"),
                            "[xJuick] InitMessageProcessor() error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                else {
                    switch (log) {
                        case LogHandler.Default:
                            this.processor = new RichEditHandler(site, wHandle);
                            break;
                        case LogHandler.IEView:
                            this.processor = new IEHandler(site, wHandle);
                            break;
                        case LogHandler.HistoryPP:
                            this.processor = new HistoryppHandler(site, wHandle, false);
                            break;
                        case LogHandler.ImitatedHPP:
                            // ImitatedHPP passes the message window itself with lazy init, so
                            // HistoryppHandler finds the real log window when the first item
                            // arrives.
                            this.processor = new HistoryppHandler(site, hWnd, true);
                            break;
                    }
                    this.processor.JuickClicked += processor_JuickClicked;
                }
            }
        }
        private void processor_JuickClicked(object sender, ActionClickEvent e) {
            this.parent.OnJuickClicked(this, e);
        }
        /// <summary>
        /// Unsubscribes from the processor and releases this container's reference to it, without
        /// disposing the processor.
        /// </summary>
        public void Close() {
            if (this.processor != null) {
                this.processor.JuickClicked -= processor_JuickClicked;
                this.processor = null;
            }
        }
        public void Dispose() {
            this.Close();
        }
    }
}
