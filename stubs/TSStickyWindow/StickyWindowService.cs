/*
 * Stand-in for the TSStickyWindow docking library, which no package registry serves; written from
 * the calls the application makes. It shows the windows handed to it, docks a window dragged to
 * within a few pixels of another's facing edge, moves docked windows together as one group and
 * reports every change of a window's links through WindowSticked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using TSStickyWindow.Layout;
using TSStickyWindow.Messages;

namespace TSStickyWindow
{
    public class StickyWindowService
    {
        private const double SnapDistance = 10;
        private const int Left = 0, Top = 1, Right = 2, Bottom = 3;

        private class Entry
        {
            public Window Window;
            public string[] Links = new string[4];
            public Point Position;
        }

        private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
        private bool moving;

        public static StickyWindowService Instance { get; } = new StickyWindowService();
        public Action<WindowStickedMessage> WindowSticked { get; set; }
        public Action<WindowUnstickedMessage> WindowUnsticked { get; set; }

        /// <summary>
        /// Gives the window the id as its Uid, keeps it and shows it. A window added again under
        /// the same id keeps that id's links.
        /// </summary>
        public void AddNewWindow(Window window, string id)
        {
            window.Uid = id;
            if (!entries.TryGetValue(id, out var entry))
            {
                entry = entries[id] = new Entry();
            }
            entry.Window = window;
            window.LocationChanged += (s, e) => Window_LocationChanged(id, window);
            window.Closed += (s, e) =>
            {
                if (entry.Window == window) entry.Window = null;
            };
            window.Show();
            entry.Position = new Point(window.Left, window.Top);
        }

        /// <summary>
        /// The window's four neighbour ids, or null for an id the service doesn't know.
        /// </summary>
        public WindowStickedMessage GetConnections(string id)
        {
            if (!entries.TryGetValue(id, out var entry)) return null;
            return new WindowStickedMessage
            {
                sourceID = id,
                leftWindowID = entry.Links[Left],
                topWindowID = entry.Links[Top],
                rightWindowID = entry.Links[Right],
                bottomWindowID = entry.Links[Bottom]
            };
        }

        public void DisconnectWindow(string id)
        {
            if (!entries.TryGetValue(id, out var entry)) return;
            entry.Links = new string[4];
            foreach (var other in entries.Values)
            {
                for (int side = 0; side < 4; side++)
                {
                    if (other.Links[side] == id) other.Links[side] = null;
                }
            }
            WindowUnsticked?.Invoke(new WindowUnstickedMessage { sourceID = id });
        }

        /// <summary>
        /// Restores the saved links of the windows already added, keeping only links to windows
        /// that are added too.
        /// </summary>
        public void LoadLayout(StickyLayout layout)
        {
            foreach (var saved in layout.Windows)
            {
                if (!entries.TryGetValue(saved.Id, out var entry) || entry.Window == null) continue;
                var ids = new[] { saved.ConnectionLeftId, saved.ConnectionTopId, saved.ConnectionRightId, saved.ConnectionBottomId };
                for (int side = 0; side < 4; side++)
                {
                    entry.Links[side] = ids[side] != null && entries.ContainsKey(ids[side]) ? ids[side] : null;
                }
            }
        }

        public void ClearAllwindows()
        {
            entries.Clear();
        }

        /// <summary>
        /// A move made by the user drags the window's whole group along, then tries to dock the
        /// window to one outside the group. Moves the service makes itself are ignored.
        /// </summary>
        private void Window_LocationChanged(string id, Window window)
        {
            if (moving || !entries.TryGetValue(id, out var entry) || entry.Window != window) return;
            var group = Group(id);
            MoveGroup(group.Where(x => x != id), window.Left - entry.Position.X, window.Top - entry.Position.Y);
            entry.Position = new Point(window.Left, window.Top);
            Snap(id, group);
        }

        private HashSet<string> Group(string id)
        {
            var group = new HashSet<string> { id };
            var todo = new Stack<string>(group);
            while (todo.Count > 0)
            {
                foreach (var link in entries[todo.Pop()].Links)
                {
                    if (link != null && entries.ContainsKey(link) && group.Add(link)) todo.Push(link);
                }
            }
            return group;
        }

        private void MoveGroup(IEnumerable<string> ids, double dx, double dy)
        {
            // A window shown without a set position reports NaN until its first move.
            if (dx == 0 && dy == 0 || double.IsNaN(dx + dy)) return;
            moving = true;
            try
            {
                foreach (var id in ids)
                {
                    var entry = entries[id];
                    if (entry.Window == null) continue;
                    entry.Window.Left += dx;
                    entry.Window.Top += dy;
                    entry.Position = new Point(entry.Window.Left, entry.Window.Top);
                }
            }
            finally
            {
                moving = false;
            }
        }

        /// <summary>
        /// Docks the window to the first other window whose facing edge lies within SnapDistance
        /// and which overlaps it along that edge, when both of those sides are free: the group is
        /// moved flush and the link is recorded both ways.
        /// </summary>
        private void Snap(string id, HashSet<string> group)
        {
            var entry = entries[id];
            var a = Bounds(entry.Window);
            foreach (var other in entries)
            {
                if (group.Contains(other.Key) || other.Value.Window == null) continue;
                var b = Bounds(other.Value.Window);
                bool alongY = a.Top < b.Bottom && b.Top < a.Bottom;
                bool alongX = a.Left < b.Right && b.Left < a.Right;
                int side = -1;
                double dx = 0, dy = 0;
                if (alongY && Math.Abs(a.Right - b.Left) <= SnapDistance) { side = Right; dx = b.Left - a.Right; }
                else if (alongY && Math.Abs(a.Left - b.Right) <= SnapDistance) { side = Left; dx = b.Right - a.Left; }
                else if (alongX && Math.Abs(a.Bottom - b.Top) <= SnapDistance) { side = Bottom; dy = b.Top - a.Bottom; }
                else if (alongX && Math.Abs(a.Top - b.Bottom) <= SnapDistance) { side = Top; dy = b.Bottom - a.Top; }
                int facing = (side + 2) % 4;
                if (side < 0 || entry.Links[side] != null || other.Value.Links[facing] != null) continue;

                MoveGroup(group, dx, dy);
                entry.Links[side] = other.Key;
                other.Value.Links[facing] = id;
                WindowSticked?.Invoke(GetConnections(id));
                WindowSticked?.Invoke(GetConnections(other.Key));
                return;
            }
        }

        private static Rect Bounds(Window window)
        {
            return new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight);
        }
    }
}
