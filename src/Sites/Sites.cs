/*
 * The microblog sites the plug-in knows: how a site's post numbers and nicks look, which bot
 * contacts belong to it, and the rewriting of the commands sent to its bot.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Virtuoso.Miranda.Plugins.Infrastructure;
using xJuick.Core;
using xJuick.Fork;

namespace xJuick.Sites
{
    public interface ISite
    {
        string Name { get; }
        /// <summary>Groups: full (#post/comment), post (#post), cmnt (comment number).</summary>
        Regex NumRegex { get; }
        /// <summary>Groups: name (@nick), isFirst (non-empty for a message's author).</summary>
        Regex NameRegex { get; }
        string MainContact { get; set; }
        string[] AdditionalContacts { get; set; }
        /// <summary>Avatar address; {0} is the nick without '@'.</summary>
        string AvatarUrl { get; set; }
        object CreateDefaultInstance();
    }

    public class JuickSite : ISite
    {
        static readonly Regex numRegex = new Regex(@"(?<![\w#/])(?<full>(?<post>#\d+)(?:/(?<cmnt>\d+))?)(?!\w)", RegexOptions.Compiled);
        static readonly Regex nameRegex = new Regex(@"(?<![\w@])(?<name>@[\w\-\.]*\w)(?<isFirst>:(?=\s|$))?", RegexOptions.Compiled | RegexOptions.Multiline);

        public JuickSite()
        {
            MainContact = "juick@juick.com";
            AdditionalContacts = new string[0];
            AvatarUrl = "http://i.juick.com/as/{0}.png";
        }

        public string Name
        {
            get { return "Juick"; }
        }

        public Regex NumRegex
        {
            get { return numRegex; }
        }

        public Regex NameRegex
        {
            get { return nameRegex; }
        }

        public string MainContact { get; set; }
        public string[] AdditionalContacts { get; set; }
        public string AvatarUrl { get; set; }

        public object CreateDefaultInstance()
        {
            return new JuickSite();
        }
    }

    static class Regexps
    {
        /// <summary>A nick that is a full Jabber id, as @user@server.tld.</summary>
        public static readonly Regex JidRegEx = new Regex(@"(?<![\w@])(?<name>@[\w\-\.]+@[\w\-]+(?:\.[\w\-]+)+)(?<isFirst>:(?=\s|$))?", RegexOptions.Compiled | RegexOptions.Multiline);
    }

    static class SitesManager
    {
        public static readonly IDictionary<string, ISite> Sites = new Dictionary<string, ISite>
        {
            { "Juick", new JuickSite() }
        };

        public static ISite CreateDefaultSiteInstance()
        {
            return (ISite)Sites["Juick"].CreateDefaultInstance();
        }

        /// <summary>
        /// The configured site one of whose bot contacts is the contact, or for a forked
        /// sub-contact its main contact's; null for any other contact.
        /// </summary>
        public static ISite GetContactSite(IntPtr hContact)
        {
            ContactInfo info = ContactInfo.FromHandle(hContact);
            if (info == null || info.UniqueID == null)
                return null;
            string uid = info.UniqueID.ToString();
            int resource = uid.IndexOf('/');
            if (resource >= 0)
                uid = uid.Substring(0, resource);
            foreach (ISite site in Settings.Instance.Sites)
            {
                if (uid.Equals(site.MainContact, StringComparison.OrdinalIgnoreCase) ||
                    Array.Exists(site.AdditionalContacts, c => uid.Equals(c, StringComparison.OrdinalIgnoreCase)))
                    return site;
            }
            return null;
        }
    }

    static class CommandFilter
    {
        /// <summary>
        /// "№" typed in the Russian layout in place of "#" before a post number.
        /// </summary>
        static readonly Regex numberSign = new Regex(@"№(?=\d)");
        static readonly Regex command = new Regex(
            @"^\s*(#\+?|#\d+(/\d+)?\+?|@[\w\-\.@]+\+?|[SUD!*]|PM|BL|WL|ON|OFF|HELP|LOGIN|INVITE)(\s|$)",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Rewrites an outgoing message for the site's bot; says whether it changed.
        /// </summary>
        public static bool ReplaceCommand(ISite site, ref string msg)
        {
            if (site == null || string.IsNullOrEmpty(msg))
                return false;
            string replaced = numberSign.Replace(msg, "#");
            if (replaced == msg)
                return false;
            msg = replaced;
            return true;
        }

        public static bool IsJuickCommand(ISite site, string msg)
        {
            return site != null && !string.IsNullOrEmpty(msg) && command.IsMatch(msg);
        }
    }
}
