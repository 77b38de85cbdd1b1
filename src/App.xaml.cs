/*
 * The application object. App.xaml opens the sign-in page at start; WPF hosts it in a
 * NavigationWindow, which becomes the main window.
 */
using System.Windows;

namespace TellaLor
{
    public partial class App : Application
    {
    }
}
