/*
 * Small value types shared by the options page, the log handlers and the toolbar: toolbar
 * buttons, context-menu links, the default click actions, click events and the log engines.
 */
using System;
using System.Xml.Serialization;
using System.Runtime.InteropServices;

namespace xJuick.Core
{
    public enum LogHandler
    {
        Default,
        IEView,
        HistoryPP,
        ImitatedHPP,
        ForcedHPP,
        ForcedIEView
    }

    public enum LinkDisplayType
    {
        Always,
        Comments,
        Nicks,
        Posts,
        Image
    }

    /// <summary>
    /// A toolbar button of the chat window: its name, the command it sends and its icon.
    /// </summary>
    [Serializable]
    public class ButtonInfo
    {
        public ButtonInfo()
        {
        }

        public ButtonInfo(string name, string command, string iconName, bool rightSide, bool enabled)
        {
            Name = name;
            Command = command;
            IconName = iconName;
            RightSide = rightSide;
            Enabled = enabled;
        }

        public string Name { get; set; }
        public string Command { get; set; }
        public string IconName { get; set; }
        public bool RightSide { get; set; }
        public bool Enabled { get; set; }

        public ButtonInfo Clone()
        {
            return new ButtonInfo(Name, Command, IconName, RightSide, Enabled);
        }
    }

    /// <summary>
    /// An item of the context menu shown on a post number or a nick.
    /// </summary>
    [Serializable]
    public class LinkButton
    {
        public LinkButton()
        {
            IconName = "xJuick_Default";
            Enabled = true;
        }

        public LinkButton(string displayName, string action, bool autoSend, LinkDisplayType displayType) : this()
        {
            DisplayName = displayName;
            Action = action;
            AutoSend = autoSend;
            DisplayType = displayType;
        }

        public string DisplayName { get; set; }
        public string Action { get; set; }
        public string IconName { get; set; }
        public bool AutoSend { get; set; }
        public bool Enabled { get; set; }
        [XmlAttribute]
        public LinkDisplayType DisplayType { get; set; }

        public LinkButton Clone()
        {
            return new LinkButton(DisplayName, Action, AutoSend, DisplayType) { IconName = IconName, Enabled = Enabled };
        }
    }

    /// <summary>
    /// What a plain click on a nick or a number does.
    /// </summary>
    [Serializable]
    public class SimpleWordAction
    {
        public SimpleWordAction()
        {
        }

        public SimpleWordAction(string action, bool autosend)
        {
            Action = action;
            Autosend = autosend;
        }

        public string Action { get; set; }
        public bool Autosend { get; set; }
    }

    /// <summary>
    /// An action chosen in a log window: the text to send or insert, or a URL or internal action.
    /// </summary>
    public class ActionClickEvent : EventArgs
    {
        public ActionClickEvent(string action, bool autoSend)
        {
            Action = action;
            AutoSend = autoSend;
        }

        public string Action { get; }
        public bool AutoSend { get; }
    }

    /// <summary>
    /// The processor of one chat's log window (RichEdit, IEView or History++).
    /// </summary>
    interface IMessageProcessor
    {
        event EventHandler<ActionClickEvent> JuickClicked;
        void Update();
        void SettingsChanged();
        void ShowThreads();
        void Avatars();
    }
}

namespace xJuick.RichEdit
{
    using System.Drawing;

    enum ActionWordType
    {
        None,
        Nick,
        Post,
        Comments
    }

    public enum ActionObjectType
    {
        Default,
        FirstNick
    }

    class ActionObjectClickEvent : EventArgs
    {
        public ActionObjectClickEvent(ActionWordType actionType, string actionText, Point menuLocation)
        {
            ActionType = actionType;
            ActionText = actionText;
            MenuLocation = menuLocation;
        }

        public ActionWordType ActionType { get; }
        public string ActionText { get; }
        /// <summary>Point.Empty for a plain click, else where the context menu opens.</summary>
        public Point MenuLocation { get; }
    }

    interface IActionOleGUID
    {
        Guid GUID { get; }
    }

    /// <summary>
    /// What the handlers reach through an embedded action object's OLE interface.
    /// </summary>
    [ComVisible(true), Guid("6e6a4c5b-1f0e-4c3a-9a57-2f4d1d3c8b10"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IActionOleObject
    {
        int Left { set; }
        int Bottom { set; }
        bool IsTailObjectSet { get; set; }
        ActionObjectType ObjectType { get; }
        string Text { get; }
    }
}

namespace xJuick.Opt
{
    class Win32TreeViewItemArgs : EventArgs
    {
        public Win32TreeViewItemArgs(Win32TreeViewItem item)
        {
            Item = item;
        }

        public Win32TreeViewItem Item { get; }
    }
}
