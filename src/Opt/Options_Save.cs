/*
 * Keeps the item editor and the cloned lists in step. SetModified tells the parent property sheet
 * that the page changed, and SetApplyState and SetEditState control the editor. ApplyButton,
 * AddItem and RemoveItem change the clones and the tree together, and GetButtonItem finds a clone
 * from a tree item's lParam. Each picks toolbar buttons or context links from the text of the menu
 * combo.
 */
using System;
using System.Collections.Generic;
using xJuick.Structs;
using xJuick.Interop;
using xJuick.Utils;
using xJuick.Core;

namespace xJuick.Opt
{
    internal partial class Options
    {
        #region Save
        #region SetModified
        /// <summary>
        /// Notify the changes
        /// </summary>
        void SetModified()
        {
            // Sent to the parent sheet so its own apply becomes active; that apply later reaches
            // ApplyChanges through PSN_APPLY.
            WinApi.SendMessage(WinApi.GetParent(handle), (int)WindowMessage.PSM_CHANGED, 0, 0);
        }
        #endregion
        #region SetApplyState
        /// <summary>
        /// [En/Dis]ables Apply button
        /// </summary>
        /// <param name="enabled"></param>
        void SetApplyState(bool enabled)
        {
            WinApi.EnableWindow(WinApi.GetDlgItem(handle, IDI_BTN_APPLY), enabled);
        }
        #endregion
        #region SetEditState
        /// <summary>
        /// [En/Dis]ables button editor
        /// </summary>
        /// <param name="enabled"></param>
        void SetEditState(bool enabled)
        {
            // Disabling also clears the editor: name, action, icon text, auto flag, and the link
            // icon selection (set to -1, no item).
            if (!enabled)
            {
                SetText(IDI_TXT_BTN_ACTION, "");
                SetText(IDI_TXT_BTN_NAME, "");
                SetText(IDI_COMBO_ICONS, "");
                SetCheckState(IDI_CHK_EDITOR_AUTO, false);
                WinApi.SendDlgItemMessage(handle, IDI_COMBO_ICONS_DDL, (int)ComboBoxMessageType.CB_SETCURSEL, -1, 0);
            }
            WinApi.EnableWindow(WinApi.GetDlgItem(handle, IDI_BTN_REMOVE), enabled);
            WinApi.EnableWindow(WinApi.GetDlgItem(handle, IDI_COMBO_ICONS), enabled);
            WinApi.EnableWindow(WinApi.GetDlgItem(handle, IDI_COMBO_ICONS_DDL), enabled);
            WinApi.EnableWindow(WinApi.GetDlgItem(handle, IDI_CHK_EDITOR_AUTO), enabled);
            WinApi.EnableWindow(WinApi.GetDlgItem(handle, IDI_TXT_BTN_ACTION), enabled);
            WinApi.EnableWindow(WinApi.GetDlgItem(handle, IDI_TXT_BTN_NAME), enabled);

        }
        #endregion
        #region Apply Button Changes
        void ApplyButton()
        {
            // Nothing changes without a selected tree item and a matching clone.
            if (tree.SelectedItem == null) return;
            bool menuButtons = GetComboText(IDI_COMBO_MENU).Equals(mButtons);
            object item = GetButtonItem(tree.SelectedItem.Item.lParam);
            if (item == null) return;
            string tname = GetText(IDI_TXT_BTN_NAME);
            string taction = GetText(IDI_TXT_BTN_ACTION);
            string ticonName = string.Empty;
            if (menuButtons)
            {
                ButtonInfo info = (ButtonInfo)item;
                info.Name = tname;
                info.Command = taction;
                // The icon name is the text of the picker for the current mode. Only link buttons
                // take the auto-send flag.
                info.IconName = ticonName = GetText(IDI_COMBO_ICONS);
            }
            else
            {
                LinkButton info = (LinkButton)item;
                info.DisplayName = tname;
                info.Action = taction;
                info.IconName = ticonName = GetText(IDI_COMBO_ICONS_DDL);
                info.AutoSend = IsBtnChecked(IDI_CHK_EDITOR_AUTO);
            }
            // The tree item's text and icon are updated to match the edited clone.
            tree.SetCurrentItemTextAndIcon(tname, ticonName);
        }
        #endregion
        #region Add Button Changes
        void AddItem()
        {
            // Reads the mode from the combo, not from lastSelectedMenu. The new item goes to the
            // end of the matching clone list and of the tree.
            string menuType = GetComboText(IDI_COMBO_MENU);
            bool menuButtons = menuType.Equals(mButtons);
            SetText(IDI_TXT_BTN_ACTION, newButton);
            SetText(IDI_TXT_BTN_NAME, newButton);
            if (menuButtons)
            {
                ButtonInfo info = new ButtonInfo(newButton, newButton, defaultIcon, false, true);
                clonedButtons.Add(info);
                tree.AddItem(new Win32TreeViewItem(info, tree.ImageList));
                SetCheckState(IDI_CHK_EDITOR_AUTO, true);
                WinApi.EnableWindow(WinApi.GetDlgItem(handle, IDI_CHK_EDITOR_AUTO), false);
            }
            else
            {
                // The link gets the current display type, so it belongs to the list now shown.
                LinkButton info = new LinkButton(newButton, newButton, false, GetCurrentLinkType());
                clonedLinkButtons.Add(info);
                tree.AddItem(new Win32TreeViewItem(info, tree.ImageList));
                SetCheckState(IDI_CHK_EDITOR_AUTO, false);
            }
        }
        #endregion
        #region Remove button changes
        /// <summary>
        /// hashCode is the lParam of the selected tree item. The clone is removed from its list,
        /// then the current tree item is removed.
        /// </summary>
        void RemoveItem(int hashCode)
        {
            bool menuButtons = GetComboText(IDI_COMBO_MENU).Equals(mButtons);
            object item = GetButtonItem(hashCode);
            if (item == null) return;
            if (menuButtons)
            {
                clonedButtons.Remove((ButtonInfo)item);
            }
            else
            {
                clonedLinkButtons.Remove((LinkButton)item);
            }
            tree.RemoveCurrentItem();
        }
        #endregion
        #region Get button changes
        object GetButtonItem(int hashCode)
        {
            // Searches only the list for the current mode and returns the first clone whose
            // GetHashCode equals the value, or null.
            bool menuButtons = GetComboText(IDI_COMBO_MENU).Equals(mButtons);
            if (menuButtons)
            {
                for (int i = 0, j = clonedButtons.Count; i < j; i++)
                {
                    if (clonedButtons[i].GetHashCode() == hashCode)
                    {
                        return clonedButtons[i];
                    }
                }
            }
            else
            {
                for (int i = 0, j = clonedLinkButtons.Count; i < j; i++)
                {
                    if (clonedLinkButtons[i].GetHashCode() == hashCode)
                    {
                        return clonedLinkButtons[i];
                    }
                }
            }
            return null;
        }
        #endregion
        #endregion
    }
}
