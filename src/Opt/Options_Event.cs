/*
 * Exposes a settings-changed event with synchronized add and remove, which ApplyChanges raises
 * after saving.
 */
using System;
using System.Runtime.CompilerServices;
using xJuick.Structs;
using xJuick.Interop;
using xJuick.Utils;

namespace xJuick.Opt
{
    internal partial class Options
    {
        #region Public events
        EventHandler settingsChanged;
        public event EventHandler OnSettingsChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                settingsChanged += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                settingsChanged -= value;
            }
        }
        #endregion

        void InvokeOnSettingsChanged()
        {
            // Copying the delegate first means a handler removed on another thread between the
            // check and the call cannot cause a null call.
            EventHandler h = settingsChanged;
            if (h != null)
            {
                h(this, EventArgs.Empty);
            }
        }

    }
}
