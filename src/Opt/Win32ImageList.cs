/*
 * Wraps a native image list and remembers each icon's index by string key, so adding the same key
 * twice reuses one slot. A lookup by an unknown key falls back to the icon added under
 * "xJuick_Default", or gives -1 until that icon exists.
 */
using System;
using xJuick.Interop;
using System.Collections.Generic;
using System.Windows.Forms;

namespace xJuick.Opt
{
    class Win32ImageList
    {
        private IntPtr handle;
        private Dictionary<string, int> icons;
        private int defaultIndex;
        private string defaultName;

        public Win32ImageList() : this(16, 16, 0) { }

        public Win32ImageList(int width, int height, int count)
        {
            // Creates the list with a mask and 32-bit color, with initial room for count images.
            handle = WinApi.ImageList_Create(
                width, height, (uint)(ILC.ILC_MASK | ILC.ILC_COLOR32),
                count, 0);
            icons = new Dictionary<string, int>();
            defaultIndex = -1;
            defaultName = "xJuick_Default";
        }

        public int AddIcon(string iconKey, IntPtr hIcon)
        {
            int index = -1;
            if (icons.ContainsKey(iconKey))
                return icons[iconKey];

            // Passing -1 appends the icon; a -1 result is returned without being recorded.
            index = WinApi.ImageList_ReplaceIcon(handle, -1, hIcon); 
            if (index != -1)
            {
                icons.Add(iconKey, index);
                if (defaultName.Equals(iconKey))
                    defaultIndex = index;
            }
            
            return index;
        }

        public IntPtr Handle
        {
            get { return handle; }
        }

        public int this[string iconKey]
        {
            get
            {
                if (!icons.ContainsKey(iconKey))
                    return defaultIndex;
                return icons[iconKey];
            }
        }
    }
}
