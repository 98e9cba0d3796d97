/*
 * Acts as the HTML document's event sink and passes clicks on action elements to the owning
 * IEHandler.
 */
using System;
using xJuick.Interfaces;
using xJuick.Utils;
using xJuick.Core;

namespace xJuick.Interop
{
    internal class Handler : HTMLDocumentEvents2
    {
        private IEHandler parent;

        public Handler(IEHandler parent)
        {
            this.parent = parent;
        }

        public bool onclick(xJuick.Interfaces.IHTMLEventObj pEvtObj)
        {
            IHTMLElement e = pEvtObj.SrcElement;
            if (!e.tagName.Equals("DIV", StringComparison.InvariantCultureIgnoreCase))
                return false;
            string action = Convert.ToString(e.getAttribute("action", 0));
            if (string.IsNullOrEmpty(action))
                return false;
            string strAutoSend = Convert.ToString(e.getAttribute("autosend", 0));
            // Convert.ToString gives an empty string for a missing attribute, so only "1", or
            // "true" in any letter case, turns on auto-send.
            bool autoSend = strAutoSend.Equals("1") || strAutoSend.Equals("true", StringComparison.CurrentCultureIgnoreCase);
            // Clearing ReturnValue and setting CancelBubble stop the page's default action and
            // further bubbling for clicks handled here.
            pEvtObj.ReturnValue = false;
            pEvtObj.CancelBubble = true;
            parent.InvokeJuick(action, autoSend);
            return false;
        }
    }
}
