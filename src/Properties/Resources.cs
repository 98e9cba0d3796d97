/*
 * The plug-in's icons and images, embedded from Properties/ (blank placeholders).
 */
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;

namespace xJuick.Properties
{
    static class Resources
    {
        static readonly Dictionary<string, Icon> icons = new Dictionary<string, Icon>();

        /// <summary>
        /// Each icon is made once and kept, so a native handle given out stays valid.
        /// </summary>
        static Icon Icon(string name)
        {
            Icon icon;
            if (!icons.TryGetValue(name, out icon))
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("xJuick.Properties." + name + ".ico"))
                    icons[name] = icon = new Icon(stream);
            return icon;
        }

        public static Image power
        {
            get { return Image.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("xJuick.Properties.power.png")); }
        }

        public static Icon juick => Icon("juick");
        public static Icon greenPlus => Icon("greenPlus");
        public static Icon sharp => Icon("sharp");
        public static Icon star => Icon("star");
        public static Icon dog => Icon("dog");
        public static Icon S => Icon("S");
        public static Icon Lock => Icon("Lock");
        public static Icon ballon => Icon("ballon");
        public static Icon cross => Icon("cross");
        public static Icon exclamation => Icon("exclamation");
        public static Icon magnifier => Icon("magnifier");
        public static Icon minus => Icon("minus");
        public static Icon powerIcon => Icon("powerIcon");
        public static Icon tick => Icon("tick");
        public static Icon user_black => Icon("user_black");
        public static Icon fork => Icon("fork");
        public static Icon fork_del => Icon("fork_del");
        public static Icon forkSmall => Icon("forkSmall");
        public static Icon fork_detail => Icon("fork_detail");
        public static Icon avatars_on => Icon("avatars_on");
        public static Icon avatars_off => Icon("avatars_off");
    }
}
