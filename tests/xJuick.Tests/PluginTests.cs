/*
 * Drives the xJuick plug-in end to end through the example host, which loads the plug-in assembly
 * once per process into a fresh temporary profile holding the bot and one ordinary contact. Each
 * test acts as the user or the network would: it opens and closes chats, receives and sends text,
 * presses toolbar buttons and runs actions. It then checks what the host recorded, such as shown
 * buttons, sent lines, toolbar entries, opened URLs, message windows and contact history. The
 * plug-in's private fields and its forms' controls are reached by reflection. All tests share the
 * one host and the static Settings.Instance, so a test that changes a setting puts it back before
 * it ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using ExampleHost;
using Xunit;
using xJuick.Core;
using xJuick.Sites;

namespace xJuick.Tests
{
    /// <summary>
    /// The host is one per process, like Miranda IM: every test runs against the plug-in that the
    /// example host started once.
    /// </summary>
    [Collection("host")]
    public class PluginTests
    {
        /// <summary>
        /// The bot's JID; the default site names it as its main contact (CommandFilterAndSiteLookup
        /// checks this), so its chat is the one that gets the plug-in's buttons and command
        /// handling.
        /// </summary>
        const string Bot = "juick@juick.com";
        /// <summary>
        /// The static initializer runs once, on first use of the class, so every test sees the same
        /// loaded plug-in and the same contacts.
        /// </summary>
        static readonly Host host = StartHost();

        static Host StartHost()
        {
            // Log is set to discard the host's output during tests.
            var h = new Host { Log = _ => { } };
            // A new directory named with a GUID gives each run an empty profile, so settings saved
            // by an earlier run are never read back.
            string profile = Path.Combine(Path.GetTempPath(), "xjuick-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(profile);
            // Passes the path of the assembly that defines Settings, which is the plug-in itself,
            // followed by the profile and two contacts: the bot, and a plain contact used for the
            // cases that must do nothing.
            h.Start(typeof(Settings).Assembly.Location, profile, Bot, "friend@jabber.example");
            return h;
        }

        /// <summary>
        /// Looked up on every use rather than cached, so it always gives whatever handle the host
        /// holds for the bot.
        /// </summary>
        static IntPtr Main => host.Find(Bot);

        /// <summary>
        /// Reads a private field of the plug-in object the host created; this is how the tests
        /// reach its contact manager, action processor and options.
        /// </summary>
        static T Field<T>(string name)
        {
            return Private<T>(host.Plugin, name);
        }

        /// <summary>
        /// Calls a protected On... method of the control by reflection, which raises the event as
        /// real mouse or key input would, without needing a visible window with focus.
        /// </summary>
        static void Raise(Control control, string method, EventArgs e)
        {
            typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { e });
        }

        /// <summary>
        /// GetType().GetField with NonPublic finds only fields declared on the object's runtime
        /// type, not private fields of its base classes; a name it cannot find gives null, and the
        /// GetValue call then throws NullReferenceException.
        /// </summary>
        static T Private<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        [Fact]
        public void LoadRegistersProtocolToolbarAndOptionsPage()
        {
            // Loading has registered a protocol named "xJuick.NET" with the host as a Filter
            // module.
            Assert.Equal(Virtuoso.Miranda.Plugins.ProtocolType.Filter, Virtuoso.Miranda.Plugins.Infrastructure.MirandaContext.Current.Protocols["xJuick.NET"].Type);
            Assert.Equal("Last messages", host.Toolbar[1]);
            // Nine toolbar buttons in all; ToolbarPressSendsCommandOnlyInBotChat checks that the
            // count comes back after an icon change.
            Assert.Equal(9, host.Toolbar.Count);
            host.OpenOptions();
            Assert.Contains("xJuick", host.OptionPages);
        }

        [Fact]
        public void ChatWindowShowsButtonsOnlyForBotAndHidesOnClose()
        {
            host.OpenChat(Main);
            Assert.Contains(Bot + "#1", host.ShownButtons);
            // While a chat is open, the contact manager holds a processor for it; closing the chat
            // removes both the buttons and the processor, and reopening brings both back.
            Assert.NotNull(Field<Fork.ContactManager>("cm").GetProcessor(Main));
            host.CloseChat(Main);
            Assert.DoesNotContain(Bot + "#1", host.ShownButtons);
            Assert.Null(Field<Fork.ContactManager>("cm").GetProcessor(Main));
            host.OpenChat(Main);
            Assert.Contains(Bot + "#1", host.ShownButtons);
            host.CloseChat(Main);

            // A contact that belongs to no site gets no buttons when its chat opens.
            host.OpenChat(host.Find("friend@jabber.example"));
            Assert.DoesNotContain("friend@jabber.example#1", host.ShownButtons);
        }

        [Fact]
        public void ThreadMessageIsForkedOnlyWithAutoForkAndNumber()
        {
            // With AutoFork off, even a message that starts with a thread number stays with the
            // bot, and no "bot/number" contact appears.
            Settings.Instance.AutoFork = false;
            host.Receive(Main, "#700001 not forked");
            Assert.Equal(IntPtr.Zero, host.Find(Bot + "/700001"));

            Settings.Instance.AutoFork = true;
            host.Receive(Main, "#700002 hello @ugnich:");
            host.Receive(Main, "no thread number");
            IntPtr fork = host.Find(Bot + "/700002");
            Assert.NotEqual(IntPtr.Zero, fork);
            Assert.Contains(host.List(), l => l == "  < #700002 hello @ugnich:");
            Assert.Equal("no thread number", Virtuoso.Miranda.Plugins.Infrastructure.MirandaContext.Current.MirandaDatabase.GetEvents(Main).Last().Data);
            // Restores the default that the other tests expect.
            Settings.Instance.AutoFork = false;
        }

        [Fact]
        public void SendRewritesCommandsAndChainsForkCommandsToBot()
        {
            host.Sent.Clear();
            // "№123" goes out to the bot rewritten as "#123".
            host.Send(Main, "№123");
            Assert.Equal(new[] { Bot + ": #123" }, host.Sent);

            // Creates a fork contact directly, without going through a received message.
            IntPtr fork = Field<Fork.ContactManager>("cm").Fork(Main, "#700003").MirandaHandle;
            host.Sent.Clear();
            // A command typed in a fork goes to the fork contact first and is then passed on to
            // the bot, so the bot receives the real command.
            host.Send(fork, "#700003 reply");
            Assert.Equal(new[] { Bot + "/700003: #700003 reply", Bot + ": #700003 reply" }, host.Sent);

            host.Sent.Clear();
            // Text that is not a command stays in the fork and is not passed on.
            host.Send(fork, "just words");
            Assert.Equal(new[] { Bot + "/700003: just words" }, host.Sent);
        }

        [Fact]
        public void ToolbarPressSendsCommandOnlyInBotChat()
        {
            host.Sent.Clear();
            // Three presses but only one line sent: button 1 in the bot's chat sends "#+", the
            // same button in the ordinary contact's chat sends nothing, and the unknown id 99
            // sends nothing.
            host.PressButton(Main, 1);
            host.PressButton(host.Find("friend@jabber.example"), 1);
            host.PressButton(Main, 99);
            Assert.Equal(new[] { Bot + ": #+" }, host.Sent);
            // The sent command is also added to the bot's history as an outgoing line.
            Assert.Contains(host.List(), l => l == "  > #+");

            // After the host's toolbar is emptied, firing "Skin2/IconsChanged" makes the plug-in's
            // hook add all nine buttons again.
            host.Toolbar.Clear();
            Virtuoso.Miranda.Plugins.Infrastructure.EventManager.NotifyEventHooks("Skin2/IconsChanged", UIntPtr.Zero, IntPtr.Zero);
            Assert.Equal(9, host.Toolbar.Count);

            // The host keeps the icon handles it is given, so they must outlive a collection.
            IntPtr icon = Utils.IconTable.GetDefaultIcon(Settings.ModuleName + "_GetTop");
            // A full collection followed by waiting for finalizers would run the finalizer of any
            // managed icon that owned this handle; ToBitmap returning a nonzero width shows that
            // the handle still works.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.True(Icon.FromHandle(icon).ToBitmap().Width > 0);
        }

        /// <summary>
        /// A fake processor that only counts calls; it is put into an open chat in place of the
        /// real one, so the test can see which notifications reach the chat. JuickClicked is never
        /// raised.
        /// </summary>
        class RecordingProcessor : IMessageProcessor
        {
            public int Updates, Changes, AvatarSwitches;
            public event EventHandler<ActionClickEvent> JuickClicked;
            public void Update() => Updates++;
            public void SettingsChanged() => Changes++;
            public void ShowThreads() { }
            public void Avatars() => AvatarSwitches++;
        }

        [Fact]
        public void ReceivedMessagesSettingsAndAvatarSwitchReachOpenChat()
        {
            // The chat has to be open first, because the contact manager's "chats" dictionary,
            // keyed by contact handle, holds an entry only while the chat is open.
            host.OpenChat(Main);
            var cm = Field<Fork.ContactManager>("cm");
            var chats = Private<System.Collections.IDictionary>(cm, "chats");
            var log = new RecordingProcessor();
            chats[Main].GetType().GetField("processor", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(chats[Main], log);

            // Across a received plain message and a sent command, the recorder sees exactly one
            // Update.
            host.Receive(Main, "hi");
            host.Send(Main, "#1");
            Assert.Equal(1, log.Updates);

            bool avatars = Settings.Instance.ShowAvatars;
            // The Avatars action flips ShowAvatars and tells the open chat once.
            Field<ActionProcessor>("ap").Process(Main, "xJuick://Avatars", false);
            Assert.NotEqual(avatars, Settings.Instance.ShowAvatars);
            Assert.Equal(1, log.AvatarSwitches);

            // A different Jabber protocol name, followed by the options' private settings-changed
            // notification, reaches the chat's SettingsChanged and makes the bot no longer count
            // as a main contact.
            Settings.Instance.JabberProtocolName = "JABBER2";
            var opts = Field<Opt.Options>("opts");
            opts.GetType().GetMethod("InvokeOnSettingsChanged", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(opts, null);
            Assert.Equal(1, log.Changes);
            Assert.False(cm.IsMainContact(Main));
            // Puts the defaults back and tells the contact manager, so the bot counts as the main
            // contact again for the tests that follow.
            Settings.ResetToDefault();
            cm.SettingsChanged();
            host.CloseChat(Main);
        }

        [Fact]
        public void ActionsOpenUrlInsertTextForkAndToggle()
        {
            var ap = Field<ActionProcessor>("ap");
            host.Sent.Clear();
            // An empty action sends nothing.
            ap.Process(Main, "", true);
            Assert.Empty(host.Sent);

            ap.Process(Main, "http://juick.com/123", false);
            Assert.Equal("http://juick.com/123", host.OpenedUrls.Last());

            // Plain text as an action opens a message window to the bot with that text filled in;
            // MessageWindows entries read "JID: text".
            ap.Process(Main, "#123 ", false);
            Assert.Equal(Bot + ": #123 ", host.MessageWindows.Last());

            ap.Process(Main, "xJuick://Fork/#700004", false);
            Assert.Equal(Bot + "/700004: ", host.MessageWindows.Last());

            bool autoFork = Settings.Instance.AutoFork;
            ap.Process(Main, "xJuick://AutoFork", false);
            Assert.NotEqual(autoFork, Settings.Instance.AutoFork);
            // The toggled AutoFork value survives a reload, so the action also saves the settings;
            // it is then set back to false.
            Settings.Reload();
            Assert.NotEqual(autoFork, Settings.Instance.AutoFork);
            Settings.Instance.AutoFork = false;

            // ForkDel run from the bot's chat removes the fork made above, while the bot contact
            // itself stays.
            ap.Process(Main, "xJuick://ForkDel", false);
            Assert.Equal(IntPtr.Zero, host.Find(Bot + "/700004"));
            Assert.NotEqual(IntPtr.Zero, Main);
        }

        [Fact]
        public void SettingsSaveReloadAndReset()
        {
            Settings.Instance.JabberProtocolName = "JABBER2";
            Settings.Instance.Sites[0].AvatarUrl = "http://127.0.0.1/{0}";
            // Saved values come back after a reset followed by a reload; the final reset and save
            // leave defaults in the profile for the later tests.
            Settings.Save();
            Settings.ResetToDefault();
            Assert.Equal("JABBER", Settings.Instance.JabberProtocolName);
            Settings.Reload();
            Assert.Equal("JABBER2", Settings.Instance.JabberProtocolName);
            Assert.Equal("http://127.0.0.1/{0}", Settings.Instance.Sites[0].AvatarUrl);
            Settings.ResetToDefault();
            Settings.Save();
        }

        [Fact]
        public void CommandFilterAndSiteLookup()
        {
            // Looks up a site by contact handle; a contact that belongs to no site gives null.
            ISite site = SitesManager.GetContactSite(Main);
            Assert.Equal(Bot, site.MainContact);
            Assert.Null(SitesManager.GetContactSite(host.Find("friend@jabber.example")));

            string msg = "plain text №";
            // A "№" that is not at the start of the text makes ReplaceCommand return false, and
            // with no site it returns false even for "№5 ok".
            Assert.False(CommandFilter.ReplaceCommand(site, ref msg));
            msg = "№5 ok";
            Assert.False(CommandFilter.ReplaceCommand(null, ref msg));
            // "#5+" counts as a command to the bot, "hello" does not.
            Assert.True(CommandFilter.IsJuickCommand(site, "#5+"));
            Assert.False(CommandFilter.IsJuickCommand(site, "hello"));
        }

        [Fact]
        public void LogEngineFollowsHostSettings()
        {
            // With no host log settings written, the view mode is ImitatedHPP.
            Assert.Equal(LogHandler.ImitatedHPP, LogWindow.GetViewMode());
            var contact = Virtuoso.Miranda.Plugins.Infrastructure.ContactInfo.FromHandle(Main);
            // SettingOwner names the module, so the value is written under "Tab_SRMsg/hpplog" for
            // the bot: byte 1 forces the HPP log for that contact, and 0 gives Default.
            var tab = new Fork.ContactManager.SettingOwner("Tab_SRMsg");
            contact.WriteSetting("hpplog", tab, (byte)1);
            Assert.Equal(LogHandler.ForcedHPP, LogWindow.GetForcedContactLogSettings(Main));
            contact.WriteSetting("hpplog", tab, (byte)0);
            Assert.Equal(LogHandler.Default, LogWindow.GetForcedContactLogSettings(Main));
        }

        [Fact]
        public void AvatarIsFetchedFromSiteAddress()
        {
            var png = new MemoryStream();
            // A 4×4 PNG is the body that the local server returns.
            new Bitmap(4, 4).Save(png, ImageFormat.Png);
            using (var server = Serve(png.ToArray(), out string root))
            {
                var site = SitesManager.CreateDefaultSiteInstance();
                // {0} is filled with the nick, so "ugnich" is fetched from root + "ugnich.png".
                site.AvatarUrl = root + "{0}.png";
                var avatars = new AvatarProcessor(site);
                string path = null;
                // The first request returns null because no avatar is stored yet; the callback
                // records where the file is saved once it arrives. Process returns a thread, and
                // Join waits for it for up to 10 seconds.
                Assert.Null(avatars.GetUserAvatar("ugnich", (name, p) => path = p));
                avatars.Process().Join(10000);
                Assert.Equal(png.ToArray(), File.ReadAllBytes(path));

                // The avatar shown beside a nick lets go of its image when disposed.
                var shown = new RichEdit.AvatarObject(avatars, "ugnich", Color.White);
                var image = Private<Image>(shown, "image");
                // The avatar shown beside a nick holds the 4-pixel image; once it is disposed,
                // reading Width throws ArgumentException, as GDI+ does for any disposed Image.
                Assert.Equal(4, image.Width);
                shown.Dispose();
                Assert.Throws<ArgumentException>(() => image.Width);
            }
        }

        [Fact]
        public void PreviewShowsImageThroughChosenEngine()
        {
            var png = new MemoryStream();
            new Bitmap(4, 4).Save(png, ImageFormat.Png);
            string asked = null;
            using (var server = Serve(png.ToArray(), out string root, r => asked = r.QueryString["u"]))
            {
                // The extension test ignores case, but a query string after the extension makes
                // the URL count as not an image.
                Assert.True(ImagePreview.IsImage("http://i.example/a.PNG"));
                Assert.False(ImagePreview.IsImage("http://i.example/a.png?s=1"));
                // A single engine pointed at the local server; {0} takes the image URL, which the
                // server reads back as query parameter "u".
                Settings.Instance.PreviewEngines = new[] { new PreviewEngine("Local", root + "img?u={0}", true) };
                ImagePreview.Show(10, 20, "http://i.example/a.png");
                var form = (UI.PreviewForm)typeof(ImagePreview).GetField("pForm", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                // Polls up to 500 times at 20 ms each, about 10 seconds, and pumps window messages
                // with DoEvents so that the form's image can load; Image stays null until it does.
                for (int i = 0; i < 500 && form.Picture.Image?.Width != 4; i++)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(20);
                }
                Assert.Equal(4, form.Picture.Image.Width);
                // The engine was asked for the original image URL, decoded back from the query
                // string.
                Assert.Equal("http://i.example/a.png", asked);
                ImagePreview.Hide();
                Assert.False(form.Visible);
            }
            // Puts the default preview engines back.
            Settings.ResetToDefault();
        }

        [Fact]
        public void SiteEditorAndHelpOpenAndEditsReachSettings()
        {
            using (var help = new UI.OptionsHelp())
            {
                help.Show();
                // The help text lists the "%NUMBER%" placeholder.
                Assert.Contains("%NUMBER%", Private<TextBox>(help, "tbInfo").Text);
            }
            using (var editor = new UI.ActiveContacts(Settings.Instance.Sites))
            {
                editor.Show();
                var list = Private<ListView>(editor, "listContacts");
                // Escape, and the focus moving on, leave the main contact as it was.
                var box = Private<TextBox>(editor, "editBox");
                // A left press 2 pixels inside row 0, followed by a double click, opens the inline
                // edit box on the bot's row.
                Raise(list, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, list.Items[0].Bounds.Y + 2, 0));
                Raise(list, "OnDoubleClick", EventArgs.Empty);
                box.Text = "typed@x";
                // Character 27 is Escape.
                Raise(box, "OnKeyPress", new KeyPressEventArgs((char)27));
                list.Focus();
                Assert.False(box.Visible);
                Assert.Equal(Bot, editor.Sites[0].MainContact);

                // Text typed while row 0 is selected is saved when the row is deselected; "a@x", "
                // b@y " and a blank line become {"a@x", "b@y"}, with spaces trimmed and blank
                // lines dropped.
                list.Items[0].Selected = true;
                Private<TextBox>(editor, "tbContacts").Text = "a@x" + Environment.NewLine + "  b@y " + Environment.NewLine + Environment.NewLine;
                list.Items[0].Selected = false;
                // Add appends a second site, making two.
                Private<Button>(editor, "btnAdd").PerformClick();
                Assert.Equal(2, editor.Sites.Length);
                Assert.Equal(new[] { "a@x", "b@y" }, editor.Sites[0].AdditionalContacts);
                // Stores the edited sites in the settings, so the later Save writes them.
                Settings.Instance.Sites = editor.Sites;

                // APPLY keeps what was typed for the row still selected.
                list.Items[1].Selected = true;
                Private<TextBox>(editor, "tbContacts").Text = "c@z";
                Private<Button>(editor, "btnOK").PerformClick();
                Assert.Equal(new[] { "c@z" }, editor.Sites[1].AdditionalContacts);
            }
            // Site 0's contacts survive a save and reload; the defaults are then saved again for
            // the tests that follow.
            Settings.Save();
            Settings.Reload();
            Assert.Equal(new[] { "a@x", "b@y" }, Settings.Instance.Sites[0].AdditionalContacts);
            Settings.ResetToDefault();
            Settings.Save();
        }

        /// <summary>Answers one request on a local port with the body; root is the server's address.</summary>
        static HttpListener Serve(byte[] body, out string root, Action<HttpListenerRequest> seen = null)
        {
            // Next's upper bound is exclusive, so the port is between 20000 and 39999;
            // HttpListener requires the prefix to end with "/".
            root = "http://127.0.0.1:" + new Random().Next(20000, 40000) + "/";
            var server = new HttpListener();
            server.Prefixes.Add(root);
            server.Start();
            // Only one BeginGetContext is issued, so only the first request is answered; the seen
            // callback runs before the body is written.
            server.BeginGetContext(r =>
            {
                var ctx = server.EndGetContext(r);
                seen?.Invoke(ctx.Request);
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                // Closing the response sends it to the client.
                ctx.Response.Close();
            }, null);
            // The caller disposes the listener with using, which stops it.
            return server;
        }
    }
}
