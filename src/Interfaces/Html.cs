/*
 * The MSHTML interfaces IEView's document is reached through, trimmed to what IEHandler and
 * Handler call; vtable and dispatch ids are those of Windows.
 */
using System;
using System.Runtime.InteropServices;

namespace xJuick.Interfaces
{
    [ComImport, Guid("332C4426-26CB-11D0-B483-00C04FD90119"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLDocument2
    {
        [DispId(1001)]
        object Script { [return: MarshalAs(UnmanagedType.IDispatch)] get; }
        [DispId(1004)]
        IHTMLElement body { get; }
    }

    [ComImport, Guid("3050F1FF-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLElement
    {
        [DispId(-2147417610)]
        object getAttribute(string strAttributeName, int lFlags);
        [DispId(-2147417108)]
        string tagName { get; }
        [DispId(-2147417086)]
        string innerHTML { get; set; }
    }

    [ComImport, Guid("3050F32D-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLEventObj
    {
        [DispId(1001)]
        IHTMLElement SrcElement { get; }
        [DispId(1004)]
        object ReturnValue { set; }
        [DispId(1005)]
        bool CancelBubble { set; }
    }

    /// <summary>
    /// The document's event dispinterface; only onclick is sunk.
    /// </summary>
    [ComImport, Guid("3050F613-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface HTMLDocumentEvents2
    {
        [DispId(-600)]
        bool onclick(IHTMLEventObj pEvtObj);
    }
}
