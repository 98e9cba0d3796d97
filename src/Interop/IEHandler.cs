/*
 * Attaches to the HTML chat view behind a window handle, sinks its document events, and drives the
 * page's JavaScript hooks jInit and jInsertAvatar through eval. The constructor fetches the
 * document with a window message, registers a Handler, runs jInit once and, when avatars are
 * enabled, inserts the avatars for the users it reports. Update waits in the background for up to
 * 1.5 seconds and then reruns jInit; avatars fetched later arrive through AvatarCallBack. Clicks
 * that Handler catches come back through InvokeJuick and are raised as JuickClicked.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using xJuick.Interfaces;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using xJuick.Core;
using System.Diagnostics;
using xJuick.Utils;
using Virtuoso.Miranda.Plugins.Infrastructure;
using Virtuoso.Miranda.Plugins.Native;
using System.Threading;
using xJuick.Sites;

namespace xJuick.Interop
{
    internal class IEHandler : Invokable, IMessageProcessor, IDisposable
    {
        /// <summary>
        /// Upper bound in milliseconds for InfinityLoop, which sleeps 100 ms per pass, so at most
        /// 15 passes.
        /// </summary>
        const int MAX_UPDATETIME_WAITING = 1500;

        private static Guid IID_IHTMLDocument = new Guid("626FC520-A41E-11CF-A731-00A0C9082637");
        private static Guid IID_HTMLDocumentEvents2 = typeof(HTMLDocumentEvents2).GUID;

        /// <summary>
        /// Connection point cookie; -1 means not registered.
        /// </summary>
        private int cookie = -1;
        private string documentBody;
        private IHTMLDocument2 doc;
        private IntPtr wHandle;

        private System.Runtime.InteropServices.ComTypes.IConnectionPoint connPoint;
        private System.Runtime.InteropServices.ComTypes.IConnectionPointContainer connPointContainer;
        private Handler handler;
        /// <summary>
        /// Flipped by each Update call and starting true, so only the 1st, 3rd, 5th and later odd
        /// calls do any work.
        /// </summary>
        private bool inUpdate;
        private bool jsExists;
        /// <summary>
        /// Set by Dispose; it stops InfinityLoop on its next pass and makes UpdateCallback skip the
        /// rerun.
        /// </summary>
        private bool doBrake;

        private Settings settings;
        private AvatarProcessor ap;

        private ISite site;

        private delegate void UpdatePerformer();
        private delegate void UpdateChecker();
        private delegate void UpdateAvatar(string userName, string avatarPath);

        public IEHandler(ISite site, IntPtr wHandle)
            : base(wHandle)
        {
            jsExists = true;
            inUpdate = true;
            this.site = site;
            settings = Settings.Instance;
            this.wHandle = wHandle;
            documentBody = string.Empty;
            doc = IEDocumentFromHandle(this.wHandle);
            // Without a document there is nothing to attach to; FoundIEView reports false and
            // Update returns at once.
            if (doc == null)
            {
                jsExists = false;
                return;
            }

            handler = new Handler(this);
            connPointContainer = (System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)doc;
            connPointContainer.FindConnectionPoint(ref IID_HTMLDocumentEvents2, out connPoint);
            // The Handler receives the document's events until Dispose passes this cookie to
            // Unadvise.
            connPoint.Advise(handler, out cookie);

            try
            {
                object invRes = doc.Script.GetType().InvokeMember(
                    "eval", BindingFlags.InvokeMethod, null, doc.Script, new object[] { "jInit();" });

                if (Core.Settings.Instance.ShowAvatars && invRes != null)
                    InsertAvatars(invRes.ToString());
            }
            catch (Exception ex)
            {
                // Later Update calls check this flag and return at once, so no background wait is
                // started.
                jsExists = false; 
                MessageBox.Show("Cant find javascript:jInit() function." + Environment.NewLine +
                    "Have you edit IEView template file?" + Environment.NewLine + 
                    Environment.NewLine + ex.Message,
                    "[xJuick] JavaScript init error", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            documentBody = doc.body.innerHTML;
        }

        private static string EscapeScriptString(string value)
        {
            if (value == null)
                return string.Empty;
            // Backslashes are doubled before quotes are escaped; in the other order, the backslash
            // added for a quote would be doubled as well. For example, a'b\c becomes a\'b\\c,
            // which stays a single string inside the single-quoted jInsertAvatar literals.
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        private void InsertAvatars(string unsplittedUsers)
        {
            if (string.IsNullOrEmpty(unsplittedUsers))
                return;
            ap = new AvatarProcessor(site);
            // Each entry keeps its leading character, which is dropped only for the lookup:
            // "@foo#@bar" looks up foo and bar but passes "@foo" and "@bar" to jInsertAvatar.
            string[] users = unsplittedUsers.Split('#');
            List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();
            for (int i = 0, l = users.Length; i < l; i++)
            {
                // Users for which no path comes back are counted as missing by the check after the
                // loops.
                string avatar = ap.GetUserAvatar(users[i].Substring(1), AvatarCallBack);
                if (!string.IsNullOrEmpty(avatar))
                    result.Add(new KeyValuePair<string, string>(users[i], avatar.Replace('\\', '/')));
            }

            for (int i = 0, l = result.Count; i < l; i++)
            {
                // A failing eval for one user is ignored, so the remaining avatars are still
                // inserted.
                try
                {
                    doc.Script.GetType().InvokeMember(
                        "eval", BindingFlags.InvokeMethod, null, doc.Script,
                        new object[] { "jInsertAvatar('" + EscapeScriptString(result[i].Key) + "', '" + EscapeScriptString(result[i].Value) + "');" }
                    );
                }
                catch { }
            }

            if (result.Count != users.Length)
                ap.Process(); //запустить процесс загрузки аватаров
        }

        private void PerformAvatarCallBack(string userName, string avatarPath)
        {
            try
            {
                // The '@' is added back here to match the keys that InsertAvatars passes.
                doc.Script.GetType().InvokeMember(
                    "eval", BindingFlags.InvokeMethod, null, doc.Script,
                    new object[] { "jInsertAvatar('@" + EscapeScriptString(userName) + "', '" + EscapeScriptString(avatarPath) + "');" }
                );
            }
            catch { }
        }

        private void AvatarCallBack(string userName, string avatarPath)
        {
            avatarPath = avatarPath.Replace('\\', '/');
            // The page call is moved through Invoke whenever InvokeRequired reports that this is
            // not the owning thread.
            if (InvokeRequired)
            {
                UpdateAvatar ua = new UpdateAvatar(PerformAvatarCallBack);
                Invoke(ua, userName, avatarPath);
            }
            else
                PerformAvatarCallBack(userName, avatarPath);
        }

        public bool FoundIEView
        {
            get { return doc != null; }
        }

        public void Update()
        {
            // Because inUpdate starts true, calls 1 and 3 continue while calls 2 and 4 return
            // here.
            inUpdate = !inUpdate;
            if (inUpdate)
                return;
            if (!jsExists)
                return;

            documentBody = doc.body.innerHTML;
            // InfinityLoop runs on a thread-pool thread through the delegate's BeginInvoke.
            // UpdateCallback runs when it ends and gets the delegate back through AsyncState for
            // EndInvoke.
            UpdateChecker uc = new UpdateChecker(InfinityLoop);
            uc.BeginInvoke(UpdateCallback, uc);
        }

        public void SettingsChanged()
        {
        }

        public void ShowThreads()
        {
        }

        public void Avatars()
        {
        }

        private void PerformUpdate()
        {
            try
            {
                object invRes = doc.Script.GetType().InvokeMember(
                    "eval", BindingFlags.InvokeMethod, null, doc.Script, new object[] { "jInit();" });

                if (Core.Settings.Instance.ShowAvatars && invRes != null)
                    InsertAvatars(invRes.ToString());
            }
            catch { }
        }

        private void UpdateCallback(IAsyncResult result)
        {
            UpdateChecker uc = (UpdateChecker)result.AsyncState;
            uc.EndInvoke(result);

            if (doBrake)
                return;

            if (InvokeRequired)
            {
                UpdatePerformer up = new UpdatePerformer(PerformUpdate);
                // Off the owning thread, PerformUpdate runs through Invoke and may also insert
                // avatars; on the owning thread, only jInit is evaluated.
                Invoke(up, null);
            }
            else
            {
                try
                {
                    doc.Script.GetType().InvokeMember(
                        "eval", BindingFlags.InvokeMethod, null, doc.Script, new object[] { "jInit();" });
                }
                catch { }
            }
        }

        private void InfinityLoop()
        {
            int timeElapsed = 0;
            do
            {
                if (doBrake)
                    return;
                // With FastIEView on, a body change ends the wait early; otherwise the loop runs
                // the full 1500 ms. The comparison ignores case, so a change only in letter case
                // does not count.
                if (settings.FastIEView && 
                    !documentBody.Equals(doc.body.innerHTML, StringComparison.InvariantCultureIgnoreCase))
                {
                    documentBody = doc.body.innerHTML;
                    return; //не ждать обновления по таймеру
                }
                Thread.Sleep(100);
                timeElapsed += 100;
            } while (timeElapsed < MAX_UPDATETIME_WAITING);
        }

        static IHTMLDocument2 IEDocumentFromHandle(IntPtr hWnd)
        {
            IHTMLDocument2 doc = null;
            // Returns null when WM_HTML_GETOBJECT is zero or the window answers zero, which
            // FoundIEView reports as false.
            if (WinApi.WM_HTML_GETOBJECT != 0)
            {
                int res;
                // SMTO_ABORTIFHUNG with a 1000 ms timeout keeps a hung window from blocking this
                // call for long.
                WinApi.SendMessageTimeout(hWnd,
                    WinApi.WM_HTML_GETOBJECT, 0, 0,
                    WinApi.SMTO_ABORTIFHUNG, 1000, out res);
                if (res != 0)
                {
                    Guid guid = IID_IHTMLDocument;
                    WinApi.ObjectFromLresult(res, ref guid, 0, ref doc);
                }
            }
            return doc;
        }

        private EventHandler<ActionClickEvent> juickClicked;
        public event EventHandler<ActionClickEvent> JuickClicked
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { juickClicked += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { juickClicked -= value; }
        }

        public void InvokeJuick(string action, bool autoSend)
        {
            if (juickClicked == null)
                return;
            juickClicked(this, new ActionClickEvent(action, autoSend));
        }

        ~IEHandler()
        {
        }

        #region IDisposable Members

        public void Dispose()
        {
            doBrake = true;
            // Unadvise runs only while the sink is registered, and the cookie is then reset so
            // that a second Dispose skips it.
            if (cookie != -1) connPoint.Unadvise(cookie);
            cookie = -1;
            handler = null;
        }

        #endregion
    }
}
