/*
 * Dialog for the application settings no other screen edits: whether meter popups open at all,
 * and the colours of positive and negative scores. Save stores them and closes.
 */
using System.Windows;
using TellaLor.Properties;

namespace TellaLor.Pages
{
    public partial class AppSettings : Window
    {
        public AppSettings()
        {
            InitializeComponent();
            this.Owner = Application.Current.MainWindow;
            cbTurnOffMeters.IsChecked = Settings.Default.TurnOffMeters;
            tbxPositiveColor.Text = Settings.Default.PostiveColor;
            tbxNegativeColor.Text = Settings.Default.NegativeColor;
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            Settings.Default.TurnOffMeters = cbTurnOffMeters.IsChecked == true;
            Settings.Default.PostiveColor = tbxPositiveColor.Text;
            Settings.Default.NegativeColor = tbxNegativeColor.Text;
            Settings.Default.Save();
            this.Close();
        }
    }
}
