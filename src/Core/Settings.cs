/*
 * The plug-in's settings: one shared instance, kept as XML in the profile folder that
 * InitDirectories is given, loaded back on start and on Reload; ResetToDefault restores the
 * defaults below.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using xJuick.Sites;

namespace xJuick.Core
{
    /// <summary>
    /// Stored with XmlSerializer. Public read-write instance properties are saved unless marked
    /// XmlIgnore, and static members never are.
    /// </summary>
    public class Settings
    {
        public const string ModuleName = "xJuick";
        /// <summary>
        /// Null until InitDirectories runs. Until then Save writes nothing and Reload falls back to
        /// the defaults.
        /// </summary>
        static string fileName;

        /// <summary>Where fetched avatars are cached: the profile folder's avatars, else the temp folder's.</summary>
        public static string AvatarsDirectory { get; private set; } = Path.Combine(Path.GetTempPath(), ModuleName + "_avatars");

        /// <summary>
        /// Starts as the defaults, so Instance is usable before any file is loaded.
        /// </summary>
        public static Settings Instance { get; private set; } = CreateDefault();
        /// <summary>
        /// Static, so it is never written to the settings file.
        /// </summary>
        public static LogHandler CurrentLog { get; set; }
        /// <summary>Whether the message window sends its window events twice.</summary>
        public static bool SomeEventsDoubled { get; set; }

        public ButtonInfo[] Buttons { get; set; }
        public LinkButton[] SRMMLinkButtons { get; set; }
        public SimpleWordAction SRMMNickAction { get; set; }
        public SimpleWordAction SRMMNumberAction { get; set; }
        public PreviewEngine[] PreviewEngines { get; set; }
        public string JabberProtocolName { get; set; }
        public bool ShowAvatars { get; set; }
        public bool ShowContextAvatars { get; set; }
        public bool FastIEView { get; set; }
        public bool AutoFork { get; set; }

        /// <summary>
        /// XmlSerializer cannot handle interface-typed members, so sites are persisted through
        /// SavedSites instead.
        /// </summary>
        [XmlIgnore]
        public ISite[] Sites { get; set; }

        /// <summary>The sites as stored: site name, main contact, additional contacts, avatar address.</summary>
        public SiteEntry[] SavedSites
        {
            // Each site keeps only its name, contacts and avatar address in the file.
            get { return Sites.Select(s => new SiteEntry { Name = s.Name, MainContact = s.MainContact, AdditionalContacts = s.AdditionalContacts, AvatarUrl = s.AvatarUrl }).ToArray(); }
            set
            {
                // Entries with no name, or with a name unknown to SitesManager.Sites, are dropped.
                // Each remaining entry starts from its site's default instance and overlays the
                // saved values. A null contact list becomes empty, and a null AvatarUrl keeps the
                // site's default.
                Sites = value.Where(e => e.Name != null && SitesManager.Sites.ContainsKey(e.Name)).Select(e =>
                {
                    ISite site = (ISite)SitesManager.Sites[e.Name].CreateDefaultInstance();
                    site.MainContact = e.MainContact;
                    site.AdditionalContacts = e.AdditionalContacts ?? new string[0];
                    site.AvatarUrl = e.AvatarUrl ?? site.AvatarUrl;
                    return site;
                }).ToArray();
            }
        }

        /// <summary>The enabled preview engine, or null when none is.</summary>
        [XmlIgnore]
        public PreviewEngine PreviewEngine
        {
            // Only the first enabled engine counts when several are enabled.
            get { return PreviewEngines.FirstOrDefault(e => e.Enabled); }
        }

        [XmlIgnore]
        public bool ShowPreview
        {
            // True when at least one preview engine is enabled.
            get { return PreviewEngine != null; }
        }

        public static void InitDirectories(string profileDir)
        {
            // The file and the avatar cache both go in the profile folder, for example
            // <profile>\xJuick.xml and <profile>\avatars.
            fileName = Path.Combine(profileDir, ModuleName + ".xml");
            AvatarsDirectory = Path.Combine(profileDir, "avatars");
            // Loads right away, so Instance reflects the saved file from then on.
            Reload();
        }

        /// <summary>
        /// Loads the saved settings, or the defaults when there is no file or it can't be read.
        /// </summary>
        public static void Reload()
        {
            Settings loaded = null;
            if (fileName != null && File.Exists(fileName))
            {
                try
                {
                    // XmlSerializer reports malformed content as InvalidOperationException.
                    // Catching it leaves loaded null, so defaults are used. Other exceptions, such
                    // as I/O errors, still propagate.
                    using (var stream = File.OpenRead(fileName))
                        loaded = (Settings)new XmlSerializer(typeof(Settings)).Deserialize(stream);
                }
                catch (InvalidOperationException)
                {
                }
            }
            Instance = loaded ?? CreateDefault();
        }

        public static void Save()
        {
            if (fileName == null)
                return;
            // File.Create truncates the file, so each save rewrites the whole file.
            using (var stream = File.Create(fileName))
                new XmlSerializer(typeof(Settings)).Serialize(stream, Instance);
        }

        public static void ResetToDefault()
        {
            // Changes only the in-memory instance; nothing is written until Save runs.
            Instance = CreateDefault();
        }

        static Settings CreateDefault()
        {
            return new Settings
            {
                Buttons = new[]
                {
                    new ButtonInfo("Last messages", "#+", ModuleName + "_GetLast", false, true),
                    new ButtonInfo("Feed", "#", ModuleName + "_GetTop", false, true),
                    new ButtonInfo("Popular tags", "*", ModuleName + "_GetTopTags", false, true),
                    new ButtonInfo("Top users", "@", ModuleName + "_GetTopUsers", false, true),
                    new ButtonInfo("Subscriptions", "S", ModuleName + "_GetSubscriptions", false, true),
                    new ButtonInfo("Login", "LOGIN", ModuleName + "_GetLogin", false, true),
                    new ButtonInfo("Auto fork", "xJuick://AutoFork", ModuleName + "_Fork", true, true),
                    new ButtonInfo("Delete forks", "xJuick://ForkDel", ModuleName + "_ForkDel", true, true),
                    new ButtonInfo("Avatars", "xJuick://Avatars", ModuleName + "_Avatars", true, true)
                },
                SRMMLinkButtons = new[]
                {
                    new LinkButton("Reply to %NUMBER%", "%NUMBER% ", false, LinkDisplayType.Posts) { IconName = ModuleName + "_Ballon" },
                    new LinkButton("Show %NUMBER% with replies", "%NUMBER%+", true, LinkDisplayType.Posts) { IconName = ModuleName + "_Plus" },
                    new LinkButton("Recommend %NUMBER%", "! %NUMBER%", true, LinkDisplayType.Posts) { IconName = ModuleName + "_Tick" },
                    new LinkButton("Subscribe to %NUMBER%", "S %NUMBER%", true, LinkDisplayType.Posts) { IconName = ModuleName + "_GetSubscriptions" },
                    new LinkButton("Unsubscribe from %NUMBER%", "U %NUMBER%", true, LinkDisplayType.Posts) { IconName = ModuleName + "_Minus" },
                    new LinkButton("Fork %NUMBER%", "xJuick://Fork/%NUMBER%", true, LinkDisplayType.Posts) { IconName = ModuleName + "_Fork" },
                    new LinkButton("Reply to %COMMENT%", "%COMMENT% ", false, LinkDisplayType.Comments) { IconName = ModuleName + "_Ballon" },
                    new LinkButton("Info %NICK%", "%NICK%", true, LinkDisplayType.Nicks) { IconName = ModuleName + "_BlackUser" },
                    new LinkButton("Subscribe to %NICK%", "S %NICK%", true, LinkDisplayType.Nicks) { IconName = ModuleName + "_GetSubscriptions" },
                    new LinkButton("Unsubscribe from %NICK%", "U %NICK%", true, LinkDisplayType.Nicks) { IconName = ModuleName + "_Minus" },
                    new LinkButton("Private message to %NICK%", "PM %NICK% ", false, LinkDisplayType.Nicks) { IconName = ModuleName + "_Ballon" },
                    new LinkButton("Blacklist %NICK%", "BL %NICK%", true, LinkDisplayType.Nicks) { IconName = ModuleName + "_Cross" }
                },
                SRMMNickAction = new SimpleWordAction("%NICK% ", false),
                SRMMNumberAction = new SimpleWordAction("%NUMBER%+", true),
                PreviewEngines = new[] { new PreviewEngine("Direct", "{0}", true) },
                JabberProtocolName = "JABBER",
                ShowAvatars = true,
                ShowContextAvatars = true,
                FastIEView = false,
                AutoFork = false,
                Sites = new ISite[] { SitesManager.CreateDefaultSiteInstance() }
            };
        }
    }

    /// <summary>
    /// The stored form of a site, filled from and turned back into ISite instances by SavedSites.
    /// </summary>
    public class SiteEntry
    {
        /// <summary>
        /// Written as an XML attribute rather than a child element.
        /// </summary>
        [XmlAttribute]
        public string Name { get; set; }
        public string MainContact { get; set; }
        public string[] AdditionalContacts { get; set; }
        public string AvatarUrl { get; set; }
    }
}
