/*
 * Signs the user in and runs the emailed-code password reset, switching between two panels on the
 * same page. Remembered credentials are read from user settings at construction and submitted at
 * once when both are present. A successful login stores the username and a DPAPI-protected
 * password, sets Globals.LoggedInUser and navigates to DetailsPage. The reset flow requests a code
 * and shows the reset panel, then sends the username, the matching new password and the code to
 * the server.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace TellaLor.Pages
{
    public partial class LoginPage : Page
    {
        public LoginPage()
        {
            try
            {
                InitializeComponent();
                tbxUsername.Text = Properties.Settings.Default.username;
                // The stored password is unprotected before use. An empty setting stays empty,
                // which skips the automatic login below.
                pbxPassword.Password = UnprotectPassword(Properties.Settings.Default.password);
                if(!String.IsNullOrEmpty(tbxUsername.Text) && !String.IsNullOrEmpty(pbxPassword.Password))
                {
                    // The handler is async void, so the constructor returns before authentication
                    // finishes and the navigation happens later.
                    btnLogin_Click(null, null);
                }


            }
            catch (Exception ex)
            {
                Globals.LogError(ex, string.Empty);
            }
        }

        private async void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            var username = tbxUsername.Text;
            var password = pbxPassword.Password;
            try
            {

                // A device ID is generated only once. It is written to disk only by the Save
                // below, which runs only after a successful login.
                if (String.IsNullOrEmpty(Properties.Settings.Default.DeviceID))
                {
                    var guid = System.Guid.NewGuid().ToString();
                    Properties.Settings.Default.DeviceID = guid;
                }

                Operations.ApiOperations operations = new Operations.ApiOperations();
                var loggedUser = await operations.AuthenticateUser(username, password, Properties.Settings.Default.DeviceID);

                // A null result means the credentials were rejected, and no settings are saved in
                // that case.
                if (loggedUser == null)
                {
                    MessageBox.Show("Invalid username or password");
                    return;
                }

                Properties.Settings.Default.username = tbxUsername.Text;
                Properties.Settings.Default.password = ProtectPassword(pbxPassword.Password);
                Properties.Settings.Default.Save();

                // Volume and device ID are taken from local settings rather than from the server's
                // response, so they replace whatever the returned user held.
                loggedUser.volume = Properties.Settings.Default.volume;
                loggedUser.deviceID = Properties.Settings.Default.DeviceID;

                Globals.LoggedInUser = loggedUser;

                NavigationService.Navigate(new DetailsPage());
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, $"username:{username}");
            }

        }

        private static string ProtectPassword(string password)
        {
            if (String.IsNullOrEmpty(password))
            {
                return password;
            }
            // Encrypts with Windows DPAPI in CurrentUser scope, so only the same Windows account
            // can decrypt the value. The bytes are then Base64-encoded to fit a string setting.
            // Null or empty input passes through unchanged.
            var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        private static string UnprotectPassword(string stored)
        {
            if (String.IsNullOrEmpty(stored))
            {
                return stored;
            }
            // A stored value that isn't valid Base64, or that fails to decrypt (for example under
            // another Windows account), is returned exactly as stored instead of throwing.
            try
            {
                var data = ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch (FormatException)
            {
                return stored;
            }
            catch (CryptographicException)
            {
                return stored;
            }
        }

        private async void ForgotPassword_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!String.IsNullOrEmpty(tbxUsername.Text))
                {
                    Operations.ApiOperations operations = new Operations.ApiOperations();
                    await operations.SendResetCode(tbxUsername.Text);
                    // The panels switch only after the code request returns without an exception.
                    // The read-only username box is filled from the login box.
                    tbxChangeUsername.Text = tbxUsername.Text;
                    pnlLogin.Visibility = Visibility.Hidden;
                    pnlPasswordreset.Visibility = Visibility.Visible;
                }
                else
                {
                    MessageBox.Show("Please enter your username to reset password");
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("There was a problem resetting your password. Please contact support.");
                Globals.LogError(ex, $"Error request password code username:{tbxUsername.Text}");
            }
        }

        private void BackToLogin_Click(object sender, RoutedEventArgs e)
        {
            // Clears the code and both new-password boxes so they are empty the next time the
            // reset panel opens.
            tbxCode.Text = string.Empty;
            pbxChangePassword.Password = string.Empty;
            pbxConfirmPassword.Password = string.Empty;

            pnlLogin.Visibility = Visibility.Visible;
            pnlPasswordreset.Visibility = Visibility.Hidden;
        }

        private async void btnChangePassword_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (pbxChangePassword.Password != pbxConfirmPassword.Password)
                {
                    MessageBox.Show("Passwords do no match.");
                    return;
                }

                Operations.ApiOperations operations = new Operations.ApiOperations();
                // Sends the username from the login box, the same value ForgotPassword_Click copied
                // into the read-only box. OK returns to the login panel and Unauthorized reports a
                // bad or expired code. Any other status shows no message and leaves the reset
                // panel open.
                var success = await operations.UpdatePassword(tbxUsername.Text, pbxChangePassword.Password, tbxCode.Text);
                if (success == System.Net.HttpStatusCode.OK)
                {
                    MessageBox.Show("Your password has been updated.");
                    pnlLogin.Visibility = Visibility.Visible;
                    pnlPasswordreset.Visibility = Visibility.Hidden;
                }
                else if(success == System.Net.HttpStatusCode.Unauthorized)
                {
                    MessageBox.Show("You have entered an invalid code or code has been expired.");
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("There was a problem resetting your password. Please contact support.");
                Globals.LogError(ex, $"Error updating password code username:{tbxUsername.Text} code:{tbxCode.Text}");
            }
        }
    }
}
