/*
 * Holds the dialog handle, callback delegate and tree wrapper that the rest of the page shares,
 * rebuilds the tree for the selected menu mode, and dispatches native messages. WndProc stores the
 * handle and runs Init when the dialog opens, splits command messages for ProcessCommand, and
 * forwards notifications to ProcessNotify. On close it clears the handle, destroys the tree and
 * reloads Settings.
 */
using System;
using System.Runtime.InteropServices;
using xJuick.Interop;
using xJuick.Utils;
using xJuick.Core;

namespace xJuick.Opt
{
    internal partial class Options
    {
        #region Control
        /// <summary>
        /// Dialog window of the page. Every control helper addresses controls through it, so it
        /// must be set before Init runs, and it is zero once the dialog is destroyed.
        /// </summary>
        IntPtr handle = IntPtr.Zero;
        Delegate dlgProc;
        Win32TreeView tree;

        #region Helpers
        #region GetCurrentLinkType
        /// <summary>
        /// Gets the current Menu Change Mode (Always, Nicks only, etc.)
        /// </summary>
        /// <returns></returns>
        LinkDisplayType GetCurrentLinkType()
        {
            // Reads lastSelectedMenu, not the combo, so it reflects the last handled selection
            // change. The Buttons mode and any unknown text map to Always.
            switch (lastSelectedMenu)
            {
                case mContextAlways:
                    return LinkDisplayType.Always;
                case mContextComments:
                    return LinkDisplayType.Comments;
                case mContextNicks:
                    return LinkDisplayType.Nicks;
                case mContextPosts:
                    return LinkDisplayType.Posts;
                default:
                    return LinkDisplayType.Always;
            }
        }
        #endregion
        #region GetPreviewEngine
        /// <summary>
        /// Gets a preview engine from cached clone
        /// </summary>
        /// <param name="name">Engine Name</param>
        /// <returns></returns>
        PreviewEngine GetPreviewEngine(string name)
        {
            for (int i = 0, j = clonedPrevievEngines.Count; i < j; i++)
            {
                if (clonedPrevievEngines[i].Name.Equals(name))
                {
                    return clonedPrevievEngines[i];
                }
            }
            return null;
        }
        #endregion
        #region RefillTreeView
        /// <summary>
        /// Refills the tree view based on currently selected menu type
        /// </summary>
        void ReFillTreeView()
        {
            // Buttons mode lists every cloned button. Each context mode lists only the link
            // buttons whose display type matches, so a link added in one mode appears only under
            // that mode.
            tree.ClearItems();
            switch (lastSelectedMenu)
            {
                case mButtons:
                    for (int i = 0, j = clonedButtons.Count; i < j; i++)
                    {
                        tree.AddItem(new Win32TreeViewItem(clonedButtons[i], tree.ImageList));
                    }
                    break;
                default:
                    LinkDisplayType type = GetCurrentLinkType();
                    for (int i = 0, j = clonedLinkButtons.Count; i < j; i++)
                    {
                        LinkButton button = clonedLinkButtons[i];
                        if (button.DisplayType == type)
                        {
                            tree.AddItem(new Win32TreeViewItem(button, tree.ImageList));
                        }
                    }
                    break;
            }
        }
        #endregion
        #endregion
        #endregion

        #region Dialog Proc
        #region HandleMsg
        /// <summary>
        /// processes Windows messages
        /// </summary>
        /// <param name="hWnd">Window Handle</param>
        /// <param name="Msg">Message</param>
        /// <param name="wParam">w param</param>
        /// <param name="lParam">l param</param>
        /// <returns></returns>
        int WndProc(IntPtr hWnd, int Msg, int wParam, int lParam)
        {
            switch (Msg)
            {
                //WM_INITDIALOG
                case 0x110:
                    // The handle must be stored before Init, whose helpers send messages to it.
                    handle = hWnd;
                    Init();
                    return 0;
                case 0x111:
                    // The low word of wParam is the control ID and the high word the notification
                    // code; lParam is the control's window handle.
                    return ProcessCommand(Util.LoWord(wParam), Util.HiWord(wParam), lParam);
                case (int)WindowMessage.WM_NOTIFY:
                    #region WM_NOTIFY
                    // A zero lParam has no header to read, so it falls through to return 0.
                    if (lParam == 0)
                        break;
                    NMHDR nm = (NMHDR)Marshal.PtrToStructure(new IntPtr(lParam), typeof(NMHDR));
                    return ProcessNotify(nm, new IntPtr(lParam));//Is defined elsewhere
                #endregion
                case (int)WindowMessage.WM_DESTROY:
                    handle = IntPtr.Zero;
                    tree.Destroy();
                    Settings.Reload();
                    break;
                //And a bizzare message
                case (int)PluginMessages.Tree_OnCheckChanged:
                    // tree is null until the first Init, so this guard covers the message arriving
                    // earlier. lParam is passed on as the tree item's handle.
                    if (tree != null)
                    {
                        tree.IsChecked(new IntPtr(lParam));
                    }
                    break;
            }
            return 0;
        }
        #endregion
        #endregion
    }
}
