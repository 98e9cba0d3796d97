/*
 * The plug-in's buttons on the chat window's toolbar (TabSRMM's button bar): added once the bar
 * is loaded, re-added when icons change, shown only in the bot's chats, and turned into their
 * command when pressed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Virtuoso.Miranda.Plugins.Infrastructure;
using xJuick.Structs;
using xJuick.Utils;

namespace xJuick.Core
{
    class Buttons
    {
        private readonly List<ButtonInfo> buttons = new List<ButtonInfo>();
        private readonly IntPtr moduleName = Marshal.StringToHGlobalAnsi(Settings.ModuleName);
        private bool created;

        /// <summary>
        /// Raised for a pressed button with its command; the sender is the contact handle.
        /// </summary>
        public event EventHandler<ActionClickEvent> ButtonClicked;

        public bool Enabled { get; set; }

        public void AddButtons(ButtonInfo[] infos)
        {
            buttons.AddRange(infos);
        }

        /// <summary>
        /// Button ids start at 1, in the order the buttons were added.
        /// </summary>
        BBButton Describe(int index, uint flags)
        {
            return new BBButton
            {
                cbSize = Marshal.SizeOf(typeof(BBButton)),
                dwButtonID = (uint)index + 1,
                pszModuleName = moduleName,
                dwDefPos = 100 + (uint)index,
                bbbFlags = flags
            };
        }

        /// <summary>
        /// (Re)adds every enabled button to the bar, hidden until a bot chat shows it.
        /// </summary>
        public void Create()
        {
            if (!Enabled)
                return;
            for (int i = 0; i < buttons.Count; i++)
            {
                BBButton bb = Describe(i, 0);
                if (created)
                    Call(API.MS_BB_REMOVEBUTTON, IntPtr.Zero, bb);
                if (!buttons[i].Enabled)
                    continue;
                bb.bbbFlags = TabSRMMConstants.BBBF_ISIMBUTTON | TabSRMMConstants.BBBF_HIDDEN | TabSRMMConstants.BBBF_ANSITOOLTIP |
                    (buttons[i].RightSide ? TabSRMMConstants.BBBF_ISRSIDEBUTTON : TabSRMMConstants.BBBF_ISLSIDEBUTTON);
                bb.pszTooltip = Marshal.StringToHGlobalAnsi(buttons[i].Name);
                bb.hIcon = IconTable.GetDefaultIcon(buttons[i].IconName);
                Call(API.MS_BB_ADDBUTTON, IntPtr.Zero, bb);
            }
            created = true;
        }

        public void Show(IntPtr hContact)
        {
            SetState(hContact, 0);
        }

        public void Hide(IntPtr hContact)
        {
            SetState(hContact, TabSRMMConstants.BBSF_HIDDEN);
        }

        void SetState(IntPtr hContact, uint state)
        {
            for (int i = 0; i < buttons.Count; i++)
            {
                if (buttons[i].Enabled)
                    Call(API.MS_BB_SETBUTTONSTATE, hContact, Describe(i, state));
            }
        }

        public void Click(uint buttonId, IntPtr hContact)
        {
            int index = (int)buttonId - 1;
            if (index < 0 || index >= buttons.Count)
                return;
            ButtonClicked?.Invoke(hContact, new ActionClickEvent(buttons[index].Command, true));
        }

        static void Call(string service, IntPtr wParam, BBButton bb)
        {
            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(bb));
            Marshal.StructureToPtr(bb, ptr, false);
            MirandaContext.Current.CallService(service, wParam, ptr);
            Marshal.FreeHGlobal(ptr);
        }
    }
}
