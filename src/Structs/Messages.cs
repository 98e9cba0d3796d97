/*
 * Structures the host passes to the plug-in's services and hooks, and the ones the plug-in hands
 * to the host, in the host's layouts: CCSDATA, MessageWindowEventData, CustomButtonClickData,
 * BBButton and OPTIONSDIALOGPAGE.
 */
using System;
using System.Runtime.InteropServices;

namespace xJuick.Structs
{
    /// <summary>
    /// Sequential layout keeps the fields in declared order, so Marshal.PtrToStructure reads them
    /// at the native offsets. Every handle and pointer is an IntPtr, so the struct takes 16 bytes
    /// in a 32-bit process and 32 bytes in a 64-bit one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct CSSData
    {
        public IntPtr hContact;
        /// <summary>
        /// Points to an ANSI service name such as "/SendMsg", which is appended to a protocol or
        /// filter name to form the service that is called, as the example host's ChainSend does.
        /// </summary>
        public IntPtr szProtoService;
        public IntPtr wParam;
        public IntPtr lParam;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct MessageWindowEventData
    {
        /// <summary>
        /// Size of the struct in bytes, filled in with Marshal.SizeOf by whoever builds it, as the
        /// example host does before firing the event.
        /// </summary>
        public int cbSize;
        public IntPtr hContact;
        public IntPtr hWnd;
        public IntPtr szModule;
        /// <summary>
        /// The window event kind: the example host sends 1 and 2 when a window is opening and has
        /// opened, and 3 and 4 when it is closing and has closed.
        /// </summary>
        public uint uType;
        public uint uFlags;
        public IntPtr local;
        public IntPtr hInput;
        public IntPtr hLog;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct CustomButtonClickData
    {
        public int cbSize;
        public int ptX;
        public int ptY;
        public IntPtr pszModule;
        public uint dwButtonID;
        public IntPtr hwndFrom;
        public IntPtr hContact;
        public uint flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct BBButton
    {
        public int cbSize;
        public uint dwButtonID;
        public IntPtr pszModuleName;
        public IntPtr pszTooltip;
        public uint dwDefPos;
        public int iButtonWidth;
        public uint bbbFlags;
        public IntPtr hIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct OptionsDialogPage
    {
        public int cbSize;
        public int position;
        /// <summary>
        /// After the two leading ints, szTitle sits at byte offset 8 in both 32-bit and 64-bit
        /// processes, and the example host reads the page title from that offset.
        /// </summary>
        public IntPtr szTitle;
        public IntPtr pfnDlgProc;
        public IntPtr pszTemplate;
        public IntPtr hInstance;
        public IntPtr hIcon;
        public IntPtr szGroup;
        public int groupPosition;
        public IntPtr hGroupIcon;
        public int flags;
        public int nIDBottomSimpleControl;
        public int nIDRightSimpleControl;
        public IntPtr expertOnlyControls;
        public int nExpertOnlyControls;
    }
}
