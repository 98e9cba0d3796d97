/*
 * Thin wrappers that send dialog-item messages through the stored handle to read and set check
 * boxes, text, combo boxes and visibility. They address controls by ID within the dialog in
 * handle, so they act only while the page is open.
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
        #region Dialog Helper
        #region CheckMarks
        /// <summary>
        /// Returns TRUE if checked
        /// </summary>
        /// <param name="btnID">ID of check button</param>
        /// <returns></returns>
        bool IsBtnChecked(int btnID)
        {
            // Only the fully checked state counts; any other state returns false.
            return WinApi.SendDlgItemMessage(handle, btnID, BuiltIn.BM_GETCHECK, 0, 0) == BuiltIn.BST_CHECKED;
        }
        /// <summary>
        /// Sets the btn Check-state
        /// </summary>
        /// <param name="ID">ID of check button</param>
        /// <param name="isChecked">Checked or not</param>
        void SetCheckState(int ID, bool isChecked)
        {
            // false sends 0, the unchecked state.
            WinApi.SendDlgItemMessage(handle, ID, BuiltIn.BM_SETCHECK, isChecked ? BuiltIn.BST_CHECKED : 0, 0);
        }
        #endregion
        #region Controls
        #region Text
        /// <summary>
        /// Sets the text of a textbox
        /// </summary>
        /// <param name="ID">Control ID of textbox</param>
        /// <param name="text">Text to display</param>
        void SetText(int ID, string text)
        {
            IntPtr ptext = Marshal.StringToHGlobalAnsi(text);
            WinApi.SendDlgItemMessage(handle, ID, BuiltIn.WM_SETTEXT, 0, ptext);
            if (ptext != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ptext);
            }
        }
        /// <summary>
        /// Gets the text of a textbox
        /// </summary>
        /// <param name="ID">ID of control</param>
        /// <returns></returns>
        string GetText(int ID)
        {
            // Asks for the length first and allocates one extra byte for the terminator, then
            // converts exactly length characters. Example: "abc" gives length 3 and a 4-byte
            // buffer.
            int length = WinApi.SendDlgItemMessage(handle, ID, BuiltIn.WM_GETTEXTLENGTH, 0, 0);
            IntPtr text = Marshal.AllocHGlobal(length + 1);
            WinApi.SendDlgItemMessage(handle, ID, BuiltIn.WM_GETTEXT, length + 1, text);
            string result = Marshal.PtrToStringAnsi(text, length);
            Marshal.FreeHGlobal(text);
            return result;
        }
        #endregion
        #region ComboTest
        /// <summary>
        /// Returns the text of the currently selected substring of the Combobox
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        string GetComboText(int ID)
        {
            // Reads the selected index, then that item's text length and text, and decodes len
            // bytes with Util.GetNormalRussian. The buffer has one more byte for the terminator.
            int selected = WinApi.SendDlgItemMessage(handle, ID, (int)ComboBoxMessageType.CB_GETCURSEL, 0, 0);
            int len = WinApi.SendDlgItemMessage(handle, ID, (int)ComboBoxMessageType.CB_GETLBTEXTLEN, selected, 0);
            IntPtr ptr = Marshal.AllocHGlobal(len + 1);
            WinApi.SendDlgItemMessage(handle, ID, (int)ComboBoxMessageType.CB_GETLBTEXT, selected, ptr);
            string result = Util.GetNormalRussian(ptr,(uint)len);
            Marshal.FreeHGlobal(ptr);
            return result;
        }
        /// <summary>
        /// Adds a text to a combobox
        /// </summary>
        /// <param name="ID">Combobox ID</param>
        /// <param name="text">Text</param>
        void AddComboText(int ID, string text)
        {
            int length;
            // The buffer from Util.GetStringPtr is freed once the message returns.
            IntPtr ptext = Util.GetStringPtr(text, out length);
            WinApi.SendDlgItemMessage(handle, ID, (int)ComboBoxMessageType.CB_ADDSTRING, 0, ptext);
            if (ptext != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ptext);
            }
        }
        void ClearComboBox(int ID)
        {
            // Removes every item; each caller refills the combo right after.
            WinApi.SendDlgItemMessage(handle, ID, (int)ComboBoxMessageType.CB_RESETCONTENT, 0, 0);
        }
        #endregion
        #region WindowControl
        /// <summary>
        /// Hides a control
        /// </summary>
        /// <param name="ID">ID of control</param>
        void HideControl(int ID)
        {
            // A control that cannot be found is skipped rather than passed to ShowWindow.
            IntPtr ptr = WinApi.GetDlgItem(handle, ID);
            if (ptr != IntPtr.Zero)
            {
                WinApi.ShowWindow(ptr, 0);
            }
        }
        /// <summary>
        /// Shows a control
        /// </summary>
        /// <param name="ID">ID of control</param>
        void ShowControl(int ID)
        {
            // Same missing-control check as HideControl, with 1 to show the window.
            IntPtr ptr = WinApi.GetDlgItem(handle, ID);
            if (ptr != IntPtr.Zero)
            {
                WinApi.ShowWindow(ptr, 1);
            }
        }
        #endregion
        #endregion
        #endregion

    }
}
