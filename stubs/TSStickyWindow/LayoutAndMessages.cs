/*
 * Stand-in for the TSStickyWindow library's layout and message types, which no package registry
 * serves: a saved set of window links, and the links reported for one window.
 */
using System.Collections.Generic;

namespace TSStickyWindow.Layout
{
    public class StickyLayout
    {
        public List<StickyLayoutWindow> Windows { get; } = new List<StickyLayoutWindow>();
    }

    public class StickyLayoutWindow
    {
        public StickyLayoutWindow(string id)
        {
            Id = id;
        }

        public string Id { get; }
        public string ConnectionLeftId { get; set; }
        public string ConnectionTopId { get; set; }
        public string ConnectionRightId { get; set; }
        public string ConnectionBottomId { get; set; }
    }
}

namespace TSStickyWindow.Messages
{
    public class WindowStickedMessage
    {
        public string sourceID { get; set; }
        public string leftWindowID { get; set; }
        public string topWindowID { get; set; }
        public string rightWindowID { get; set; }
        public string bottomWindowID { get; set; }
    }

    public class WindowUnstickedMessage
    {
        public string sourceID { get; set; }
    }
}
