/*
 * Returns the first open application window whose Uid equals code, or null if there is none.
 * Application.Current.Windows has to be read on the UI thread.
 */
using System.Windows;

namespace TellaLor.Models
{
    public class WindowFunctions
    {
        public static Window GetPopupWindow(string code)
        {
            foreach (Window window in Application.Current.Windows)
            {
                if (window.Uid == code)
                {
                    return window;
                }
            }
            return null;
        }
    }




}
