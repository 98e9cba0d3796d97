/*
 * Maps a button name to an embedded icon, either as a native icon handle or as a drawable image.
 * Both methods strip the module prefix plus underscore and pick the picture by the remaining
 * suffix. Other names get a fallback. The two tables list the same suffixes except Power, so edit
 * them together.
 */
using System;
using System.Drawing;

namespace xJuick.Utils
{
    static class IconTable
    {
        /// <summary>
        /// Returns the Handle of an Icon resource, so the caller gets a native icon handle rather
        /// than a managed object. btnName must not be null, since StartsWith is called on it
        /// unchecked.
        /// </summary>
        public static IntPtr GetDefaultIcon(String btnName)
        {
            // A name without the module prefix skips the lookup and gets the generic juick icon.
            if (!btnName.StartsWith(Core.Settings.ModuleName + "_")) return Properties.Resources.juick.Handle;
            // ModuleName + "_GetTop" becomes "GetTop". The switch is exact and case-sensitive, so
            // "gettop" falls to the default.
            btnName = btnName.Substring((Core.Settings.ModuleName + "_").Length);
            switch (btnName)
            {
                case "GetLast": return Properties.Resources.greenPlus.Handle;
                case "GetTop": return Properties.Resources.sharp.Handle;
                case "GetTopTags": return Properties.Resources.star.Handle;
                case "GetTopUsers": return Properties.Resources.dog.Handle;
                case "GetSubscriptions": return Properties.Resources.S.Handle;
                case "GetLogin": return Properties.Resources.Lock.Handle;
                case "Ballon": return Properties.Resources.ballon.Handle;
                case "Cross": return Properties.Resources.cross.Handle;
                case "Exclamation": return Properties.Resources.exclamation.Handle;
                case "Magnifier": return Properties.Resources.magnifier.Handle;
                case "Minus": return Properties.Resources.minus.Handle;
                case "Power": return Properties.Resources.powerIcon.Handle;
                case "Tick": return Properties.Resources.tick.Handle;
                case "Plus": return Properties.Resources.greenPlus.Handle;
                case "BlackUser": return Properties.Resources.user_black.Handle;
                case "Fork": return Properties.Resources.fork.Handle;
                case "ForkDel": return Properties.Resources.fork_del.Handle;
                case "ForkSmall": return Properties.Resources.forkSmall.Handle;
                case "ForkDetail": return Properties.Resources.fork_detail.Handle;
                // Avatars has no picture of its own and falls through to the ON picture.
                case "Avatars":
                case "AvatarsON": return Properties.Resources.avatars_on.Handle;
                case "AvatarsOFF": return Properties.Resources.avatars_off.Handle;

            }
            return Properties.Resources.juick.Handle;
        }

        /// <summary>
        /// Each matched case builds a new Bitmap from the icon with ToBitmap.
        /// </summary>
        public static Image GetActionIcon(String btnName)
        {
            // Unlike GetDefaultIcon, a null name is handled here and yields the power image.
            if (btnName == null || !btnName.StartsWith(Core.Settings.ModuleName + "_")) return Properties.Resources.power;
            btnName = btnName.Substring((Core.Settings.ModuleName + "_").Length);
            switch (btnName)
            {
                case "GetLast": return Properties.Resources.greenPlus.ToBitmap();
                case "GetTop": return Properties.Resources.sharp.ToBitmap();
                case "GetTopTags": return Properties.Resources.star.ToBitmap();
                case "GetTopUsers": return Properties.Resources.dog.ToBitmap();
                case "GetSubscriptions": return Properties.Resources.S.ToBitmap();
                case "GetLogin": return Properties.Resources.Lock.ToBitmap();
                case "Ballon": return Properties.Resources.ballon.ToBitmap();
                case "Cross": return Properties.Resources.cross.ToBitmap();
                case "Exclamation": return Properties.Resources.exclamation.ToBitmap();
                case "Magnifier": return Properties.Resources.magnifier.ToBitmap();
                case "Minus": return Properties.Resources.minus.ToBitmap();
                case "Tick": return Properties.Resources.tick.ToBitmap();
                case "Plus": return Properties.Resources.greenPlus.ToBitmap();
                case "BlackUser": return Properties.Resources.user_black.ToBitmap();
                case "Fork": return Properties.Resources.fork.ToBitmap();
                case "ForkDel": return Properties.Resources.fork_del.ToBitmap();
                case "ForkSmall": return Properties.Resources.forkSmall.ToBitmap();
                case "ForkDetail": return Properties.Resources.fork_detail.ToBitmap();
                case "Avatars": 
                case "AvatarsON": return Properties.Resources.avatars_on.ToBitmap();
                case "AvatarsOFF": return Properties.Resources.avatars_off.ToBitmap();

            }
            // Unknown suffixes, including Power, which has no case here, return the power image as
            // stored, with no conversion.
            return Properties.Resources.power;
        }


    }
}
