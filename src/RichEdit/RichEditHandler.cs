/*
 * Attaches to a chat window's rich edit control, subclasses its window procedure and rewrites the
 * shown text so that post numbers, jids and nicks become embedded ActionOleObject buttons,
 * optionally beside AvatarObject images. The constructor obtains the IRichEditOle and
 * ITextDocument interfaces, starts subclassing with WndProc and then runs Routine once; Routine
 * runs again whenever the window receives EM_STREAMIN or message 14423. WndProc passes
 * left-button messages to whichever button in btns is hit, repositions buttons on the next mouse
 * move after message 15 or 14423 sets needRecalc, and shows an image preview for links. Button
 * clicks come back through actionObject_JuickClicked, which either fills and shows the menu built
 * by MakeContextMenu or formats the configured nick or number command. Every resulting command
 * leaves through the JuickClicked event.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using xJuick.Core;
using xJuick.Interop;
using xJuick.Sites;
using xJuick.UI;
using xJuick.Utils;

namespace xJuick.RichEdit
{
    /// <summary>
    /// Replaces nicks and post numbers with action links.
    /// </summary>
    [Guid("1EC46826-B20F-4B93-830F-7ABC39F371CC")]
    class RichEditHandler : IMessageProcessor, IDisposable
    {
        /// <summary>
        /// Both IIDs are passed by ref to Marshal.QueryInterface, which a readonly field would not
        /// allow, so they stay plain static fields.
        /// </summary>
        static Guid IID_ITextDocument = typeof(ITextDocument).GUID;
        static Guid IID_IOleObject = typeof(IOleObject).GUID;

        #region Variables
        /// <summary>
        /// This is Window Handle (HWND) of RichEdit control.
        /// </summary>
        IntPtr wHandle;
        /// <summary>
        /// This is pointer to IRichEditOle interface (not COM object). 
        /// There we obtain info about items objects (avatars and action ones).
        /// </summary>
        IRichEditOle richEditOle;
        /// <summary>
        /// This is pointer to ITextDocument interface (not COM object).
        /// Usefull to work with richedit rtf textbox.
        /// </summary>
        ITextDocument richEdit;
        /// <summary>
        /// Used to store IRichEditOle pointer at first time when we inited instance.
        /// </summary>
        IntPtr richEditPtr = IntPtr.Zero;
        /// <summary>
        /// Used to store IRichEditOle pointer.
        /// </summary>
        IntPtr pRichEdit;
        /// <summary>
        /// Used in interop to WinAPI.
        /// </summary>
        IntPtr tmpPtr;
        /// <summary>
        /// Reference to jabber site object interface.
        /// </summary>
        ISite site = null;
        /// <summary>
        /// Object that processes avatars downloading and show places of awaiting avatars.
        /// </summary>
        AvatarProcessor ap = null;
        /// <summary>
        /// List of action buttons.
        /// </summary>
        List<ActionOleObject> btns = new List<ActionOleObject>();
        /// <summary>
        /// For SRMM window. Object stores regex match of string and action that to execute.
        /// </summary>
        SimpleWordAction srmmNickAction;
        /// <summary>
        /// For SRMM window. Object stores regex match of string and action that to execute.
        /// </summary>
        SimpleWordAction srmmNumberAction;
        /// <summary>
        /// Object thats subclasses (hooks) wndProc of our Window.
        /// </summary>
        Subclassing subclass;
        /// <summary>
        /// Context menu. Generated with settings. Has dynamic part - see code ;-)
        /// </summary>
        ContextMenu context = null;
        /// <summary>
        /// Flags that points to required update.
        /// </summary>
        bool needRecalc = false;
        #endregion

        /// <summary>
        /// wHandle must be the rich edit window; site supplies the number and nick regexes that
        /// Routine and the context menu match against.
        /// </summary>
        public RichEditHandler(ISite site, IntPtr wHandle)
        {
            pRichEdit = IntPtr.Zero;
            tmpPtr = IntPtr.Zero;
            this.site = site;
            this.wHandle = wHandle;
            string errMsg = string.Empty;

            // A pointer-sized CoTaskMem cell, zeroed first, receives the interface pointer written
            // by EM_GETOLEINTERFACE below; Dispose frees it.
            tmpPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(IntPtr)));
            Marshal.WriteIntPtr(tmpPtr, IntPtr.Zero);
            try
            {
                #region Getting pointer to IRichEditOle interface pointer
                // richEditOle is fetched here through RichEditHelpers, apart from the raw pointer
                // read into pRichEdit further down; SetActionObjectPosition, DeleteAvatars and
                // ShowAvatars enumerate embedded objects through it.
                richEditOle = RichEditHelpers.SendMessage(
                    wHandle, REConstants.EM_GETOLEINTERFACE,
                    0);
                #endregion

                #region Hooking...
                subclass = new Subclassing(wHandle);
                // From here on every message sent to wHandle, including the EM_GETOLEINTERFACE
                // below, passes through WndProc first. A nonzero result is treated as a Win32
                // error code and thrown, and the outer catch turns it into errMsg.
                int result = subclass.StartSubclassing(WndProc);
                if (result != 0)
                    throw new Exception("Epic fail of RichView subclassing." + Environment.NewLine
                        + "ErrorCode: " + result + Environment.NewLine
                        + "Message: " + new System.ComponentModel.Win32Exception(result).Message);
                #endregion

                #region And now getting a RichEdit to work
                // The code reads tmpPtr only on a nonzero return; a zero return leaves errMsg
                // empty and richEdit null, which the check below still catches.
                if (WinApi.SendMessage(wHandle,
                    REConstants.EM_GETOLEINTERFACE,
                    IntPtr.Zero,
                    tmpPtr) != 0)
                {
                    pRichEdit = Marshal.ReadIntPtr(tmpPtr);
                    if (pRichEdit != IntPtr.Zero)
                    {
                        #region Getting body
                        try
                        {
                            // The ITextDocument pointer is kept in richEditPtr so Dispose can
                            // release it; GetTypedObjectForIUnknown wraps it for managed calls.
                            Marshal.QueryInterface(pRichEdit, ref IID_ITextDocument, out richEditPtr);
                            richEdit = (ITextDocument)Marshal.GetTypedObjectForIUnknown(
                                richEditPtr,
                                typeof(ITextDocument));
                            if (richEdit == null)
                            {
                                errMsg = "Failed to get the object wrapper for the interface.";
                            }
                        }
                        catch (Exception ex)
                        {
                            errMsg = ex.Message;
                        }
                        #endregion
                    }
                    else
                    {
                        errMsg = "Failed to get the pRichEdit pointer.";
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
            }

            // Every failure path leaves richEdit null. Subclassing is stopped, the user is shown
            // errMsg and the constructor returns before the actions, avatar processor and context
            // menu are created, and before Routine runs.
            if (richEdit == null)
            {
                // WndProc works on richEdit, so the window gets its own procedure back.
                if (subclass != null)
                    subclass.StopSubclass();
                MessageBox.Show("Cant connect to SRMM's RichEdit window." + Environment.NewLine +
                    "Links highlighting will be disabled" + Environment.NewLine + Environment.NewLine + errMsg,
                    "[xJuick] SRMM init error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

            // Nick and number actions are copied here and again by SettingsChanged, which also
            // rebuilds the context menu and the avatars.
            srmmNickAction = Settings.Instance.SRMMNickAction;
            srmmNumberAction = Settings.Instance.SRMMNumberAction;
            ap = new AvatarProcessor(site);
            MakeContextMenu();
            Routine();
        }

        void MakeContextMenu()
        {
            // Each call builds a new menu from the currently enabled link buttons, replacing the
            // previous one. After them one more item with empty text and LinkDisplayType.Image is
            // always appended; actionObject_JuickClicked uses it as the slot that shows the user's
            // avatar. The previous menu and its images are disposed first.
            if (context != null)
            {
                foreach (ActionMenuItem item in context.MenuItems)
                    if (item.Image != null)
                        item.Image.Dispose();
                context.Dispose();
            }
            context = new ContextMenu();
            foreach (LinkButton it in Settings.Instance.SRMMLinkButtons)
            {
                if (!it.Enabled)
                    continue;

                ActionMenuItem item = new ActionMenuItem(it);
                item.Image = IconTable.GetActionIcon(it.IconName);
                item.Click += new EventHandler(ActionMenuClick);
                context.MenuItems.Add(item);
            }
            {
                // dummy item
                context.MenuItems.Add(new ActionMenuItem(new LinkButton(string.Empty, string.Empty, false, LinkDisplayType.Image)));
            }
        }

        #region IMessageProcessor Members

        /// <summary>
        /// Main function.
        /// </summary>
        /// <param name="hWnd">a window handle (it is our richEdit handle)</param>
        /// <param name="Msg">a message</param>
        /// <param name="wParam">it's depends on message</param>
        /// <param name="lParam">it's depends on message</param>
        /// <returns>process a message</returns>
        public int WndProc(IntPtr hWnd, int Msg, int wParam, int lParam)
        {
            #region Buttons clicks processing
            // Set when a left-button message lands on a button; such a message is then not passed
            // to the original window procedure, and WndProc returns 0 for it.
            bool callParentAdditionalPost = false;

            switch (Msg)
            {
                // For button down, up and 515 (double-click), lParam carries client coordinates in
                // its low and high words. The first button whose HitTest accepts them takes the
                // message: down sets its pressed state, up its released state, and 515 is only
                // kept from the original procedure. If no button is hit, the message goes through
                // unchanged.
                case Win32Constaints.WM_LBUTTONDOWN:
                case Win32Constaints.WM_LBUTTONUP:
                case 515:
                    // mouse handling
                    int xPos = Util.LoWord(lParam);
                    int yPos = Util.HiWord(lParam);

                    foreach (ActionOleObject it in btns)
                    {
                        if (it.HitTest(xPos, yPos))
                        {
                            if (Msg == Win32Constaints.WM_LBUTTONDOWN)
                            {
                                it.SetLMBDownState();
                            }else if (Msg == Win32Constaints.WM_LBUTTONUP)
                            {
                                it.SetLMBUpState(hWnd, int.MinValue);
                            }

                            callParentAdditionalPost = true;
                            break;
                        }
                    }

                break;
            }

            int retVal = 0;

            // The original procedure runs before the handling below, so the control has already
            // processed the message when Routine or the repositioning reads its state.
            if (!callParentAdditionalPost)
                retVal = subclass.CallParent(hWnd, Msg, wParam, lParam);
            #endregion
            switch (Msg)
            {
                // Button positions are recomputed lazily, on the first mouse move after message 15
                // or 14423 set needRecalc, instead of on every such message.
                case 512:
                    if (needRecalc)
                    {
                         // recalc action objects positions after changing.
                         SetActionObjectPosition();
                         needRecalc = false;
                    }

                    // Links handling
                    int xPos = Util.LoWord(lParam);
                    int yPos = Util.HiWord(lParam);
                    // fireing actions
                    for (int i = 0, count = btns.Count; i < count; i++)
                    {
                        btns[i].MouseMoving(xPos, yPos);
                    }

                    // The preview appears only while bit 0x8 of wParam is set and ShowPreview is
                    // on; in every other case, including no link under the cursor,
                    // ImagePreview.Hide is called. The point is converted to screen coordinates
                    // and the preview placed 10 pixels below the cursor.
                    if ((wParam & 0x8) == 0x8 && Settings.Instance.ShowPreview)
                    {
                        string url = GetCurrentURL(xPos, yPos);
                        if (!string.IsNullOrEmpty(url))
                        {
                            POINT coord = new POINT(xPos, yPos);
                            WinApi.ClientToScreen(wHandle, ref coord);
                            ImagePreview.Show(coord.X, coord.Y + 10, url);
                        }
                        else
                        {
                            ImagePreview.Hide();
                        }
                    }
                    else
                    {
                        ImagePreview.Hide();
                    }
                break;

                case REConstants.EM_STREAMIN:
                    // update links highlighting for RichView
                    Routine();
                break;

                case BuiltIn.WM_SETTEXT:
                    // lParam is read as a pointer to an ANSI string; when that text is null or
                    // empty the button list is emptied, dropping the buttons of the old content.
                    string newMessage = Marshal.PtrToStringAnsi(new IntPtr(lParam));
                    if (string.IsNullOrEmpty(newMessage))
                    {
                        btns.Clear();
                    }
                break;

                case 15:
                    needRecalc = true;
                break;

                // Besides other senders, DeleteAvatars sends this message to the window itself, so
                // links are rebuilt and positions recalculated after avatars are removed.
                case 14423:
                    Routine();
                    needRecalc = true;
                break;
            }

            return retVal;
        }


        /// <summary>
        /// Rebuilds the menu from current settings, then adds or removes avatars to match
        /// ShowAvatars.
        /// </summary>
        public void SettingsChanged()
        {
            srmmNickAction = Settings.Instance.SRMMNickAction;
            srmmNumberAction = Settings.Instance.SRMMNumberAction;
            MakeContextMenu();
            Avatars();
        }

        public void Update()
        {
        }

        public void ShowThreads()
        {
        }

        public void Avatars()
        {
            // unlock read-only editor for changing.
            bool isReadOnly = (WinApi.GetWindowLong(wHandle, WinApi.GWL_STYLE) & REConstants.ES_READONLY) != 0;

            // The ES_READONLY bit of the window style is tested as the read-only flag; editing needs
            // it cleared through EM_SETREADONLY, and it is set again at the end only if it was set
            // on entry.
            if (isReadOnly)
                WinApi.SendMessage(wHandle, REConstants.EM_SETREADONLY, 0, 0);

            if (!Settings.Instance.ShowAvatars)
            {
                DeleteAvatars();
            }
            else
            {
                ShowAvatars();
            }

            if (isReadOnly)
                WinApi.SendMessage(wHandle, REConstants.EM_SETREADONLY, 1, 0);
        }
        #endregion

        private void SetActionObjectPosition()
        {
            // One range spanning the whole document is reused, collapsed onto each object's
            // character position in turn.
            ITextRange range = richEdit.Range(0, int.MaxValue);

            for (int i = 0, count = richEditOle.GetObjectCount(); i < count; i++)
            {
                REOBJECT reobject = new REOBJECT();

                // Objects are enumerated by index; GetObject with REO_GETOBJ_POLEOBJ fills
                // reobject.poleobj, and a return of 0 is taken as success. Only objects whose
                // clsid equals ActionOleObject.Guid are moved; avatars are skipped.
                if (richEditOle.GetObject(i, reobject, GETOBJECTOPTIONS.REO_GETOBJ_POLEOBJ) == 0)
                {
                    if (reobject.clsid == ActionOleObject.Guid)
                    {
                        range.SetRange(reobject.cp, reobject.cp);
                        int x, y;
                        // GetPoint gives screen coordinates of the bottom-left of the character
                        // position holding the object; ScreenToClient turns them into the client
                        // coordinates that mouse messages carry in lParam.
                        range.GetPoint(REConstants.TomStart | REConstants.TA_LEFT | REConstants.TA_BOTTOM, out x, out y);
                        IntPtr ptr;
                        // The COM object is reached through IOleObject and cast to
                        // IActionOleObject so its Left and Bottom can be set directly.
                        Marshal.QueryInterface(reobject.poleobj, ref IID_IOleObject, out ptr);
                        IActionOleObject aObject = (IActionOleObject)
                              Marshal.GetTypedObjectForIUnknown(
                              ptr,
                              typeof(IActionOleObject));
                        Marshal.Release(ptr);

                        POINT point = new POINT(x, y);
                        WinApi.ScreenToClient(wHandle, ref point);
                        aObject.Left = point.X;
                        aObject.Bottom = point.Y;
                    }
                    Marshal.Release(reobject.poleobj);
                }
            }
        }

        void Routine()
        {
            // check for readonly - this is hell of simple incoming message window.
            bool isReadOnly = (WinApi.GetWindowLong(wHandle, WinApi.GWL_STYLE) & REConstants.ES_READONLY) != 0;

            // Same read-only handling as Avatars; the flag is restored only after the avatars have
            // been shown too.
            if (isReadOnly)
                WinApi.SendMessage(wHandle, REConstants.EM_SETREADONLY, 0, 0);

            // Display updates are suspended for the three scanning passes and resumed by the
            // Unfreeze after them.
            richEdit.Freeze();
            string body = richEdit.Range(0, int.MaxValue).Text;

            // Matches numbers first
            Match m = site.NumRegex.Match(body);
            // Numbers are matched first, then jids, then site nicks. Within each pass the matches
            // come from the text the regex ran on, while body is re-read after each insertion so
            // that IndexOf, in the number and nick passes, searches the current document.
            while (m.Success)
            {
                string fullWord = m.Groups["full"].Value;
                // A non-empty cmnt group marks a comment reference, otherwise a post.
                ActionWordType actionType = string.IsNullOrEmpty(m.Groups["cmnt"].Value) ?
                    ActionWordType.Post : ActionWordType.Comments;

                // The position used is the first occurrence of the matched word in the current
                // text, not the match index.
                int selStart = body.IndexOf(fullWord);
                bool doAction = true;

                // Matches shorter than 3 characters are never turned into buttons; those of 3 or 4
                // characters are first checked for an existing link, and those of 5 or more are
                // converted without the check. For example, a 4-character match whose first
                // character already has CFE_LINK is left as it is.
                if (fullWord.Length < 3)
                    doAction = false;

                if (doAction && fullWord.Length < 5)
                {
                    // Only the first character is selected, because EM_GETCHARFORMAT with
                    // SCF_SELECTION reports the format of the selection.
                    richEdit.Selection.Start = selStart;
                    richEdit.Selection.End = selStart + 1;

                    // test if we already have link here
                    CHARFORMAT2_STRUCT cf2 = new CHARFORMAT2_STRUCT();
                    cf2.cbSize = (uint)Marshal.SizeOf(cf2);
                    cf2.szFaceName = new char[REConstants.LF_FACESIZE]; // Must create a buffer to receive the font name.

                    IntPtr wParamPtr = new IntPtr(REConstants.SCF_SELECTION);
                    // The structure is copied to unmanaged memory, filled by the control, copied
                    // back and then freed. A character counts as a link only when CFM_LINK is in
                    // the mask and CFE_LINK in the effects.
                    IntPtr pStructure = Marshal.AllocCoTaskMem(Marshal.SizeOf(cf2));
                    Marshal.StructureToPtr(cf2, pStructure, false);
                    WinApi.SendMessage(wHandle, REConstants.EM_GETCHARFORMAT, wParamPtr, pStructure);
                    cf2 = (CHARFORMAT2_STRUCT)Marshal.PtrToStructure(pStructure, typeof(CHARFORMAT2_STRUCT));

                    // check for action isn't a link already
                    if ((cf2.dwMask & REConstants.CFM_LINK) == REConstants.CFM_LINK &&
                        (cf2.dwEffects & REConstants.CFE_LINK) == REConstants.CFE_LINK)
                        doAction = false;
                    Marshal.FreeCoTaskMem(pStructure);
                }

                if (doAction)
                {
                    AddActionObject(selStart, fullWord, actionType);
                    body = richEdit.Range(0, int.MaxValue).Text;
                }
                m = m.NextMatch();
            }
            // Matches jid
            m = Regexps.JidRegEx.Match(body);
            // Each inserted button stands for its whole word as one character, so later matches
            // move back by the length of each earlier word less one.
            int shift = 0;
            while (m.Success)
            {
                // Each jid's name group becomes a nick button, with no length or link check.
                string fullWord = m.Groups["name"].Value;

                AddActionObject(m.Groups["name"].Index - shift, fullWord, ActionWordType.Nick);
                shift += fullWord.Length - 1;
                body = richEdit.Range(0, int.MaxValue).Text;
                m = m.NextMatch();
            }

            m = site.NameRegex.Match(body);
            while (m.Success)
            {
                string fullWord = m.Groups["name"].Value;
                // A non-empty isFirst group makes the button a FirstNick, the only type
                // ShowAvatars places an avatar beside.
                ActionObjectType controlType = string.IsNullOrEmpty(m.Groups["isFirst"].Value) ?
                    ActionObjectType.Default : ActionObjectType.FirstNick;

                AddActionObject(body.IndexOf(fullWord), fullWord, ActionWordType.Nick, controlType);
                body = richEdit.Range(0, int.MaxValue).Text;
                m = m.NextMatch();
            }

            richEdit.Unfreeze();

            // Avatars are added after Unfreeze; ShowAvatars freezes the document again itself.
            if (Settings.Instance.ShowAvatars)
            {
                ShowAvatars();
            }

            if (isReadOnly)
                WinApi.SendMessage(wHandle, REConstants.EM_SETREADONLY, 1, 0);
        }

        private void DeleteAvatars()
        {
            richEdit.Freeze();
            // Each AvatarObject is removed together with the next character, the space ShowAvatars
            // writes after it, so cp to cp + 2 is cleared. The walk runs from the last object, so
            // a removal does not shift the indexes still to come.
            for (int i = richEditOle.GetObjectCount() - 1; i >= 0; i--)
            {
                REOBJECT reobject = new REOBJECT();
                if (richEditOle.GetObject(i, reobject, GETOBJECTOPTIONS.REO_GETOBJ_POLEOBJ) == 0)
                {
                    if (reobject.clsid == AvatarObject.Guid)
                    {
                        richEdit.Range(reobject.cp, reobject.cp + 2).Text = "";
                    }
                    Marshal.Release(reobject.poleobj);
                }
            }

            // Resetting IsTailObjectSet on FirstNick buttons lets a later ShowAvatars give them
            // avatars again.
            for (int i = 0, count = btns.Count; i < count; i++)
            {
                // first nicks can get an avatar again.
                if (btns[i].ObjectType == ActionObjectType.FirstNick)
                {
                    btns[i].IsTailObjectSet = false;
                }
            }
            // After unfreezing, message 14423 is sent to this window, and WndProc answers it by
            // running Routine and scheduling a position update.
            richEdit.Unfreeze();
            // we're screwed up logic, so felling free to update a window.
            WinApi.SendMessage(wHandle, 14423, 0, 0);
        }

        private void ShowAvatars()
        {
            richEdit.Freeze();
            // Positions are collected in a first loop over the embedded objects and avatars are
            // inserted in a second loop.
            List<KeyValuePair<string, int>> nicks = new List<KeyValuePair<string,int>>();
            for (int i = 0, count = richEditOle.GetObjectCount(); i < count; i++)
            {
                REOBJECT reobject = new REOBJECT();
                if (richEditOle.GetObject(i, reobject, GETOBJECTOPTIONS.REO_GETOBJ_POLEOBJ) == 0)
                {
                    if (reobject.clsid == ActionOleObject.Guid)
                    {
                        IntPtr ptr;
                        Marshal.QueryInterface(reobject.poleobj, ref IID_IOleObject, out ptr);
                        IActionOleObject aObject = (IActionOleObject)
                              Marshal.GetTypedObjectForIUnknown(
                              ptr,
                              typeof(IActionOleObject));
                        Marshal.Release(ptr);

                        // Only FirstNick buttons without an avatar qualify; setting
                        // IsTailObjectSet keeps the next Routine from adding a second one. The
                        // stored text drops the first character of the button text.
                        if (!aObject.IsTailObjectSet && aObject.ObjectType == ActionObjectType.FirstNick)
                        {
                            WinApi.SendMessage(wHandle, REConstants.EM_EXLINEFROMCHAR, 0, reobject.cp);
                            // strip first guid char and works with string
                            nicks.Add(
                                    new KeyValuePair<string, int>(aObject.Text.Substring(1), reobject.cp + nicks.Count)
                                );
                            aObject.IsTailObjectSet = true;
                        }
                    }
                    Marshal.Release(reobject.poleobj);
                }
            }

            // Each avatar plus its trailing space adds two characters before every later nick. The
            // stored position already adds the nick's index once and shift adds it again, so the
            // k-th nick is reached at cp + 2k. For example, nicks at 10 and 40: the first avatar
            // goes in at 10 and its space at 11, moving the second nick to 42, which is 40 + 1
            // stored plus shift 1.
            int shift = 0;
            foreach (var nick in nicks)
            {
                int selStart = shift + nick.Value;

                richEdit.Selection.Start = selStart;
                richEdit.Selection.End = selStart;

                // get default background
                Color clr = richEdit.Selection.Font.BackColor != REConstants.ErrTransparentConst ?
                        ColorTranslator.FromWin32(richEdit.Selection.Font.BackColor) :
                        LogWindow.SRMMBackColor;
                // The avatar's background is the back color at the caret, or
                // LogWindow.SRMMBackColor when the font reports ErrTransparentConst; the object is
                // inserted with the selection collapsed at selStart, and a space is written right
                // after it.
                RichEditHelpers.InsertControl(
                    richEditOle, new AvatarObject(ap, nick.Key, clr));

                richEdit.Range(selStart + 1, selStart + 1).Text = " ";

                shift++;
            }

            // ap.Process is called once, after every avatar has been requested.
            ap.Process();
            richEdit.Unfreeze();
        }

        void ActionMenuClick(object sender, EventArgs e)
        {
            // Action and AutoSend are read from the clicked item and raised through JuickClicked.
            ActionMenuItem menu = (ActionMenuItem)sender;
            InvokeJuick(new ActionClickEvent(menu.Action, menu.AutoSend));
        }

        void actionObject_JuickClicked(object sender, ActionObjectClickEvent e)
        {
            ActionWordType actionType = e.ActionType;
            // A non-empty MenuLocation asks for the context menu; an empty one is a plain click
            // that runs the configured nick or number action.
            if (e.MenuLocation != Point.Empty)
            {
                // show context menu
                if (actionType == ActionWordType.None)
                    return;

                // Every item is reconfigured on each show: MainWord is reset to the clicked text
                // and visibility decided anew, so values from the previous show do not carry over.
                for (int i = 0, count = context.MenuItems.Count; i < count; i++)
                {
                    ActionMenuItem item = (ActionMenuItem)context.MenuItems[i];
                    item.MainWord = e.ActionText;

                    // Items limited to Comments, Posts or Nicks are hidden unless the clicked word
                    // has that type; Always and Image items pass this filter.
                    if (item.DisplayType != LinkDisplayType.Always)
                    {
                        if ((item.DisplayType == LinkDisplayType.Comments && actionType != ActionWordType.Comments) ||
                            (item.DisplayType == LinkDisplayType.Posts && actionType != ActionWordType.Post) ||
                            (item.DisplayType == LinkDisplayType.Nicks && actionType != ActionWordType.Nick))
                        {
                            item.Visible = false;
                            continue;
                        }
                    }

                    // The Image item shows the avatar file GetUserAvatar returns, looked up
                    // without the first character of MainWord, only when ShowContextAvatars is on.
                    // With no file it is hidden and ap.Process is called; with the setting off it
                    // is simply hidden.
                    if (item.DisplayType == LinkDisplayType.Image)
                    {
                        if (Settings.Instance.ShowContextAvatars)
                        {
                            string fileName = ap.GetUserAvatar(item.MainWord.Substring(1), null);

                            if (string.IsNullOrEmpty(fileName))
                            {
                                ap.Process();
                                item.Visible = false;
                                continue;
                            }

                            if (item.Image != null)
                                item.Image.Dispose();
                            item.Image = Image.FromFile(fileName);
                        }
                        else
                        {
                            item.Visible = false;
                            continue;
                        }
                    }

                    // For a comment reference the item gets the whole match as AdditionalWord and
                    // the post group as MainWord.
                    Match m = site.NumRegex.Match(item.MainWord);
                    if (m.Success && !string.IsNullOrEmpty(m.Groups["cmnt"].Value))
                    {
                        item.AdditionalWord = m.Groups["full"].Value;
                        item.MainWord = m.Groups["post"].Value;
                    }

                    item.Visible = true;
                }

                // The menu opens at MenuLocation relative to the sender taken as a Control.
                context.Show(sender as Control, e.MenuLocation);
            }
            else
            {
                // Words of type None do nothing on a plain click either. %NICK% or %NUMBER% in the
                // configured action is replaced with the clicked text before JuickClicked is
                // raised.
                if (actionType == ActionWordType.Nick)
                {
                    InvokeJuick(new ActionClickEvent(
                        srmmNickAction.Action.Replace("%NICK%", e.ActionText),
                        srmmNickAction.Autosend));
                }
                else if (actionType == ActionWordType.Post || actionType == ActionWordType.Comments)
                {
                    InvokeJuick(new ActionClickEvent(
                        srmmNumberAction.Action.Replace("%NUMBER%", e.ActionText),
                        srmmNumberAction.Autosend));
                }
            }
        }

        void AddActionObject(int selStart, string fullWord, ActionWordType actionType)
        {
            AddActionObject(selStart, fullWord, actionType, ActionObjectType.Default);
        }

        void AddActionObject(int selStart, string fullWord, ActionWordType actionType, ActionObjectType objectType)
        {
            // The word is selected so its font can be copied and so InsertControl is called with
            // the selection covering it.
            richEdit.Selection.Start = selStart;
            richEdit.Selection.End = selStart + fullWord.Length;

            ActionOleObject btn = new ActionOleObject();
            btn.ObjectType = objectType;
            btn.ActionType = actionType;
            btn.ActionClicked += new EventHandler<ActionObjectClickEvent>(actionObject_JuickClicked);
            ITextFont font = richEdit.Selection.Font;
            // Back color comes from the word's font unless it is ErrTransparentConst, in which
            // case LogWindow.SRMMBackColor is used; font name, size and fore color are copied too.
            btn.BgColor = font.BackColor != REConstants.ErrTransparentConst ?
                        ColorTranslator.FromWin32(font.BackColor) :
                        LogWindow.SRMMBackColor;
            btn.Font = new Font(font.Name, font.Size);
            btn.ForeColor = ColorTranslator.FromWin32(font.ForeColor);
            btn.Text = fullWord;
            // Every button is tracked in btns for the hit tests and mouse moves in WndProc, and
            // its clicks go to actionObject_JuickClicked.
            btns.Add(btn);
            RichEditHelpers.InsertControl(richEditOle, btn);
        }

        string GetCurrentURL(int x, int y)
        {
            POINTL point = new POINTL(x, y);

            // The last error is cleared before EM_CHARFROMPOS and read right after it; only codes
            // 0 and 6 let the lookup go on, and any other code gives an empty string.
            Subclassing.SetLastError(0);
            int charPos = WinApi.SendMessage(wHandle, REConstants.EM_CHARFROMPOS, 0, ref point);
            int lastError = Marshal.GetLastWin32Error();

            switch (lastError)
            {
                case 0:
                case 6:
                // A character position of 0 or below gives null.
                if (charPos <= 0)
                    return null;

                {
                    // absPos is the cursor's column within its line: charPos minus the index of
                    // the first character of that line.
                    int currLine = WinApi.SendMessage(wHandle, REConstants.EM_EXLINEFROMCHAR, 0, charPos);
                    int absPos = charPos - WinApi.SendMessage(wHandle, REConstants.EM_LINEINDEX, currLine, 0);
                    int lineLength = WinApi.SendMessage(wHandle, REConstants.EM_LINELENGTH, charPos, 0);

                    string line = richEdit.Range(charPos - absPos, charPos - absPos + lineLength).Text;
                    if (string.IsNullOrEmpty(line))
                        return null;

                    // A cursor at the end of the line gives null.
                    if (absPos == lineLength) // no url under cursor
                        return null;

                    string url = string.Empty;

                    int startPos = absPos - 1; // one space before word
                    int endPos = absPos - 1; // start
                    try
                    {
                        // get url start
                        while (startPos >= 0 && line[startPos] != ' ')
                            startPos--;
                        startPos++;

                        if (endPos == -1)
                            return null;

                        while (endPos < lineLength && line[endPos] != ' ')
                            endPos++;

                        if (endPos < startPos)
                            return null;

                        url = line.Substring(startPos, endPos - startPos).Trim();

                        if (url.IndexOf("http://") != -1)
                            return url;
                    }
                    catch
                    {
                        return string.Empty;
                    }
                }
                return string.Empty;
            }

            return string.Empty;
        }

        #region JuickClicked delegate
        /// <summary>
        /// Handlers are stored in juickClicked; add and remove are synchronized on the instance.
        /// </summary>
        EventHandler<ActionClickEvent> juickClicked = null;
        public event EventHandler<ActionClickEvent> JuickClicked
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { juickClicked += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { juickClicked -= value; }
        }

        public void InvokeJuick(ActionClickEvent e)
        {
            // Copying to a local before the null check keeps a concurrent removal from nulling the
            // delegate between the check and the call.
            EventHandler<ActionClickEvent> handler = juickClicked;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // Each raw COM pointer is released and zeroed, so a second Dispose skips it; tmpPtr is
            // freed the same way.
            if (pRichEdit != IntPtr.Zero)
            {
                Marshal.Release(pRichEdit);
                pRichEdit = IntPtr.Zero;
            }

            if (tmpPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(tmpPtr);
                tmpPtr = IntPtr.Zero;
            }

            if (richEditPtr != IntPtr.Zero)
            {
                Marshal.Release(richEditPtr);
                richEditPtr = IntPtr.Zero;
            }

            if (richEditOle != null)
            {
                richEditOle = null;
            }

            // Subclassing is stopped and its object disposed before the ITextDocument wrapper is
            // dropped.
            if (subclass != null)
            {
                subclass.StopSubclass();
                subclass.Dispose();
            }

            richEdit = null;
        }

        #endregion
    }
}
