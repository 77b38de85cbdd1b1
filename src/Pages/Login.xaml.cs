/*
 * Code-behind for a login page that only loads its markup and adds no behavior of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace TellaLor.Pages
{
    /// <summary>
    /// Interaction logic for Login.xaml
    /// </summary>
    public partial class Login : Page
    {

        public Login()
        {
            InitializeComponent();
        }


    }
}
