using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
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
        const string Bot = "juick@juick.com";
        static readonly Host host = StartHost();

        static Host StartHost()
        {
            var h = new Host { Log = _ => { } };
            string profile = Path.Combine(Path.GetTempPath(), "xjuick-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(profile);
            h.Start(typeof(Settings).Assembly.Location, profile, Bot, "friend@jabber.example");
            return h;
        }

        static IntPtr Main => host.Find(Bot);

        static T Field<T>(string name)
        {
            return (T)host.Plugin.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(host.Plugin);
        }

        [Fact]
        public void LoadRegistersProtocolToolbarAndOptionsPage()
        {
            Assert.Equal(Virtuoso.Miranda.Plugins.ProtocolType.Filter, Virtuoso.Miranda.Plugins.Infrastructure.MirandaContext.Current.Protocols["xJuick.NET"].Type);
            Assert.Equal("Last messages", host.Toolbar[1]);
            Assert.Equal(9, host.Toolbar.Count);
            host.OpenOptions();
            Assert.Contains("xJuick", host.OptionPages);
        }

        [Fact]
        public void ChatWindowShowsButtonsOnlyForBotAndHidesOnClose()
        {
            host.OpenChat(Main);
            Assert.Contains(Bot + "#1", host.ShownButtons);
            Assert.NotNull(Field<Fork.ContactManager>("cm").GetProcessor(Main));
            host.CloseChat(Main);
            Assert.DoesNotContain(Bot + "#1", host.ShownButtons);
            Assert.Null(Field<Fork.ContactManager>("cm").GetProcessor(Main));
            host.OpenChat(Main);
            Assert.Contains(Bot + "#1", host.ShownButtons);
            host.CloseChat(Main);

            host.OpenChat(host.Find("friend@jabber.example"));
            Assert.DoesNotContain("friend@jabber.example#1", host.ShownButtons);
        }

        [Fact]
        public void ThreadMessageIsForkedOnlyWithAutoForkAndNumber()
        {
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
            Settings.Instance.AutoFork = false;
        }

        [Fact]
        public void SendRewritesCommandsAndChainsForkCommandsToBot()
        {
            host.Sent.Clear();
            host.Send(Main, "№123");
            Assert.Equal(new[] { Bot + ": #123" }, host.Sent);

            IntPtr fork = Field<Fork.ContactManager>("cm").Fork(Main, "#700003").MirandaHandle;
            host.Sent.Clear();
            host.Send(fork, "#700003 reply");
            Assert.Equal(new[] { Bot + "/700003: #700003 reply", Bot + ": #700003 reply" }, host.Sent);

            host.Sent.Clear();
            host.Send(fork, "just words");
            Assert.Equal(new[] { Bot + "/700003: just words" }, host.Sent);
        }

        [Fact]
        public void ToolbarPressSendsCommandOnlyInBotChat()
        {
            host.Sent.Clear();
            host.PressButton(Main, 1);
            host.PressButton(host.Find("friend@jabber.example"), 1);
            host.PressButton(Main, 99);
            Assert.Equal(new[] { Bot + ": #+" }, host.Sent);
            Assert.Contains(host.List(), l => l == "  > #+");
        }

        [Fact]
        public void ActionsOpenUrlInsertTextForkAndToggle()
        {
            var ap = Field<ActionProcessor>("ap");
            host.Sent.Clear();
            ap.Process(Main, "", true);
            Assert.Empty(host.Sent);

            ap.Process(Main, "http://juick.com/123", false);
            Assert.Equal("http://juick.com/123", host.OpenedUrls.Last());

            ap.Process(Main, "#123 ", false);
            Assert.Equal(Bot + ": #123 ", host.MessageWindows.Last());

            ap.Process(Main, "xJuick://Fork/#700004", false);
            Assert.Equal(Bot + "/700004: ", host.MessageWindows.Last());

            bool autoFork = Settings.Instance.AutoFork;
            ap.Process(Main, "xJuick://AutoFork", false);
            Assert.NotEqual(autoFork, Settings.Instance.AutoFork);
            Settings.Reload();
            Assert.NotEqual(autoFork, Settings.Instance.AutoFork);
            Settings.Instance.AutoFork = false;

            ap.Process(Main, "xJuick://ForkDel", false);
            Assert.Equal(IntPtr.Zero, host.Find(Bot + "/700004"));
            Assert.NotEqual(IntPtr.Zero, Main);
        }

        [Fact]
        public void SettingsSaveReloadAndReset()
        {
            Settings.Instance.JabberProtocolName = "JABBER2";
            Settings.Instance.Sites[0].AvatarUrl = "http://127.0.0.1/{0}";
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
            ISite site = SitesManager.GetContactSite(Main);
            Assert.Equal(Bot, site.MainContact);
            Assert.Null(SitesManager.GetContactSite(host.Find("friend@jabber.example")));

            string msg = "plain text №";
            Assert.False(CommandFilter.ReplaceCommand(site, ref msg));
            msg = "№5 ok";
            Assert.False(CommandFilter.ReplaceCommand(null, ref msg));
            Assert.True(CommandFilter.IsJuickCommand(site, "#5+"));
            Assert.False(CommandFilter.IsJuickCommand(site, "hello"));
        }

        [Fact]
        public void LogEngineFollowsHostSettings()
        {
            Assert.Equal(LogHandler.ImitatedHPP, LogWindow.GetViewMode());
            var contact = Virtuoso.Miranda.Plugins.Infrastructure.ContactInfo.FromHandle(Main);
            var tab = new Fork.ContactManager.SettingOwner("Tab_SRMsg");
            contact.WriteSetting("hpplog", tab, (byte)1);
            Assert.Equal(LogHandler.ForcedHPP, LogWindow.GetForcedContactLogSettings(Main));
            contact.WriteSetting("hpplog", tab, (byte)0);
            Assert.Equal(LogHandler.Default, LogWindow.GetForcedContactLogSettings(Main));
        }

        [Fact]
        public void AvatarIsFetchedFromSiteAddress()
        {
            int port = new Random().Next(20000, 40000);
            using (var server = new HttpListener())
            {
                server.Prefixes.Add("http://127.0.0.1:" + port + "/");
                server.Start();
                server.BeginGetContext(r =>
                {
                    var ctx = server.EndGetContext(r);
                    byte[] body = { 1, 2, 3 };
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }, null);
                var site = SitesManager.CreateDefaultSiteInstance();
                site.AvatarUrl = "http://127.0.0.1:" + port + "/{0}.png";
                var avatars = new AvatarProcessor(site);
                string path = null;
                Assert.Null(avatars.GetUserAvatar("ugnich", (name, p) => path = p));
                avatars.Process().Join(10000);
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(path));
            }
        }
    }
}
