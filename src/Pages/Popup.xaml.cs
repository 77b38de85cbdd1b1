/*
 * Always-on-top panel window for one instrument, identified by the ID passed to the constructor.
 * After loading, it hooks the window's message loop. When a drag or resize ends, it saves its own
 * size and position through ApiOperations.AddInstrument and records itself as
 * Globals.MostRecentPopup. It then walks the windows docked to it through StickyWindowService and
 * saves each of them as well. Size changes made while the user holds mouse capture or keyboard
 * focus are saved separately and passed on to the StrikeControl.
 */
using TellaLor.Models;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using TSStickyWindow;
using TSStickyWindow.Messages;

namespace TellaLor.Pages
{

    public partial class Popup : Window
    {

        private const int WM_EXITSIZEMOVE = 0x0232;
        private const int WM_WINDOWPOSCHANGED = 71;
        private const int WM_NCLBUTTONUP = 0x00A2;
        private const int WM_MOUSELEAVE = 675;
        /// <summary>
        /// Set in Window_Loaded and released in OnUnloaded, so an unload must follow a completed
        /// load.
        /// </summary>
        HwndSource _hwndSrc;
        HwndSourceHook _hwndSrcHook;


        public string ID { get; set; }

        public Popup(string id)
        {
            // Unloaded is subscribed before InitializeComponent runs. The ID becomes the window
            // title and, at load time, the StrikeControl's CodeID.
            Unloaded += OnUnloaded;
            this.ID = id;
            InitializeComponent();
            this.Title = this.ID;
        }

        
        void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _hwndSrc.RemoveHook(_hwndSrcHook);
            _hwndSrc.Dispose();
            _hwndSrc = null;
        }


        void Window_Deactivated(object sender, EventArgs e)
        {
            // reset v the bar on top just in case keep
            Topmost = false;
            // Switching Topmost off and then on again re-asserts the always-on-top state after
            // another window has taken activation.
            Topmost = true;
        }

        private async void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var window = e.OriginalSource as Window;
            // Only size changes made while mouse capture is inside the window or it has keyboard
            // focus are saved, so sizes set from code are not sent back to the server.
            if(window.IsMouseCaptureWithin || window.IsKeyboardFocused)
            {
                try
                {
                    var strikeInstrument = Globals.GetStrikeInstrument(this.ID);

                    if (strikeInstrument != null)
                    {
                        if (strikeInstrument.UserSelection != null)
                        {
                            strikeInstrument.UserSelection.height = this.Height;
                            strikeInstrument.UserSelection.width = this.Width;
                            Operations.ApiOperations operations = new Operations.ApiOperations();
                            await operations.AddInstrument(strikeInstrument.UserSelection);
                            // The rendered ActualHeight is passed to the control only after the
                            // save has completed.
                            strikeControl.UpdateHeight(this.ActualHeight);
                        }
                    }

                }
                catch(Exception ex)
                {
                    Globals.LogError(ex, string.Empty);
                }
            }
        }
    

        private async void Window_LocationChanged(object sender, EventArgs e)
        {
            // Fires for every intermediate position during a drag, and each call starts its own
            // save that nothing awaits.
            UpdateWindowPosition(ID, this);
        }

        /// <summary>
        /// Copies a window's current size and position into that instrument's shared UserSelection
        /// and sends it. The method is async void, so callers don't wait and errors are only
        /// logged. Nothing happens when the instrument or its selection is missing.
        /// </summary>
        private async void UpdateWindowPosition(string ID, Window window)
        {
            try
            {
                var strikeInstrument = Globals.GetStrikeInstrument(ID);
                if (strikeInstrument != null)
                {
                    if (strikeInstrument.UserSelection != null)
                    {
                        strikeInstrument.UserSelection.height = window.Height;
                        strikeInstrument.UserSelection.width = window.Width;
                        strikeInstrument.UserSelection.X = window.Left;
                        strikeInstrument.UserSelection.Y = window.Top;
                        Operations.ApiOperations operations = new Operations.ApiOperations();
                        await operations.AddInstrument(strikeInstrument.UserSelection);
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, this.ID);
            }
        }

        private IntPtr FilterMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                // Arrives once, when the user releases a move or resize, so this is where the
                // final geometry of this window and of every docked neighbour is saved.
                case WM_EXITSIZEMOVE:
                    Window_LocationChanged(null, null); 
                    Globals.MostRecentPopup = this;
                    List<string> windowsToUpdate = new List<string>();
                    UpdateConnections(this.Uid, windowsToUpdate);
                    break;
            }
            // Returning zero without setting handled lets WPF process every message as usual.
            return IntPtr.Zero;
        }

        private void UpdateConnections(string currentID, List<string> windowsToUpdate)
        {
            try
            {
                // The visited list stops the walk from coming back to a window it has already
                // handled. Docking links run both ways, so without it, starting window A would
                // lead to its right neighbour B, and B's left link would lead straight back to A,
                // forever.
                if (windowsToUpdate.Contains(currentID))
                {
                    return;
                }
                else
                {
                    windowsToUpdate.Add(currentID);
                }

                // The walk is depth-first and checks sides in the order left, top, right, bottom.
                // Example: A has B on its right and C below B. B is saved and visited, B's link
                // back to A is skipped, then C is saved and visited.
                var connections = StickyWindowService.Instance.GetConnections(currentID);

                if (connections != null)
                {
                    if (!String.IsNullOrEmpty(connections.leftWindowID))
                    {
                        // A neighbour with no open popup is skipped, along with any window
                        // reachable only through it.
                        var window = WindowFunctions.GetPopupWindow(connections.leftWindowID);

                        if (window != null)
                        {
                            UpdateWindowPosition(connections.leftWindowID, window);
                            UpdateConnections(connections.leftWindowID, windowsToUpdate);
                        }
                    }
                    if (!String.IsNullOrEmpty(connections.topWindowID))
                    {
                        var window = WindowFunctions.GetPopupWindow(connections.topWindowID);

                        if (window != null)
                        {
                            UpdateWindowPosition(connections.topWindowID, window);
                            UpdateConnections(connections.topWindowID, windowsToUpdate);
                        }
                    }
                    if (!String.IsNullOrEmpty(connections.rightWindowID))
                    {
                        var window = WindowFunctions.GetPopupWindow(connections.rightWindowID);

                        if (window != null)
                        {
                            UpdateWindowPosition(connections.rightWindowID, window);
                            UpdateConnections(connections.rightWindowID, windowsToUpdate);
                        }
                    }
                    if (!String.IsNullOrEmpty(connections.bottomWindowID))
                    {
                        var window = WindowFunctions.GetPopupWindow(connections.bottomWindowID);

                        if (window != null)
                        {
                            UpdateWindowPosition(connections.bottomWindowID, window);
                            UpdateConnections(connections.bottomWindowID, windowsToUpdate);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Globals.LogError(ex, this.ID);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The HwndSource exists only once the window has a native handle, so the hook is
                // added at load rather than in the constructor.
                _hwndSrc = PresentationSource.FromDependencyObject(this) as HwndSource;
                _hwndSrcHook = new HwndSourceHook(FilterMessage);
                _hwndSrc.AddHook(_hwndSrcHook);
                strikeControl.CodeID = ID;

                var hwnd = new WindowInteropHelper(this).Handle;
                // Clearing WS_SYSMENU from the window style removes the system menu and, with it,
                // the caption's close, minimize and maximize buttons.
                SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, this.ID);
            }

        }

        private const int GWL_STYLE = (-16);
        private const int WS_SYSMENU = 0x80000;
        [DllImport("user32.dll", SetLastError = true)]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
    }
}
