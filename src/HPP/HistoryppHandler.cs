/*
 * Adds clickable post-number and nickname buttons, nickname avatars and link image previews to the
 * per-message rich edit controls of the History++ log. ProcessHistoryItem runs for each rendered
 * item: it registers the item's rich edit handle in cachedRects, then Routine scans the text with
 * the site's regular expressions and replaces matches with HppActionOleObject buttons, and
 * ShowAvatars inserts avatar objects after first nicknames. The main log window is subclassed so
 * WndProc sees mouse and scroll messages. Scrolling and new items set needRecalc, and the next
 * mouse move re-measures each control and repositions its objects before they are hit tested. A
 * button click either opens the context menu built by MakeContextMenu or raises JuickClicked with
 * a command built from the configured action.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Virtuoso.Miranda.Plugins.Infrastructure;
using xJuick.Core;
using xJuick.Interop;
using xJuick.Sites;
using xJuick.Structs;
using xJuick.RichEdit;
using xJuick.UI;
using xJuick.Utils;

namespace xJuick.HPP
{
    /// <summary>
    /// Keeps the buttons and avatars it inserts, each tagged with the rich edit handle that owns
    /// it; Dispose only ends the window subclassing.
    /// </summary>
    class HistoryppHandler : IMessageProcessor, IDisposable
    {
        /// <summary>
        /// Log window that is subclassed and used for client/screen conversion; under lazy init it
        /// starts as the handle passed in and is replaced by the real log window on the first item.
        /// </summary>
        private IntPtr wHandle;
        private ISite site;
        private Subclassing subclass;
        private List<HppActionOleObject> btns;
        private List<HppAvatarObject> avatars;
        /// <summary>
        /// Maps each item's rich edit handle to its last measured rectangle and background colour.
        /// Every button Owner must be a key here, because WndProc indexes the dictionary directly.
        /// </summary>
        private Dictionary<IntPtr, RichEditInfo> cachedRects;
        private AvatarProcessor ap;
        private ContextMenu context;
        private SimpleWordAction srmmNickAction;
        private SimpleWordAction srmmNumberAction;
        /// <summary>
        /// Set by painting, scrolling and new items, and consumed on the next WM_MOUSEMOVE, so
        /// positions are only recomputed when the mouse needs them.
        /// </summary>
        private bool needRecalc;
        /// <summary>
        /// True while RecalcRects runs; ProcessHistoryItem then keeps the existing buttons and
        /// cache entry of the item.
        /// </summary>
        private bool inRecalc;
        /// <summary>
        /// While false, ProcessHistoryItem returns at once without touching the rich edit.
        /// </summary>
        private bool initialized;
        private bool lazyInit;
        /// <summary>
        /// Interface id passed to Marshal.QueryInterface to reach the interface of each embedded
        /// OLE object.
        /// </summary>
        private static Guid IID_IOleObject = typeof(IOleObject).GUID;
        public HistoryppHandler(ISite site, IntPtr wHandle, bool lazyInit) {
            this.site = site;
            // The service packs the History++ version into one int, one byte per part.
            int response = MirandaContext.Current.CallService(Structs.API.MS_HPP_GETVERSION, IntPtr.Zero, IntPtr.Zero);
            byte[] numArray = BitConverter.GetBytes(response);
            // On a little-endian machine, 0x01050002 gives bytes 02 00 05 01, read back to front
            // as version 1.5.0.2.
            Version version = new Version(numArray[3], numArray[2], numArray[1], numArray[0]);
            if (version < Structs.HppConstaints.MinumumVersion) {
                MessageBox.Show(String.Concat("You version of History++ plugin (", version.ToString(), ") is too old.", Environment.NewLine,
                    "Minimum supported version is ", Structs.HppConstaints.MinumumVersion.ToString(), Environment.NewLine,
                    "Links highlighting will be disabled"), "[xJuick] History++ version checking...", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                // Returning here leaves the lists, subclass and menu unset; initialized stays
                // false so ProcessHistoryItem never reaches them, and Dispose skips the null
                // subclass.
                this.initialized = false;
                return;
            }
            this.needRecalc = this.inRecalc = false;
            this.initialized = !lazyInit;
            this.lazyInit = lazyInit;
            this.wHandle = wHandle;
            // Subclassing starts now only when the given handle is the real log window; with lazy
            // init ProcessHistoryItem finds and subclasses it on the first item.
            if (initialized) {
                this.subclass = new Subclassing(wHandle);
                this.subclass.StartSubclassing(WndProc);
            }
            this.btns = new List<HppActionOleObject>();
            this.avatars = new List<HppAvatarObject>();
            this.cachedRects = new Dictionary<IntPtr, RichEditInfo>();
            // The click actions are read here and again by SettingsChanged, with the menu.
            this.srmmNickAction = Settings.Instance.SRMMNickAction;
            this.srmmNumberAction = Settings.Instance.SRMMNumberAction;
            this.ap = new AvatarProcessor(site);
            this.MakeContextMenu();
        }

        /// <summary>
        /// Rebuilds the menu from the current settings, one item per enabled link button, each
        /// wired to ActionMenuClick.
        /// </summary>
        private void MakeContextMenu() {
            if (this.context != null) {
                foreach (ActionMenuItem item in this.context.MenuItems) {
                    if (item.Image != null) {
                        item.Image.Dispose();
                    }
                }
                this.context.Dispose();
            }
            this.context = new ContextMenu();
            foreach (LinkButton button in Settings.Instance.SRMMLinkButtons) {
                if (button.Enabled) {
                    ActionMenuItem item = new ActionMenuItem(button);
                    item.Image = IconTable.GetActionIcon(button.IconName);
                    item.Click += new EventHandler(this.ActionMenuClick);
                    this.context.MenuItems.Add(item);
                }
            }
            // Trailing item with an empty action and the Image display type;
            // actionObject_JuickClicked uses it to show the clicked user's avatar, or hides it.
            ActionMenuItem clearItem = new ActionMenuItem(new LinkButton(string.Empty, string.Empty, false, LinkDisplayType.Image));
            this.context.MenuItems.Add(clearItem);
        }

        /// <summary>
        /// Button presses are hit-tested before the log sees them, and mouse moves are handled
        /// after the default procedure.
        /// </summary>
        public int WndProc(IntPtr hWnd, int Msg, int wParam, int lParam) {
            bool handled = false;
            switch (Msg) {
                case Win32Constaints.WM_LBUTTONDOWN:
                case Win32Constaints.WM_LBUTTONUP:
                // Double-clicks are hit-tested too, so a click on a button never reaches the log
                // as a double-click.
                case 515: { // WM_LBUTTONDBLCLK
                    for (int i = 0, n = this.btns.Count; i < n; i++) {
                        HppActionOleObject button = this.btns[i];
                        RECT buttonRect = this.cachedRects[this.btns[i].Owner].Rect;
                        // Button coordinates are relative to the button's own item, so the item
                        // top is subtracted from y; items not yet measured have an empty rect and
                        // are skipped.
                        if (!buttonRect.IsEmpty && button.HitTest(Util.LoWord(lParam), Util.HiWord(lParam) - buttonRect.Top)) {
                            if (Msg == Win32Constaints.WM_LBUTTONDOWN) {
                                button.SetLMBDownState();
                            }
                            else if (Msg == Win32Constaints.WM_LBUTTONUP) {
                                button.SetLMBUpState(hWnd, buttonRect.Top);
                            }
                            // A hit message is swallowed: CallParent is skipped and the log window
                            // never receives it.
                            handled = true;
                            // Only the first button hit takes the message.
                            break;
                        }
                    }
                    break;
                }
            }
            int returnedInt = 0;
            if (!handled) {
                // Unhandled messages go to the original window procedure, and its result is
                // returned to the caller.
                returnedInt = this.subclass.CallParent(hWnd, Msg, wParam, lParam);
            }
            switch (Msg) {
                // Painting and scrolling can move items, so positions are flagged stale.
                case 133: // WM_NCPAINT
                case Win32Constaints.WM_VSCROLL: {
                    this.needRecalc = true;
                    break;
                }
                case 512: { // WM_MOUSEMOVE
                    int x = Util.LoWord(lParam);
                    int y = Util.HiWord(lParam);
                    // Rectangles are re-measured at most once per batch of painting, scrolling or
                    // new items, on the first mouse move after them.
                    if (this.needRecalc) {
                        this.RecalcRects();
                        this.needRecalc = false;
                    }
                    for (int i = 0, n = this.btns.Count; i < n; i++) {
                        HppActionOleObject button = this.btns[i];
                        RECT buttonRect = this.cachedRects[this.btns[i].Owner].Rect;
                        if (!buttonRect.IsEmpty) {
                            // Each button gets the move so it can update its hover state, again
                            // with y made relative to its item.
                            button.MouseMoving(x, y - buttonRect.Top);
                        }
                    }
                    // Bit 8 of wParam is MK_CONTROL, so the preview shows only while Ctrl is held
                    // and the setting is on.
                    if ((wParam & 8) == 8 && Settings.Instance.ShowPreview) {
                        foreach (KeyValuePair<IntPtr, RichEditInfo> rect in this.cachedRects) {
                            // Finds the item whose rectangle holds the cursor vertically; the
                            // cursor is then made relative to that item before the character
                            // lookup.
                            if (!rect.Value.Rect.IsEmpty && y > rect.Value.Rect.Top && y < rect.Value.Rect.Bottom) {
                                string imageLink = this.GetCurrentURL(x - rect.Value.Rect.Left, y - rect.Value.Rect.Top, RichEditHelpers.GetIText(rect.Key), rect.Key);
                                if (!String.IsNullOrEmpty(imageLink)) {
                                    POINT position = new POINT(x, y);
                                    WinApi.ClientToScreen(this.wHandle, ref position);
                                    // The preview opens 10 pixels below the cursor in screen
                                    // coordinates.
                                    ImagePreview.Show(position.X, position.Y + 10, imageLink);
                                }
                                else {
                                    ImagePreview.Hide();
                                }
                                // Only one item can hold the cursor, so the search stops at the
                                // first match.
                                break;
                            }
                        }
                    }
                    else {
                        ImagePreview.Hide();
                    }
                    break;
                }
            }
            return returnedInt;
        }

        /// <summary>
        /// Rebuilds the menu so enabled buttons and icons follow the new settings.
        /// </summary>
        public void SettingsChanged() {
            this.srmmNickAction = Settings.Instance.SRMMNickAction;
            this.srmmNumberAction = Settings.Instance.SRMMNumberAction;
            this.MakeContextMenu();
        }
        public void Update() {
        }
        public void ShowThreads() {
        }
        public void Avatars() {
        }

        /// <summary>
        /// Drops the buttons and avatars owned by one rich edit, used before that item's content is
        /// processed again. Fresh lists are built rather than removing in place.
        /// </summary>
        private void ClearButtons(IntPtr oldOwner) {
            List<HppActionOleObject> newBtns = new List<HppActionOleObject>();
            for (int i = 0, n = this.btns.Count; i < n; i++) {
                if (this.btns[i].Owner != oldOwner) {
                    newBtns.Add(this.btns[i]);
                }
            }
            this.btns = newBtns;
            List<HppAvatarObject> newAvatars = new List<HppAvatarObject>();
            for (int i = 0, n = this.avatars.Count; i < n; i++) {
                if (this.avatars[i].Owner != oldOwner) {
                    newAvatars.Add(this.avatars[i]);
                }
            }
            this.avatars = newAvatars;
        }

        /// <summary>
        /// Re-measures every known item, repositions its objects, refreshes avatar backgrounds and
        /// swaps in the new cache at the end.
        /// </summary>
        private void RecalcRects() {
            this.inRecalc = true;
            Dictionary<IntPtr, RichEditInfo> newCachedRects = new Dictionary<IntPtr, RichEditInfo>();
            foreach (KeyValuePair<IntPtr, RichEditInfo> rect in this.cachedRects) {
                IntPtr handle = rect.Key;
                RichEditInfo reInfo = RichEditHelpers.GetRichEditInfo(handle, this.wHandle);
                RECT newRect = reInfo.Rect;
                newCachedRects.Add(handle, reInfo);
                // An item whose top or bottom is positive is repositioned; items with both values
                // zero or below are skipped.
                if (newRect.Top > 0) {
                    this.SetActionObjectPosition(handle, true);
                }
                else if (newRect.Bottom > 0) {
                    this.SetActionObjectPosition(handle, true);
                }
            }
            for (int i = 0, n = this.avatars.Count; i < n; i++) {
                // Each avatar takes its item's background colour, so every avatar Owner must be
                // present in the new cache.
                this.avatars[i].BgColor = newCachedRects[this.avatars[i].Owner].BgColor;
            }
            this.cachedRects = newCachedRects;
            this.inRecalc = false;
        }

        /// <summary>
        /// Called for each rendered history item with its own small rich edit handle.
        /// </summary>
        public void ProcessHistoryItem(IntPtr smallHandle, ItemRenderDetails ird) {
            if (lazyInit) {
                LogHandler log;
                // The real log window is looked up once, from the first item's contact. lazyInit
                // is cleared even when nothing is found, leaving initialized false and every later
                // item ignored.
                this.wHandle = LogWindow.FindRealLogWindow(wHandle, Settings.CurrentLog, ird.hContact, out log);
                if (this.wHandle != IntPtr.Zero) {
                    this.subclass = new Subclassing(wHandle);
                    this.subclass.StartSubclassing(WndProc);
                    this.initialized = true;
                }
                lazyInit = false;
            }
            if (!this.initialized) {
                return;
            }
            IRichEditOle richOle = RichEditHelpers.SendMessage(smallHandle, REConstants.EM_GETOLEINTERFACE, 0);
            ITextDocument doc = RichEditHelpers.GetIText(smallHandle);
            // Outside a recalculation, a handle seen before is being re-rendered: its old buttons
            // are dropped, and its entry is reset to Empty until the next RecalcRects measures it.
            if (!this.inRecalc) {
                if (this.cachedRects.ContainsKey(smallHandle)) {
                    this.ClearButtons(smallHandle);
                }
                // The entry must exist before Routine adds buttons, because WndProc looks up each
                // button's Owner in this dictionary.
                this.cachedRects[smallHandle] = RichEditInfo.Empty;
            }
            if (doc != null) {
                this.Routine(doc, richOle, smallHandle);
            }
            // New objects have no position yet, so the next mouse move re-measures.
            this.needRecalc = true;
        }

        /// <summary>
        /// Reads the whole text; a null or empty result becomes string.Empty so the regex calls
        /// never receive null.
        /// </summary>
        private string GetRichEditText(ITextDocument richEdit) {
            string result = richEdit.Range(0, Int32.MaxValue).Text;
            if (String.IsNullOrEmpty(result)) {
                return string.Empty;
            }
            return result;
        }
        /// <summary>
        /// Turns post numbers, JIDs and nicknames in one item into button objects, then adds
        /// avatars. The text is re-read after every insertion, because each insertion changes the
        /// content that later positions are searched in.
        /// </summary>
        private void Routine(ITextDocument richEdit, IRichEditOle ole, IntPtr handle) {
            string wholeText = this.GetRichEditText(richEdit);
            bool isReadOnly = false;
            // The control is made writable so objects can be inserted, and made read-only again at
            // the end.
            if ((WinApi.GetWindowLong(handle, WinApi.GWL_STYLE) & REConstants.ES_READONLY) != 0) {
                isReadOnly = true;
                WinApi.SendMessage(handle, REConstants.EM_SETREADONLY, 0, 0);
            }
            // Display updates stay suspended until Unfreeze after all three passes.
            richEdit.Freeze();
            Match match = this.site.NumRegex.Match(wholeText);
            while (match.Success) {
                string whole = match.Groups["full"].Value;
                // A non-empty cmnt group marks a comment reference; otherwise the match is a post.
                ActionWordType actionType = String.IsNullOrEmpty(match.Groups["cmnt"].Value) ?
                        ActionWordType.Post : ActionWordType.Comments;
                // The position is the first occurrence of the matched text in the current text,
                // not the match index in the text the regex first scanned.
                int start = wholeText.IndexOf(whole);
                bool process = true;
                // Matches shorter than 3 characters are never turned into buttons.
                if (whole.Length < 3) {
                    process = false;
                }
                // For 3 or 4 character matches, for example a 3-character "#12", the format of the
                // first character is read; if it already carries link formatting the match is left
                // as text.
                if (process && whole.Length < 5) {
                    richEdit.Selection.Start = start;
                    richEdit.Selection.End = start + 1;
                    CHARFORMAT2_STRUCT charFormat = new CHARFORMAT2_STRUCT();
                    charFormat.cbSize = (uint) Marshal.SizeOf(charFormat);
                    // The face name array has to exist before StructureToPtr marshals the struct
                    // into native memory.
                    charFormat.szFaceName = new char[REConstants.LF_FACESIZE];
                    IntPtr wParam = new IntPtr(REConstants.SCF_SELECTION);
                    IntPtr lParam =
                        Marshal.AllocCoTaskMem(Marshal.SizeOf(charFormat));
                    Marshal.StructureToPtr(charFormat, lParam, false);
                    WinApi.SendMessage(handle, REConstants.EM_GETCHARFORMAT, wParam, lParam);
                    charFormat = (CHARFORMAT2_STRUCT) Marshal.
                        PtrToStructure(lParam, typeof(CHARFORMAT2_STRUCT));
                    if ((charFormat.dwMask & REConstants.CFM_LINK) == REConstants.CFM_LINK &&
                        (charFormat.dwEffects & REConstants.CFE_LINK) == REConstants.CFE_LINK) {
                        process = false;
                    }
                    // The native buffer is freed on the path shown, after the format has been
                    // copied back.
                    Marshal.FreeCoTaskMem(lParam);
                }
                if (process) {
                    this.AddActionObject(richEdit, ole, handle, start, whole, actionType);
                    // The button now occupies the word's place, so the text is refreshed before
                    // the next IndexOf.
                    wholeText = this.GetRichEditText(richEdit);
                }
                // NextMatch still walks the matches found in the text first scanned, not in the
                // refreshed text.
                match = match.NextMatch();
            }
            // JID matches become nickname buttons with the default object type. Each button stands
            // for its whole word as one character, so later matches move back by the length of
            // each earlier word less one.
            match = Regexps.JidRegEx.Match(wholeText);
            int shift = 0;
            while (match.Success) {
                string text = match.Groups["name"].Value;
                this.AddActionObject(richEdit, ole, handle, match.Groups["name"].Index - shift, text, ActionWordType.Nick);
                shift += text.Length - 1;
                wholeText = this.GetRichEditText(richEdit);
                match = match.NextMatch();
            }
            match = this.site.NameRegex.Match(wholeText);
            while (match.Success) {
                string name = match.Groups["name"].Value;
                // A non-empty isFirst group makes a FirstNick button, the only kind ShowAvatars
                // places an avatar beside.
                ActionObjectType type = String.IsNullOrEmpty(match.Groups["isFirst"].Value) ?
                        ActionObjectType.Default : ActionObjectType.FirstNick;
                this.AddActionObject(richEdit, ole, handle, wholeText.IndexOf(name), name, ActionWordType.Nick, type);
                wholeText = this.GetRichEditText(richEdit);
                match = match.NextMatch();
            }
            richEdit.Unfreeze();
            if (Settings.Instance.ShowAvatars) {
                this.ShowAvatars(richEdit, ole, handle);
            }
            if (isReadOnly) {
                WinApi.SendMessage(handle, REConstants.EM_SETREADONLY, 1, 0);
            }
        }

        /// <summary>
        /// Inserts an avatar object followed by a space at the position of each FirstNick button
        /// that has none yet, then flags positions as stale.
        /// </summary>
        private void ShowAvatars(ITextDocument richEdit, IRichEditOle richEditOle, IntPtr owner) {
            List<KeyValuePair<string, int>> positions = new List<KeyValuePair<string, int>>();
            for (int i = 0, n = richEditOle.GetObjectCount(); i < n; i++) {
                REOBJECT objInfo = new REOBJECT();
                if (richEditOle.GetObject(i, objInfo, GETOBJECTOPTIONS.REO_GETOBJ_POLEOBJ) == 0) {
                    if (objInfo.clsid == HppActionOleObject.Guid) {
                        IntPtr native;
                        Marshal.QueryInterface(objInfo.poleobj, ref IID_IOleObject, out native);
                        IActionOleObject aoleObj = (IActionOleObject) Marshal.GetTypedObjectForIUnknown(
                            native, typeof(IActionOleObject));
                        Marshal.Release(native);
                        // IsTailObjectSet marks buttons that already have an avatar, so running
                        // this again adds no duplicates.
                        if (!aoleObj.IsTailObjectSet && aoleObj.ObjectType == ActionObjectType.FirstNick) {
                            // The first character of the nickname is dropped to form the avatar
                            // key. Adding positions.Count is half of the shift caused by earlier
                            // insertions; shift adds the other half, since each insertion adds two
                            // characters. Buttons at 10 and 30 are stored as 10 and 31, then
                            // inserted at 10 and 32.
                            positions.Add(new KeyValuePair<string, int>(aoleObj.Text.Substring(1), objInfo.cp + positions.Count));
                            aoleObj.IsTailObjectSet = true;
                        }
                    }
                    Marshal.Release(objInfo.poleobj);
                }
            }
            int shift = 0;
            foreach (KeyValuePair<string, int> position in positions) {
                int start = shift + position.Value;
                richEdit.Selection.Start = start;
                richEdit.Selection.End = start;
                HppAvatarObject avatar = new HppAvatarObject(owner, this.wHandle, this.ap, position.Key);
                this.avatars.Add(avatar);
                RichEditHelpers.InsertControl(richEditOle, avatar);
                // A space follows each avatar, and DeleteAvatars removes the avatar together with
                // it.
                richEdit.Range(start + 1, start + 1).Text = " ";
                shift++;
            }
            // The avatar processor runs once all avatar objects are placed.
            this.ap.Process();
            this.needRecalc = true;
        }

        /// <summary>
        /// Removes each avatar object found with the character after it, then clears the tail flag
        /// on FirstNick buttons so ShowAvatars will add avatars again. The walk runs from the last
        /// object, so a removal does not shift the indexes still to come.
        /// </summary>
        private void DeleteAvatars(ITextDocument richEdit, IRichEditOle richEditOle) {
            for (int i = richEditOle.GetObjectCount() - 1; i >= 0; i--) {
                REOBJECT objInfo = new REOBJECT();
                if (richEditOle.GetObject(i, objInfo, GETOBJECTOPTIONS.REO_GETOBJ_POLEOBJ) == 0) {
                    if (objInfo.clsid == AvatarObject.Guid) {
                        richEdit.Range(objInfo.cp, objInfo.cp + 2).Text = "";
                    }
                    Marshal.Release(objInfo.poleobj);
                }
            }
            for (int i = 0, n = this.btns.Count; i < n; i++) {
                if (this.btns[i].ObjectType == ActionObjectType.FirstNick) {
                    this.btns[i].IsTailObjectSet = false;
                }
            }
        }

        /// <summary>
        /// Inserts a button with the Default object type.
        /// </summary>
        private void AddActionObject(ITextDocument richEdit, IRichEditOle ole,
                IntPtr owner, int selStart, string fullWord, ActionWordType actionType) {
            this.AddActionObject(richEdit, ole, owner, selStart, fullWord, actionType, ActionObjectType.Default);
        }

        /// <summary>
        /// Selects the word, builds a button that copies the selection's font and colour, records
        /// it in btns under its owner, and inserts it at the selection.
        /// </summary>
        private void AddActionObject(ITextDocument richEdit, IRichEditOle ole,
                IntPtr owner, int selStart, string fullWord, ActionWordType actionType,
                ActionObjectType objectType) {
            richEdit.Selection.Start = selStart;
            richEdit.Selection.End = selStart + fullWord.Length;
            HppActionOleObject btn = new HppActionOleObject();
            btn.ObjectType = objectType;
            btn.ActionType = actionType;
            btn.Owner = owner;
            // MainHandle and Owner let the button work with both the log window and its own item
            // control.
            btn.MainHandle = this.wHandle;
            btn.Left = 0;
            btn.ActionClicked += actionObject_JuickClicked;
            btn.Font = new Font(richEdit.Selection.Font.Name,
                richEdit.Selection.Font.Size);
            // The rich edit reports colour as a Win32 COLORREF, turned into a Color here.
            btn.ForeColor = System.Drawing.ColorTranslator.FromWin32(
                richEdit.Selection.Font.ForeColor);
            btn.Text = fullWord;
            this.btns.Add(btn);
            RichEditHelpers.InsertControl(ole, btn);
        }

        /// <summary>
        /// Moves each button, and each avatar while avatars are shown, to the on-screen spot of its
        /// character position in one item, then redraws buttons when asked.
        /// </summary>
        private void SetActionObjectPosition(IntPtr owner, bool redraw) {
            IRichEditOle richOle = RichEditHelpers.SendMessage(owner, REConstants.EM_GETOLEINTERFACE, 0);
            ITextDocument doc = RichEditHelpers.GetIText(owner);
            if (doc == null) {
                return;
            }
            ITextRange range = doc.Range(0, Int32.MaxValue);
            for (int i = 0, n = richOle.GetObjectCount(); i < n; i++) {
                REOBJECT objInfo = new REOBJECT();
                if (richOle.GetObject(i, objInfo, GETOBJECTOPTIONS.REO_GETOBJ_POLEOBJ) == 0) {
                    bool isAction = objInfo.clsid == HppActionOleObject.Guid;
                    if (isAction || (Settings.Instance.ShowAvatars && objInfo.clsid == HppAvatarObject.Guid)) {
                        range.SetRange(objInfo.cp, objInfo.cp);
                        int x;
                        int y;
                        // GetPoint gives the screen point at the bottom left of the object's
                        // start, which is then turned into coordinates of the owning control.
                        range.GetPoint(REConstants.TomStart | REConstants.TA_LEFT | REConstants.TA_BOTTOM,
                            out x, out y);
                        IntPtr native;
                        Marshal.QueryInterface(objInfo.poleobj, ref IID_IOleObject, out native);
                        IActionOleObject aoleObj = (IActionOleObject) Marshal.GetTypedObjectForIUnknown(
                            native, typeof(IActionOleObject));
                        Marshal.Release(native);
                        POINT pos = new POINT(x, y);
                        WinApi.ScreenToClient(owner, ref pos);
                        aoleObj.Left = pos.X;
                        aoleObj.Bottom = pos.Y;
                        if (redraw) {
                            // Only buttons are redrawn here; Drawn is reset right after drawing.
                            if (isAction) {
                                (aoleObj as HppActionOleObject).Draw();
                                (aoleObj as HppActionOleObject).Drawn = false;
                            }
                        }
                    }
                    Marshal.Release(objInfo.poleobj);
                }
            }
        }

        /// <summary>
        /// A menu item raises JuickClicked with its prepared action and auto-send flag.
        /// </summary>
        void ActionMenuClick(object sender, EventArgs e) {
            ActionMenuItem item = (ActionMenuItem) sender;
            this.InvokeJuick(new ActionClickEvent(item.Action, item.AutoSend));
        }
        void actionObject_JuickClicked(object sender, ActionObjectClickEvent e) {
            ActionWordType actionType = e.ActionType;
            // A non-empty MenuLocation asks for the context menu; an empty one is a plain click
            // that runs the configured click action.
            if (e.MenuLocation != Point.Empty) {
                if (actionType != ActionWordType.None) {
                    for (int i = 0, n = this.context.MenuItems.Count; i < n; i++) {
                        ActionMenuItem mi = (ActionMenuItem) this.context.MenuItems[i];
                        mi.MainWord = e.ActionText;
                        // Items tied to comments, posts or nicks are hidden unless the clicked
                        // word is of that kind; items set to Always skip this filter.
                        if (mi.DisplayType != LinkDisplayType.Always) {
                            if ((mi.DisplayType == LinkDisplayType.Comments && actionType != ActionWordType.Comments) ||
                                    (mi.DisplayType == LinkDisplayType.Posts && actionType != ActionWordType.Post) ||
                                    (mi.DisplayType == LinkDisplayType.Nicks && actionType != ActionWordType.Nick)) {
                                mi.Visible = false;
                                continue;
                            }
                        }
                        if (mi.DisplayType == LinkDisplayType.Image) {
                            if (Settings.Instance.ShowContextAvatars) {
                                // The clicked word without its first character is the avatar key,
                                // as in ShowAvatars.
                                string path = this.ap.GetUserAvatar(mi.MainWord.Substring(1), null);
                                if (String.IsNullOrEmpty(path)) {
                                    // No avatar file yet: the processor is run and the item is
                                    // hidden for this opening.
                                    this.ap.Process();
                                    mi.Visible = false;
                                    continue;
                                }
                                if (mi.Image != null) {
                                    mi.Image.Dispose();
                                }
                                mi.Image = Image.FromFile(path);
                            }
                            else {
                                mi.Visible = false;
                                continue;
                            }
                        }
                        // For a comment reference the menu gets the post number as MainWord and
                        // the full reference as AdditionalWord.
                        Match match = this.site.NumRegex.Match(mi.MainWord);
                        if (match.Success && !string.IsNullOrEmpty(match.Groups["cmnt"].Value)) {
                            mi.AdditionalWord = match.Groups["full"].Value;
                            mi.MainWord = match.Groups["post"].Value;
                        }
                        mi.Visible = true;
                    }
                    this.context.Show(sender as Control, e.MenuLocation);
                }
            }
            else {
                // %NICK% or %NUMBER% in the configured action is replaced with the clicked text.
                if (actionType == ActionWordType.Nick) {
                    this.InvokeJuick(new ActionClickEvent(
                        this.srmmNickAction.Action.Replace("%NICK%", e.ActionText), this.srmmNickAction.Autosend));
                }
                else if (actionType == ActionWordType.Post || actionType == ActionWordType.Comments) {
                    this.InvokeJuick(new ActionClickEvent(
                        this.srmmNumberAction.Action.Replace("%NUMBER%", e.ActionText), this.srmmNumberAction.Autosend));
                }
            }
        }

        private string GetCurrentURL(int x, int y, ITextDocument richEdit, IntPtr handle) {
            POINTL point = new POINTL(x, y);
            // The last error is cleared first, so the check below sees only this SendMessage.
            Subclassing.SetLastError(0);
            int charPos = WinApi.SendMessage(handle, REConstants.EM_CHARFROMPOS, 0, ref point);
            switch (Marshal.GetLastWin32Error()) {
                case 0:
                // Error 6 is accepted together with 0.
                case 6: {
                    if (charPos <= 0) {
                        return null;
                    }
                    int currLine = WinApi.SendMessage(handle, REConstants.EM_EXLINEFROMCHAR, 0, charPos);
                    // absPos is the character's offset within its line, and line below is that
                    // whole line.
                    int absPos = charPos - WinApi.SendMessage(handle, REConstants.EM_LINEINDEX, currLine, 0);
                    int lineLength = WinApi.SendMessage(handle, REConstants.EM_LINELENGTH, charPos, 0);
                    string line = richEdit.Range(charPos - absPos, charPos - absPos + lineLength).Text;
                    if (string.IsNullOrEmpty(line)) {
                        return null;
                    }
                    // A point at the end of the line has no word under it.
                    if (absPos == lineLength) {
                        return null;
                    }
                    string url = string.Empty;
                    int startPos = absPos - 1;
                    int endPos = absPos - 1;
                    try {
                        while (startPos >= 0) {
                            if (line[startPos] == ' ') {
                                break;
                            }
                            startPos--;
                        }
                        startPos++;
                        if (endPos == -1) {
                            return null;
                        }
                        while ((endPos < lineLength) && (line[endPos] != ' ')) {
                            endPos++;
                        }
                        if (endPos < startPos) {
                            return null;
                        }
                        url = line.Substring(startPos, endPos - startPos).Trim();
                        if (url.IndexOf("http://") != -1) {
                            return url;
                        }
                    }
                    catch {
                        return string.Empty;
                    }
                    return string.Empty;
                }
            }
            return string.Empty;
        }

        public event EventHandler<ActionClickEvent> JuickClicked;

        private void InvokeJuick(ActionClickEvent e) {
            // The handler is copied first so the null check and call use the same delegate.
            EventHandler<ActionClickEvent> handler = this.JuickClicked;
            if (handler != null) {
                handler(this, e);
            }
        }

        #region Члены IDisposable

        /// <summary>
        /// Ends subclassing before disposal, so the log window returns to its original procedure.
        /// </summary>
        public void Dispose() {
            if (this.subclass != null) {
                this.subclass.StopSubclass();
                this.subclass.Dispose();
            }
        }

        #endregion
    }
}
