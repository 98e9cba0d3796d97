/*
 * Wraps a native Win32 tree-view control inside a dialog by sending it messages through the dialog
 * handle and control ID, with TVITEM and TVINSERTSTRUCT data copied into unmanaged memory. Clicks
 * on a checkbox state icon and Space key presses toggle nothing here; they post a custom
 * attempt-to-check message to the dialog for it to handle. Selection changes update a cached
 * selectedItem and raise OnSelectedIndexChanged, and IsChecked reads the state-image bits and
 * raises OnCheckStateChanged. Win32TreeViewItem holds a copied TVITEM plus its text, built either
 * from native memory or from button settings.
 */
using System;
using System.Runtime.InteropServices;
using xJuick.Interop;

namespace xJuick.Opt
{
    internal class Win32TreeView
    {
        private IntPtr mainHandle;
        private int dlgItemID;
        
        /// <summary>
        /// A single insert struct is reused by every AddItem, with only its item part replaced.
        /// </summary>
        private TVINSERTSTRUCT tvi;
        private Win32ImageList imageList;

        /// <summary>
        /// Grows in AddItem and is emptied by ClearItems.
        /// </summary>
        private System.Collections.Generic.List<Win32TreeViewItem> items;
        private Win32TreeViewItem selectedItem;

        /// <summary>
        /// Throws when the dialog has no control with that ID. tvi is prepared with a root parent
        /// and a last position, so each inserted item is top-level and appended at the end.
        /// </summary>
        public Win32TreeView(IntPtr mainHandle, int dlgItemID)
        {
            this.dlgItemID = dlgItemID;
            this.mainHandle = mainHandle;

            IntPtr hTree = WinApi.GetDlgItem(mainHandle, dlgItemID);
            if (hTree == IntPtr.Zero)
            {
                throw new Exception("Cant find Win32 treeview control with ID: " + dlgItemID);
            }

            tvi = new TVINSERTSTRUCT
            {
                hParent = (uint)Win32TreeViewConst.TVI_ROOT,
                hInsertAfter = (uint)Win32TreeViewConst.TVI_LAST
            }; 

            items = new System.Collections.Generic.List<Win32TreeViewItem>();
        }

        /// <summary>
        /// The state image index sits in bits 12–15 of the item state. Masking with 0xF000 and
        /// shifting right by 12 extracts it, and 2 is the image Win32TreeViewItem uses for checked,
        /// so a state of 0x2000 gives true. Every call also queries the item's lParam and raises
        /// OnCheckStateChanged, whatever the result.
        /// </summary>
        public bool IsChecked(IntPtr hTreeItem)
        {
            bool isChecked = (WinApi.SendDlgItemMessage(mainHandle, dlgItemID,
                Win32TreeViewCommands.TVM_GETITEMSTATE, hTreeItem.ToInt32(), (int)Win32TreeViewMask.TVIS_STATEIMAGEMASK) >> 12) == 2;
            
            TVITEM tvItem = new TVITEM {hItem = hTreeItem, mask = (uint)(Win32TreeViewMask.TVIF_HANDLE | Win32TreeViewMask.TVIF_PARAM)};
            var tvItemPtr = Marshal.AllocHGlobal(Marshal.SizeOf(tvItem));

            Marshal.StructureToPtr(tvItem, tvItemPtr, false);
            WinApi.SendDlgItemMessage(mainHandle, dlgItemID, Win32TreeViewNotifications.TVN_GETITEM, 0, tvItemPtr);

            InvokeOnCheckStateChanged(new Win32TreeViewItemArgs(new Win32TreeViewItem(tvItemPtr, true)));

            return isChecked;
        }

        /// <summary>
        /// Always returns 0 whatever the notification.
        /// </summary>
        public int ProcessNotify(NMHDR nm, IntPtr lParam)
        {
            switch (nm.code)
            {
                case Win32TreeViewNotifications.NM_CLICK:
                    // GetMessagePos packs screen coordinates into the low and high words; they are
                    // mapped into the sending control's client coordinates before hit-testing.
                    int pos = (int)WinApi.GetMessagePos();
                    TV_HITTESTINFO hti = new TV_HITTESTINFO();

                    POINT pt = new POINT
                    {
                        X = Utils.Util.LoWord(pos),
                        Y = Utils.Util.HiWord(pos)
                    };

                    WinApi.MapWindowPoints(WinApi.HWND_DESKTOP, nm.handleFrom, ref pt, 1);
                    
                    hti.pt_x = pt.X;
                    hti.pt_y = pt.Y;

                    var htiPtr = Marshal.AllocHGlobal(Marshal.SizeOf(hti));

                    Marshal.StructureToPtr(pt, htiPtr, false);

                    WinApi.SendDlgItemMessage(mainHandle, dlgItemID, Win32TreeViewCommands.TVM_HITTEST, 0, htiPtr);

                    // The hit-test result is read back from the same buffer. Only a hit on the
                    // state icon posts the check request, which is queued and handled after this
                    // notification returns.
                    hti = (TV_HITTESTINFO)Marshal.PtrToStructure(htiPtr, typeof(TV_HITTESTINFO));
                    Marshal.FreeHGlobal(htiPtr);

                    if ((hti.flags & (int)Win32TreeViewHitTest.TVHT_ONITEMSTATEICON) == (int)Win32TreeViewHitTest.TVHT_ONITEMSTATEICON)
                    {
                        WinApi.PostMessage(mainHandle, Win32TreeViewMessages.TVM_ATTEMPTTOCHECKITEM, 0, hti.hItem);
                    }
                    break;
                // Only the Space key matters, and only when an item is selected.
                case Win32TreeViewNotifications.TVN_KEYDOWN:
                    var keyData = (NMTVKEYDOWN)Marshal.PtrToStructure(lParam, typeof(NMTVKEYDOWN));

                    if (keyData.wVKey != Win32TreeViewKeys.SPACE)
                    {
                        break;
                    }
                    var item = SelectedItem;
                    if (item == null)
                    {
                        break;
                    }

                    WinApi.PostMessage(mainHandle, Win32TreeViewMessages.TVM_ATTEMPTTOCHECKITEM, 0, item.Item.hItem);
                    break;
                // Both ANSI and wide forms re-read the selection. When it differs from the cached
                // one, the cache is replaced and the event is raised.
                case Win32TreeViewNotifications.TVN_SELCHANGEDA:
                case Win32TreeViewNotifications.TVN_SELCHANGEDW:

                    var newSelected = CurrentItem();

                    if (newSelected != SelectedItem)
                    {
                        selectedItem = newSelected;
                        InvokeOnSelectedIndexChanged(new Win32TreeViewItemArgs(selectedItem));
                    }
                    break;
            }
            return 0;
        }

        public event EventHandler<Win32TreeViewItemArgs> OnSelectedIndexChanged;

        private void InvokeOnSelectedIndexChanged(Win32TreeViewItemArgs e)
        {
            EventHandler<Win32TreeViewItemArgs> handler = OnSelectedIndexChanged;
            if (handler != null) handler(this, e);
        }

        public event EventHandler<Win32TreeViewItemArgs> OnCheckStateChanged;

        private void InvokeOnCheckStateChanged(Win32TreeViewItemArgs e)
        {
            EventHandler<Win32TreeViewItemArgs> handler = OnCheckStateChanged;
            if (handler != null) handler(this, e);
        }


        /// <summary>
        /// The item is recorded in items, then its TVITEM is placed into the shared tvi and
        /// inserted under the root.
        /// </summary>
        public void AddItem(Win32TreeViewItem item)
        {
            items.Add(item);
            tvi.item = item.Item;

            IntPtr insertPtr = Marshal.AllocHGlobal(Marshal.SizeOf(tvi));
            Marshal.StructureToPtr(tvi, insertPtr, false);
            WinApi.SendDlgItemMessage(mainHandle, dlgItemID, Win32TreeViewMessages.TVM_INSERTITEM, 0, insertPtr);
            // The control keeps its own copy of the item and its text.
            Marshal.FreeHGlobal(insertPtr);
            Marshal.FreeHGlobal(tvi.item.pszText);
        }

        /// <summary>
        /// Uses the cached selectedItem directly, so a selection must already be cached through
        /// SelectedItem or a selection change; with nothing cached it throws a
        /// NullReferenceException.
        /// </summary>
        public void RemoveCurrentItem()
        {
            WinApi.SendDlgItemMessage(mainHandle, dlgItemID, Win32TreeViewMessages.TVM_DELETEITEM, 0, selectedItem.Item.hItem);
            selectedItem = null;
        }

        /// <summary>
        /// Does nothing when no item is cached. The icon index is looked up by name in imageList,
        /// so ImageList must be set first; the text is copied as a native UTF-16 string.
        /// </summary>
        public void SetCurrentItemTextAndIcon(string text, string iconName)
        {
            if (selectedItem == null)
            {
                return;
            }

            int icon = imageList[iconName];
            TVITEM tvItem = new TVITEM
			    {
				    pszText = Marshal.StringToHGlobalUni(text),
				    hItem = selectedItem.Item.hItem, 
                    iImage = icon, 
                    iSelectedImage = icon, 
                    mask = (uint)(Win32TreeViewMask.TVIF_HANDLE | Win32TreeViewMask.TVIF_IMAGE | Win32TreeViewMask.TVIF_SELECTEDIMAGE | Win32TreeViewMask.TVIF_TEXT)
			    };

            var tvItemPtr = Marshal.AllocHGlobal(Marshal.SizeOf(tvItem));
            Marshal.StructureToPtr(tvItem, tvItemPtr, false);
            WinApi.SendDlgItemMessage(mainHandle, dlgItemID, Win32TreeViewMessages.TVM_SETITEM, 0, tvItemPtr);
            Marshal.FreeHGlobal(tvItemPtr);
            Marshal.FreeHGlobal(tvItem.pszText);
        }

        /// <summary>
        /// The mask leaves out TVIF_TEXT, so only the icons change and the text is kept.
        /// </summary>
        public void SetCurrentItemIcon(int iconIndex)
        {
            if (selectedItem == null)
            {
                return;
            }
            var tvItem = new TVITEM
            {
                hItem = selectedItem.Item.hItem,
                iImage = iconIndex,
                iSelectedImage = iconIndex,
                mask = (uint)(Win32TreeViewMask.TVIF_HANDLE | Win32TreeViewMask.TVIF_IMAGE | Win32TreeViewMask.TVIF_SELECTEDIMAGE)
            };

            var tvItemPtr = Marshal.AllocHGlobal(Marshal.SizeOf(tvItem));
            Marshal.StructureToPtr(tvItem, tvItemPtr, false);
            WinApi.SendDlgItemMessage(mainHandle, dlgItemID, Win32TreeViewMessages.TVM_SETITEM, 0, tvItemPtr);
            Marshal.FreeHGlobal(tvItemPtr);
        }

        /// <summary>
        /// Lazily fills the cache from the control's current selection; the result can still be
        /// null if nothing is selected.
        /// </summary>
        public Win32TreeViewItem SelectedItem
        {
            get
            {
                if (selectedItem == null)
                {
                    selectedItem = CurrentItem();
                }
                return selectedItem;
            }
        }
        
        /// <summary>
        /// Asks the control for its caret item and returns null when there is none. Otherwise a
        /// TVITEM with a 512-byte text buffer (256 UTF-16 characters) is filled in and wrapped; the
        /// wrapper frees the TVITEM block and the text buffer is freed after it.
        /// </summary>
        private Win32TreeViewItem CurrentItem()
        {

            var hSelected = new IntPtr(WinApi.SendDlgItemMessage(mainHandle, dlgItemID, Win32TreeViewCommands.TVM_GETNEXTITEM, (int)Win32TreeViewCommands.TVGN_CARET, IntPtr.Zero));

            if (hSelected != IntPtr.Zero)
            {
                TVITEM item = new TVITEM 
					{
						pszText = Marshal.AllocHGlobal(512), cchTextMax = 256, 
                        mask = (uint)(Win32TreeViewMask.TVIF_PARAM | Win32TreeViewMask.TVIF_TEXT), 
                        hItem = hSelected
					};

                IntPtr ptr = Marshal.AllocHGlobal(Win32TreeViewConst.TVITEMSize);
                Marshal.StructureToPtr(item, ptr, false);

                WinApi.SendDlgItemMessage(mainHandle, dlgItemID, Win32TreeViewNotifications.TVN_GETITEM, 0, ptr);

                if (ptr != IntPtr.Zero)
                {
                    // The wrapper has copied the text, so the text buffer goes too.
                    Win32TreeViewItem result = new Win32TreeViewItem(ptr, true);
                    Marshal.FreeHGlobal(item.pszText);
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Setting the list also pushes its handle to the control, so icon indexes used by items
        /// refer to this list.
        /// </summary>
        public Win32ImageList ImageList
        {
            get { return imageList; }
            set
            {
                imageList = value;
                WinApi.SendDlgItemMessage(mainHandle, dlgItemID, Win32TreeViewMessages.TVM_SETIMAGELIST, 0, imageList.Handle);
            }
        }

        /// <summary>
        /// Sends a delete with a zero handle, then resets both the managed list and the cached
        /// selection.
        /// </summary>
        public void ClearItems()
        {
            WinApi.SendDlgItemMessage(mainHandle, dlgItemID, Win32TreeViewMessages.TVM_DELETEITEM, 0, 0);
            items.Clear();
            selectedItem = null;
        }

        /// <summary>
        /// Only zeroes the dialog handle; later calls then address a null parent.
        /// </summary>
        public void Destroy()
        {
            mainHandle = IntPtr.Zero;
        }
    }

    internal class Win32TreeViewItem
    {
        private string text;
        private TVITEM item;
        
        /// <summary>
        /// Copies the TVITEM out of native memory and reads its text as UTF-16. With freePtr set
        /// the source block is freed, so the caller must not use it afterwards.
        /// </summary>
        public Win32TreeViewItem(IntPtr itemHandle, bool freePtr)
        {

            item = (TVITEM)Marshal.PtrToStructure(itemHandle, Win32TreeViewConst.TVITEMType);

            text = Marshal.PtrToStringUni(item.pszText);

            if (freePtr)
            {
                Marshal.FreeHGlobal(itemHandle);
            }
        }

        public Win32TreeViewItem(Core.ButtonInfo btn, Win32ImageList images)
            : this(btn.Name, images[btn.IconName], btn.Enabled)
        {
            // The button's hash code goes into lParam, the value that IsChecked and CurrentItem
            // later read back.
            item.lParam = btn.GetHashCode();
        }

        public Win32TreeViewItem(Core.LinkButton btn, Win32ImageList images)
            : this(btn.DisplayName, images[btn.IconName], btn.Enabled)
        {
            item.lParam = btn.GetHashCode();
        }

        /// <summary>
        /// The state carries the state image index in bits 12–15: 2&lt;&lt;12 (0x2000) for checked
        /// and 1&lt;&lt;12 (0x1000) for unchecked. stateMask limits which state bits the control
        /// applies.
        /// </summary>
        public Win32TreeViewItem(string text, int iconIndex, bool isChecked)
        {
            this.text = text;
            item = new TVITEM
                       {
                           mask =
                               (uint)
                                (Win32TreeViewMask.TVIF_IMAGE | Win32TreeViewMask.TVIF_SELECTEDIMAGE |
                                 Win32TreeViewMask.TVIF_TEXT | Win32TreeViewMask.TVIF_STATE | Win32TreeViewMask.TVIF_PARAM),
                           stateMask = (uint)(Win32TreeViewMask.TVIS_STATEIMAGEMASK | Win32TreeViewMask.TVIS_SELECTED),
                           pszText = Marshal.StringToHGlobalUni(text),
                           iImage = iconIndex,
                           iSelectedImage = iconIndex,
                           state = (isChecked ? 2 << 12 : 1 << 12)
                       };
        }

        public TVITEM Item
        {
            get { return item; }
        }

        public string Text
        {
            get { return text; }
        }
    }
}
