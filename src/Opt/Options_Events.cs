/*
 * Routes page notifications and control commands to their actions. ProcessNotify saves on the
 * page-level apply and hands tree notifications to the tree wrapper. ProcessCommand, keyed by
 * control ID and notification code, marks the page changed, toggles the editor's Apply button, and
 * switches the tree between toolbar buttons and context links. It also edits the cloned item and
 * preview-engine lists, some of them through small modal dialogs. Changes reach Settings only
 * through ApplyChanges.
 */
using System;
using System.Collections.Generic;
using xJuick.Structs;
using xJuick.Interop;
using System.Windows.Forms;
using xJuick.Core;
using xJuick.UI;

namespace xJuick.Opt
{
    internal partial class Options
    {
        #region Events
        #region help functions
        #region ProcessNotify
        /// <summary>
        /// Notify events
        /// </summary>
        /// <param name="nm"></param>
        /// <returns></returns>
        int ProcessNotify(NMHDR nm, IntPtr lParam)
        {
            // idFrom 0 carries the page-level codes. Only PSN_APPLY is acted on, and it saves
            // everything.
            switch (nm.idFrom)
            {
                #region Options page
                case 0:
                    switch (nm.code)
                    {
                        #region PSN_APPLY
                        case PluginConstants.PSN_APPLY:
                            ApplyChanges();
                            break;
                        #endregion
                    }
                    break;
                #endregion
                #region IDI_TV_MENU
                case IDI_TV_MENU:
                    if (tree != null)
                    {
                        // The tree wrapper's return value goes back to the dialog unchanged.
                        return tree.ProcessNotify(nm, lParam);
                    }
                    break;
                #endregion
            }
            return 0;
        }

        int ProcessCommand(short item, short command, int lParam)
        {
            switch (item)
            {
                #region Combos
                #region IDI_COMBO_ACTIVEPROTOCOL
                case IDI_COMBO_ACTIVEPROTOCOL:
                    // Any new protocol choice marks the page changed.
                    if (command == (int)ChangedStates.CBN_SELCHANGE)
                    {
                        SetModified();
                    }
                    break;
                #endregion
                #region IDI_COMBO_MENU
                case IDI_COMBO_MENU:
                    if (command == (int)ChangedStates.CBN_SELCHANGE)
                    {
                        // lastSelectedMenu is updated before ReFillTreeView, which reads it. The
                        // editor is cleared and disabled, because nothing is selected in the newly
                        // listed items.
                        lastSelectedMenu = GetComboText(item);
                        if (lastSelectedMenu.Equals(mButtons))
                        {
                            ShowControl(IDI_COMBO_ICONS);
                            HideControl(IDI_COMBO_ICONS_DDL);
                        }
                        else
                        {
                            ShowControl(IDI_COMBO_ICONS_DDL);
                            HideControl(IDI_COMBO_ICONS);
                        }
                        ReFillTreeView();
                        SetEditState(false);
                    }
                    break;
                #endregion
                #endregion
                #region Texts
                #region IDI_TXT_BTN_NAME
                case IDI_TXT_BTN_NAME:
                case IDI_TXT_BTN_ACTION:
                    // Acted on only when the box has focus, so text written by SetText while focus
                    // is elsewhere, as when a tree item is selected, does not enable Apply.
                    if (command == 0X300)
                    {
                        if (WinApi.GetFocus() == lParam)
                        {
                            SetApplyState(true);
                        }
                    }
                    break;
                #endregion
                #region IDI_TXT_DEFAULT_NICK
                case IDI_TXT_DEFAULT_NICK:
                case IDI_TXT_DEFAULT_NUMBER:
                    if (command == 0X300)
                    {
                        // The same focus check keeps Init, which fills these boxes, from marking
                        // the page changed.
                        if (WinApi.GetFocus() == lParam)
                        {
                            SetModified();
                        }
                    }
                    break;
                #endregion
                #endregion
                case IDI_COMBO_ICONS_DDL:
                case IDI_COMBO_ICONS:
                    if (command == (int)ChangedStates.CBN_SELCHANGE)
                    {
                        SetApplyState(true);
                        // The tree item's icon changes at once from the image list. The clone
                        // takes the new icon only when the editor's Apply is pressed.
                        tree.SetCurrentItemIcon(tree.ImageList[GetComboText(item)]);
                    }
                    break;
                case IDI_COMBO_PREVIEW:
                    if (command == (int)ChangedStates.CBN_SELCHANGE)
                    {
                        SetModified();
                        // Remove and Edit are disabled while the doNotUse placeholder is selected.
                        bool state = !GetComboText(IDI_COMBO_PREVIEW).Equals(doNotUse);
                        WinApi.EnableWindow(WinApi.GetDlgItem(handle, IDI_BTN_PREVIEV_MINUS), state);
                        WinApi.EnableWindow(WinApi.GetDlgItem(handle, IDI_BTN_PREVIEV_EDIT), state);
                    }
                    break;
                #region Checkboxes
                case IDI_CHK_SHOWAVATARS:
                case IDI_CHK_SHOWCONTEXTAVATARS:
                case IDI_CHK_AUTOFORK:
                case IDI_CHK_FASTIE:
                case IDI_CHK_DEFAULT_NICK_AUTO:
                case IDI_CHK_DEFAULT_NUMBER_AUTO:
                    if (command == 0)
                    {
                        SetModified();
                    }
                    break;
                case IDI_CHK_EDITOR_AUTO:
                    if (command == 0)
                    {
                        SetApplyState(true);
                    }
                    break;
                #endregion
                #region IDI_BTN_APPLY
                case IDI_BTN_APPLY:

                    if (command == 0)
                    {
                        // Writes the editor into the selected clone, disables the editor's Apply,
                        // and marks the page changed so that the page-level apply saves it.
                        ApplyButton();
                        SetApplyState(false);
                        SetModified();
                    }
                    break;
                #endregion
                #region IDI_BTN_REMOVE
                case IDI_BTN_REMOVE:

                    if (command == 0)
                    {
                        // Only the selected tree item can be removed, and its lParam identifies
                        // the clone.
                        if (tree.SelectedItem != null)
                        {
                            RemoveItem(tree.SelectedItem.Item.lParam);
                            SetModified();

                        }
                    }
                    break;
                #endregion
                #region IDI_BTN_ADD
                case IDI_BTN_ADD:

                    if (command == 0)
                    {
                        AddItem();
                        SetModified();
                    }
                    break;
                #endregion
                #region IDI_BTN_RESET
                case IDI_BTN_RESET:

                    if (command == 0)
                    {


                        // Only Yes resets; No and Cancel leave everything as is. Init then clones
                        // again from Settings, refills every control, and the editor is cleared.
                        if (MessageBox.Show("Are you sure? You'll not be able to undo this operation.", "Confirmation", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question) == DialogResult.Yes)
                        {
                            Settings.ResetToDefault();
                            Init();
                            SetModified();
                            SetEditState(false);
                        }
                    }
                    break;
                #endregion
                #region IDI_BTN_HELP
                case IDI_BTN_HELP:
                    if (command == 0)
                    {
                        using (OptionsHelp help = new OptionsHelp())
                            help.ShowDialog();
                    }
                    break;
                #endregion
                #region IDI_BTN_EDITADDITIONAL
                case IDI_BTN_EDITADDITIONAL:
                    if (command == 0)
                    {

                        // The site list is edited in a modal dialog. OK replaces activeContacts,
                        // which ApplyChanges stores.
                        ActiveContacts actives = new ActiveContacts(activeContacts);
                        if (actives.ShowDialog() == DialogResult.OK)
                        {
                            activeContacts = actives.Sites;
                            SetModified();
                        }
                        actives.Dispose();
                    }
                    break;
                #endregion
                #region IDI_PREVIEV_PLUS
                case IDI_BTN_PREVIEV_PLUS:
                    if (command == 0)
                    {
                        PreviewEdit edit = new PreviewEdit();
                        if (edit.ShowDialog() == DialogResult.OK)
                        {
                            // New engines start disabled, so FillPreviewEngines keeps the
                            // currently enabled engine selected.
                            clonedPrevievEngines.Add(new PreviewEngine(edit.EngineName, edit.EngineUrl, false));
                            FillPreviewEngines();
                            SetModified();
                        }
                        edit.Dispose();
                    }
                    break;
                #endregion
                #region IDI_PREVIEV_MINUS
                case IDI_BTN_PREVIEV_MINUS:
                    if (command == 0)
                    {
                        // Removes the engine whose name equals the combo text; if none matches,
                        // nothing is removed. The refill then reselects the enabled engine or the
                        // placeholder.
                        clonedPrevievEngines.Remove(GetPreviewEngine(GetComboText(IDI_COMBO_PREVIEW)));
                        SetModified();
                        FillPreviewEngines();
                    }
                    break;
                #endregion
                #region IDI_PREVIEV_EDIT
                case IDI_BTN_PREVIEV_EDIT:
                    if (command == 0)
                    {
                        // Edits the named engine in place in the working list, and the refill
                        // shows the new name.
                        PreviewEngine engine = GetPreviewEngine(GetComboText(IDI_COMBO_PREVIEW));
                        PreviewEdit edit = new PreviewEdit();
                        edit.EngineName = engine.Name;
                        edit.EngineUrl = engine.Url;
                        if (edit.ShowDialog() == DialogResult.OK)
                        {
                            engine.Name = edit.EngineName;
                            engine.Url = edit.EngineUrl;
                            FillPreviewEngines();
                            SetModified();
                        }
                        edit.Dispose();
                    }
                    break;
                #endregion
            }
            return 0;
        }
        #endregion
        
        #endregion
        #endregion
    }
}
