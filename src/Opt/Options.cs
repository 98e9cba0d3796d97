/*
 * Builds and registers the plugin's page in the host's options dialog, and moves settings between
 * the shared Settings instance and the page's controls. Opts registers the page with a native
 * dialog callback. When the page opens, Init copies buttons, link buttons and preview engines into
 * cloned lists, fills the check boxes, text boxes and combo boxes, and builds a tree that lists
 * either toolbar buttons or one kind of context link. All editing works on those clones and on
 * activeContacts. ApplyChanges writes them and the control values back into Settings, calls Save
 * and then raises the settings-changed event.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Windows.Forms;
using Virtuoso.Miranda.Plugins.Infrastructure;
using xJuick.Interop;
using xJuick.Structs;
using xJuick.Utils;
using xJuick.Core;
using xJuick.Sites;
using xJuick.Fork;

namespace xJuick.Opt
{
    internal partial class Options
    {
        #region Close Message
        #region IDs
        /// <summary>
        /// Resource ID of the dialog template. Opts passes it as the page template, so it must
        /// match a dialog in this module's resources.
        /// </summary>
        const int IDD_OPTIONS_DIALOG = 0x29A;
        #region GroupBox IDs
        /// <summary>
        /// Label that Init fills with the version and log-engine text.
        /// </summary>
        const int IDI_LBL_INFO = 0x01;
        const int IDI_GB_INFO = 0x02;
        const int IDI_GB_MENU = 0x03;
        const int IDI_GB_AVATARS = 0x0A;
        #endregion
        #region Button IDs
        const int IDI_BTN_EDITADDITIONAL = 0x3EE;
        const int IDI_BTN_REMOVE = 0x3F7;
        const int IDI_BTN_ADD = 0x3F8;
        const int IDI_BTN_RESET = 0x3FB;
        const int IDI_BTN_HELP = 0x3FE;
        /// <summary>
        /// IDI_BTN_APPLY is the item editor's own Apply for one tree item. It is separate from the
        /// page-level apply that reaches ApplyChanges.
        /// </summary>
        const int IDI_BTN_APPLY = 0x3FF;
        const int IDI_BTN_PREVIEV_PLUS = 0x3F0;
        const int IDI_BTN_PREVIEV_MINUS = 0x400;
        const int IDI_BTN_PREVIEV_EDIT = 0x401;
        #endregion
        #region ComboBox IDs
        const int IDI_COMBO_ACTIVEPROTOCOL = 0x3EF;
        const int IDI_COMBO_MENU = 0x3F2;
        /// <summary>
        /// There are two icon pickers: IDI_COMBO_ICONS serves toolbar buttons and
        /// IDI_COMBO_ICONS_DDL serves context links, and only one is visible at a time.
        /// </summary>
        const int IDI_COMBO_ICONS = 0x3FC;
        const int IDI_COMBO_ICONS_DDL = 0x3E8;
        const int IDI_COMBO_PREVIEW = 0x3E9;
        #endregion
        #region TextBox IDs
        const int IDI_TXT_DEFAULT_NICK = 0x3F3;
        const int IDI_TXT_DEFAULT_NUMBER = 0x3F5;
        const int IDI_TXT_BTN_NAME = 0x3FD;
        const int IDI_TXT_BTN_ACTION = 0x3F9;
        #endregion
        #region Checkbox IDs
        const int IDI_CHK_SHOWAVATARS = 0x3EA;
        const int IDI_CHK_SHOWCONTEXTAVATARS = 0x3EB;
        const int IDI_CHK_AUTOFORK = 0x3EC;
        const int IDI_CHK_FASTIE = 0x3ED;
        const int IDI_CHK_DEFAULT_NICK_AUTO = 0x3F4;
        const int IDI_CHK_DEFAULT_NUMBER_AUTO = 0x3F6;
        const int IDI_CHK_EDITOR_AUTO = 0x3FA;
        #endregion
        #region TreeView IDs
        const int IDI_TV_MENU = 0x3F1;
        #endregion
        #endregion
        #endregion
        #region Data
        #region const strings
        /// <summary>
        /// These five names fill IDI_COMBO_MENU. Their exact text decides the editing mode, and
        /// GetCurrentLinkType maps the four context names to link types, so changing a string
        /// affects both.
        /// </summary>
        const string mButtons = "Buttons";
        const string mContextAlways = "Context: Always";
        const string mContextComments = "Context: Comments only";
        const string mContextNicks = "Context: Nicks only";
        const string mContextPosts = "Context: Posts only";
        /// <summary>
        /// doNotUse names the placeholder engine that means no preview; notFound fills the protocol
        /// combo when no protocol is found and is never saved; newButton is both the text and the
        /// action of a new item; defaultIcon is its icon.
        /// </summary>
        string doNotUse = ".DISABLED";
        string notFound = "NOTHING FOUND";
        string newButton = "NEW BUTTON";
        string defaultIcon = "xJuick_Default";
        #endregion
        /// <summary>
        /// Features a context menu which is dependent on which DDL is selected
        /// </summary>
        string lastSelectedMenu = string.Empty;
        /// <summary>
        /// Bugfix for WM_INITDIALOG which fires two times
        /// </summary>
        bool initset = true;
        /// <summary>
        /// Possible Icons
        /// </summary>
        List<string> iconNames = new List<string>();
        #region Clones
        /// <summary>
        /// default Buttons
        /// </summary>
        List<ButtonInfo> clonedButtons = new List<ButtonInfo>();
        /// <summary>
        /// dynamic Links
        /// </summary>
        List<LinkButton> clonedLinkButtons = new List<LinkButton>();
        /// <summary>
        /// Preview Engine
        /// </summary>
        List<PreviewEngine> clonedPrevievEngines = new List<PreviewEngine>();
        #endregion
        /// <summary>
        /// Current Juicks
        /// </summary>
        ISite[] activeContacts = new ISite[0];
        #endregion

        /// <summary>
        /// Lists every icon name offered in the icon pickers and the tree image list. Sorting fixes
        /// the order in which Init adds the names to both combos and the image list.
        /// </summary>
        public Options()
        {
            iconNames.Add("xJuick_GetLast");
            iconNames.Add("xJuick_GetTop");
            iconNames.Add("xJuick_GetTopTags");
            iconNames.Add("xJuick_GetTopUsers");
            iconNames.Add("xJuick_GetSubscriptions");
            iconNames.Add("xJuick_GetLogin");
            iconNames.Add("xJuick_Ballon");
            iconNames.Add("xJuick_Cross");
            iconNames.Add("xJuick_Exclamation");
            iconNames.Add("xJuick_Magnifier");
            iconNames.Add("xJuick_Minus");
            iconNames.Add("xJuick_Power");
            iconNames.Add("xJuick_Tick");
            iconNames.Add("xJuick_Plus");
            iconNames.Add("xJuick_BlackUser");
            iconNames.Add("xJuick_Fork");
            iconNames.Add("xJuick_ForkDel");
            iconNames.Add("xJuick_ForkSmall");
            iconNames.Add("xJuick_ForkDetail");
            iconNames.Add("xJuick_Avatars");
            iconNames.Add("xJuick_AvatarsON");
            iconNames.Add("xJuick_AvatarsOFF");
            iconNames.Add("xJuick_Default");
            iconNames.Sort();
        }

        /// <summary>
        /// Called every time options are opened
        /// </summary>
        /// <param name="wparam"></param>
        /// <param name="lparam"></param>
        /// <returns></returns>
        public int Opts(UIntPtr wparam, IntPtr lparam)
        {
            // initset starts true, so the first call flips it to false and registers the page, and
            // the second flips it back and returns early. Only calls 1, 3, 5 and so on get
            // through.
            initset = !initset;
            if (initset) return 0;//WM_INITDIALOG is called twice =/
            // Init
            dlgProc = new Win32WndProc(WndProc);
            OptionsDialogPage opd = new OptionsDialogPage();
            // Title and group are ANSI copies in unmanaged memory, because the native structure
            // holds only pointers.
            opd.szTitle = Marshal.StringToHGlobalAnsi("xJuick");
            opd.cbSize = Marshal.SizeOf(opd);
            opd.position = 0;
            // The numeric dialog ID is passed in place of a template name pointer, and the
            // template is looked up in the module given by hInstance.
            opd.pszTemplate = new IntPtr(IDD_OPTIONS_DIALOG);
            opd.pfnDlgProc = Marshal.GetFunctionPointerForDelegate(dlgProc);
            opd.szGroup = Marshal.StringToHGlobalAnsi("Message Sessions");
            opd.groupPosition = 100;
            opd.hGroupIcon = IntPtr.Zero;
            opd.flags = 4;
            opd.hInstance = Marshal.GetHINSTANCE(Assembly.GetExecutingAssembly().GetModules()[0]);
            // The structure is copied into unmanaged memory so the host can read it through a
            // plain pointer.
            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(opd));
            Marshal.StructureToPtr(opd, ptr, false);
            MirandaContext.Current.CallService(API.MS_OPT_ADDPAGE, wparam, ptr);
            // The host keeps its own copy of the page, so these blocks go once it returns.
            Marshal.FreeHGlobal(ptr);
            Marshal.FreeHGlobal(opd.szTitle);
            Marshal.FreeHGlobal(opd.szGroup);
            return 0;
        }

        /// <summary>
        /// Initialise the options
        /// </summary>
        void Init()
        {
            // activeContacts starts as the saved site array. It is replaced only when the
            // additional-contacts dialog returns OK.
            activeContacts = Settings.Instance.Sites;
            // Clone must run before the tree and the preview combo are filled, because both read
            // the cloned lists.
            Clone();
            SetCheckState(IDI_CHK_SHOWAVATARS, Settings.Instance.ShowAvatars);
            SetCheckState(IDI_CHK_SHOWCONTEXTAVATARS, Settings.Instance.ShowContextAvatars);
            SetCheckState(IDI_CHK_AUTOFORK, Settings.Instance.AutoFork);
            SetCheckState(IDI_CHK_FASTIE, Settings.Instance.FastIEView);
            SetText(IDI_TXT_DEFAULT_NICK, Settings.Instance.SRMMNickAction.Action);
            SetText(IDI_TXT_DEFAULT_NUMBER, Settings.Instance.SRMMNumberAction.Action);
            SetCheckState(IDI_CHK_DEFAULT_NICK_AUTO, Settings.Instance.SRMMNickAction.Autosend);
            SetCheckState(IDI_CHK_DEFAULT_NUMBER_AUTO, Settings.Instance.SRMMNumberAction.Autosend);
            SetText(IDI_LBL_INFO, string.Concat("xJuick", " v", Plugin.VERSION, "a", Environment.NewLine, "Your's current log engine is '",
            LogWindow.GetViewMode(), "' on '", LogWindow.CurrentLogEngine, "'"));
            ClearComboBox(IDI_COMBO_ACTIVEPROTOCOL);
            // Lists protocols of contacts that match a site's main contact. The first entry equal
            // to the saved protocol name is selected, otherwise the first entry. Example: ["A",
            // "B", "B"] with saved "B" selects index 1; with saved "C" it selects index 0.
            string[] mJuicks = EnumJuicks();
            int count = mJuicks.Length;
            if (count != 0)
            {
                int found = -1;
                for (int i = 0; i < count; i++)
                {
                    AddComboText(IDI_COMBO_ACTIVEPROTOCOL, mJuicks[i]);
                    // found keeps the first match, so later duplicates do not move the selection.
                    if (found == -1)
                    {
                        if (mJuicks[i].Equals(Settings.Instance.JabberProtocolName))
                        {
                            found = i;
                        }
                    }
                }
                if (found != -1)
                {
                    WinApi.SendDlgItemMessage(handle, IDI_COMBO_ACTIVEPROTOCOL, (int)ComboBoxMessageType.CB_SETCURSEL, found, 0);
                }
                else if(count != 0)
                {
                    WinApi.SendDlgItemMessage(handle, IDI_COMBO_ACTIVEPROTOCOL, (int)ComboBoxMessageType.CB_SETCURSEL, 0, 0);
                }
            }
            else
            {
                // With no protocol found, the placeholder is shown and selected. ApplyChanges
                // ignores it and keeps the saved protocol name.
                AddComboText(IDI_COMBO_ACTIVEPROTOCOL, notFound);
                WinApi.SendDlgItemMessage(handle, IDI_COMBO_ACTIVEPROTOCOL, (int)ComboBoxMessageType.CB_SETCURSEL, 0, 0);
            }

            ClearComboBox(IDI_COMBO_MENU);
            AddComboText(IDI_COMBO_MENU, mButtons);
            AddComboText(IDI_COMBO_MENU, mContextAlways);
            AddComboText(IDI_COMBO_MENU, mContextComments);
            AddComboText(IDI_COMBO_MENU, mContextNicks);
            AddComboText(IDI_COMBO_MENU, mContextPosts);
            WinApi.SendDlgItemMessage(handle, IDI_COMBO_MENU, (int)ComboBoxMessageType.CB_SETCURSEL, 0, 0);//Select Menu Buttons...
            // lastSelectedMenu must be set before ReFillTreeView, which reads this field rather
            // than the combo.
            lastSelectedMenu = GetComboText(IDI_COMBO_MENU);//...and values
            //Fill Icons
            ClearComboBox(IDI_COMBO_ICONS_DDL);
            ClearComboBox(IDI_COMBO_ICONS);
            for (int i = 0, l = iconNames.Count; i < l; i++)
            {
                AddComboText(IDI_COMBO_ICONS_DDL, iconNames[i]);
                AddComboText(IDI_COMBO_ICONS, iconNames[i]);
            }
            // Toolbar buttons are the starting mode, so their picker is shown and the link picker
            // hidden. ProcessCommand swaps them when the menu changes.
            HideControl(IDI_COMBO_ICONS_DDL);
            ShowControl(IDI_COMBO_ICONS);
            FillPreviewEngines();//Preview engines
            // The image list is keyed by icon name. ProcessCommand later fetches icons from it by
            // the text selected in a picker.
            Win32ImageList imagelist = new Win32ImageList();
            for (int i = 0, l = iconNames.Count; i < l; i++)
            {
                imagelist.AddIcon(iconNames[i], IconTable.GetDefaultIcon(iconNames[i]));
            }
            // The tree wrapper is bound to the page's tree control. Its check and selection events
            // drive editing of the clones.
            tree = new Win32TreeView(handle, IDI_TV_MENU);
            tree.ImageList = imagelist;
            tree.OnCheckStateChanged += new EventHandler<Win32TreeViewItemArgs>(tree_OnCheckStateChanged);
            tree.OnSelectedIndexChanged += new EventHandler<Win32TreeViewItemArgs>(tree_OnSelectedIndexChanged);
            ReFillTreeView();
        }

        /// <summary>
        /// Loads the selected tree item into the editor. The item is found by its lParam among the
        /// clones of the current mode, and an unknown item leaves the editor untouched. Apply stays
        /// disabled until the user edits, and the rest of the editor is enabled.
        /// </summary>
        void tree_OnSelectedIndexChanged(object sender, Win32TreeViewItemArgs e)
        {
            bool menuButtons = GetComboText(IDI_COMBO_MENU).Equals(mButtons);
            object item = GetButtonItem(e.Item.Item.lParam);
            if (item == null) return;
            SetApplyState(false);
            SetEditState(true);
            if (menuButtons)
            {
                ButtonInfo info = (ButtonInfo)item;
                SetText(IDI_TXT_BTN_NAME, info.Name);
                SetText(IDI_TXT_BTN_ACTION, info.Command);
                // Toolbar buttons have no auto-send flag, so the box is shown checked and locked.
                SetCheckState(IDI_CHK_EDITOR_AUTO, true);
                WinApi.EnableWindow(WinApi.GetDlgItem(handle, IDI_CHK_EDITOR_AUTO), false);
                // An icon name missing from iconNames gives IndexOf -1, which leaves the combo
                // with no selection.
                WinApi.SendDlgItemMessage(handle, IDI_COMBO_ICONS, (int)ComboBoxMessageType.CB_SETCURSEL, iconNames.IndexOf(info.IconName), 0);
            }
            else //DynamicMenu
            {
                LinkButton info = (LinkButton)item;
                SetText(IDI_TXT_BTN_NAME, info.DisplayName);
                SetText(IDI_TXT_BTN_ACTION, info.Action);
                SetCheckState(IDI_CHK_EDITOR_AUTO, info.AutoSend);
                WinApi.EnableWindow(WinApi.GetDlgItem(handle, IDI_CHK_EDITOR_AUTO), true);
                WinApi.SendDlgItemMessage(handle, IDI_COMBO_ICONS_DDL, (int)ComboBoxMessageType.CB_SETCURSEL, iconNames.IndexOf(info.IconName), 0);
            }
        }

        /// <summary>
        /// Flips the Enabled flag of the clone behind a toggled tree item, so each toggle must
        /// raise exactly one event. The page is marked changed even when no clone matches.
        /// </summary>
        void tree_OnCheckStateChanged(object sender, Win32TreeViewItemArgs e)
        {
            SetModified();
            bool menuButtons = GetComboText(IDI_COMBO_MENU).Equals(mButtons);
            object item = GetButtonItem(e.Item.Item.lParam);
            if (item == null) return;
            if (menuButtons)
            {
                ((ButtonInfo)item).Enabled = !((ButtonInfo)item).Enabled;
            }
            else //DynamicMenu
            {
                ((LinkButton)item).Enabled = !((LinkButton)item).Enabled;
            }
        }

        /// <summary>
        /// Fills the Preview engine combo box
        /// </summary>
        void FillPreviewEngines()
        {
            // Refills the preview combo from the clones. It selects the last enabled engine, or
            // the doNotUse placeholder when no engine is enabled.
            ClearComboBox(IDI_COMBO_PREVIEW);
            string current = doNotUse;
            for (int i = 0, j = clonedPrevievEngines.Count; i < j; i++)
            {
                AddComboText(IDI_COMBO_PREVIEW, clonedPrevievEngines[i].Name);
                if (clonedPrevievEngines[i].Enabled)
                {
                    current = clonedPrevievEngines[i].Name;
                }
            }
            // Start index -1 makes CB_SELECTSTRING search from the first item.
            IntPtr pcurrent = Marshal.StringToHGlobalAnsi(current);
            WinApi.SendDlgItemMessage(handle, IDI_COMBO_PREVIEW, (int)ComboBoxMessageType.CB_SELECTSTRING, -1, pcurrent);
            Marshal.FreeHGlobal(pcurrent);
        }

        /// <summary>
        /// Cloned the current settings for editing
        /// </summary>
        void Clone()
        {
            // Rebuilds the three working lists from Settings, cloning each entry so that edits
            // stay off the saved objects until ApplyChanges stores the lists.
            clonedPrevievEngines.Clear();
            clonedLinkButtons.Clear();
            clonedButtons.Clear();
            for (int i = 0, j = Settings.Instance.Buttons.Length; i < j; i++)
            {
                clonedButtons.Add(Settings.Instance.Buttons[i].Clone());
            }
            for (int i = 0, j = Settings.Instance.SRMMLinkButtons.Length; i < j; i++)
            {
                clonedLinkButtons.Add(Settings.Instance.SRMMLinkButtons[i].Clone());
            }
            // A placeholder engine with an empty URL goes first so the combo can offer no engine.
            // ApplyChanges removes it again before saving.
            clonedPrevievEngines.Add(new PreviewEngine(doNotUse, string.Empty, false));
            for (int i = 0, j = Settings.Instance.PreviewEngines.Length; i < j; i++)
            {
                clonedPrevievEngines.Add(Settings.Instance.PreviewEngines[i].Clone());
            }
        }

        /// <summary>
        /// Save changes
        /// </summary>
        void ApplyChanges()
        {
            // Copies the page into Settings: check boxes and text boxes directly, the protocol
            // name only when a real protocol is selected, and the cloned lists as new arrays.
            Settings.Instance.Sites = activeContacts;

            Settings.Instance.ShowAvatars = IsBtnChecked(IDI_CHK_SHOWAVATARS);
            Settings.Instance.ShowContextAvatars = IsBtnChecked(IDI_CHK_SHOWCONTEXTAVATARS);
            Settings.Instance.AutoFork = IsBtnChecked(IDI_CHK_AUTOFORK);
            Settings.Instance.FastIEView = IsBtnChecked(IDI_CHK_FASTIE);
            Settings.Instance.SRMMNickAction.Action = GetText(IDI_TXT_DEFAULT_NICK);
            Settings.Instance.SRMMNumberAction.Action = GetText(IDI_TXT_DEFAULT_NUMBER);
            Settings.Instance.SRMMNickAction.Autosend = IsBtnChecked(IDI_CHK_DEFAULT_NICK_AUTO);
            Settings.Instance.SRMMNumberAction.Autosend = IsBtnChecked(IDI_CHK_DEFAULT_NUMBER_AUTO);
            string tstring = GetComboText(IDI_COMBO_ACTIVEPROTOCOL);
            if (!string.IsNullOrEmpty(tstring) && !tstring.Equals(notFound))
            {
                Settings.Instance.JabberProtocolName = tstring;
            }
            // The edited lists replace the saved arrays as a whole, so additions, removals and
            // edits take effect together.
            Settings.Instance.SRMMLinkButtons = clonedLinkButtons.ToArray();
            Settings.Instance.Buttons = clonedButtons.ToArray();
            //Additional...
            int removeIndex = -1;
            // Every engine is disabled, then the one whose name equals the combo text is enabled.
            // The placeholder (doNotUse name, empty URL) is dropped before saving. Example:
            // [placeholder, A, B] with "B" selected saves [A off, B on]; with the placeholder
            // selected it saves [A off, B off].
            string selectedProvider = GetComboText(IDI_COMBO_PREVIEW);
            for (int i = 0, j = clonedPrevievEngines.Count; i < j; i++)
            {
                PreviewEngine engine = clonedPrevievEngines[i];
                engine.Enabled = false;
                if (engine.Name.Equals(selectedProvider))
                {
                    engine.Enabled = true;
                }
                if (engine.Name.Equals(doNotUse))
                {
                    if (string.IsNullOrEmpty(engine.Url))
                    {
                        removeIndex = i;
                    }
                }
            }
            if (removeIndex != -1)
            {
                clonedPrevievEngines.RemoveAt(removeIndex);
            }
            Settings.Instance.PreviewEngines = clonedPrevievEngines.ToArray();
            // Listeners are notified only after Save has been called, so they read the stored
            // values.
            Settings.Save();
            //Notify
            InvokeOnSettingsChanged();
        }

        /// <summary>
        /// Gets currently active protocols
        /// </summary>
        /// <returns></returns>
        string[] EnumJuicks()
        {
            // For each contact whose unique ID text equals a site's MainContact, collects the
            // ASCII setting "p" of the "Protocol" owner. One entry is added per matching site, so
            // duplicates can occur. Contacts with no info or no unique ID are skipped, and the
            // list is sorted before it is returned.
            ContactManager.SettingOwner protocolOwner = new ContactManager.SettingOwner("Protocol");
            List<string> contacts = new List<string>();
            foreach (IntPtr handle in MirandaContext.Current.MirandaDatabase.GetContactHandles())
            {
                ContactInfo info = ContactInfo.FromHandle(handle);
                if (info == null) continue;
                if (info.UniqueID == null) continue;
                string unique = info.UniqueID.ToString();
                // Matches against the saved Settings sites, not the page's activeContacts. Sites
                // changed in the additional-contacts dialog show up here only after they are
                // applied and the page is filled again.
                for (int i = 0, j = Settings.Instance.Sites.Length; i < j; i++)
                {
                    if (unique.Equals(Settings.Instance.Sites[i].MainContact))
                    {
                        string protocol = (string)info.ReadSetting("p", protocolOwner, DatabaseSettingType.AsciiString);
                        contacts.Add(protocol);
                    }
                }
            }
            contacts.Sort();
            return contacts.ToArray();
        }

    }
}
