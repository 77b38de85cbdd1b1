/*
 * Dialog for naming a workspace in one of three modes chosen at construction: create, rename, or
 * copy an existing workspace under a new name. The constructor stores the mode and the source
 * profile and prefills the name box. The Save click then builds the profile to send, awaits the
 * matching ApiOperations call, and closes the dialog only when that call reports success.
 */
using TellaLor.Models;
using Newtonsoft.Json;
using System;
using System.Windows;

namespace TellaLor.Pages
{
    /// <summary>
    /// Interaction logic for EditWorkspace.xaml
    /// </summary>
    public partial class EditWorkspace : Window
    {
        private WorkspaceEditType EditType;
        private StrikeProfiles Profile;

        public EditWorkspace(WorkspaceEditType type,StrikeProfiles profile)
        {
            InitializeComponent();
            // The dialog is owned by the main window and centered on screen. The name is prefilled
            // only in Update and SaveAs, and SaveAs uses the same title as Insert.
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            this.Owner = Application.Current.MainWindow;
            EditType = type;
            Profile = profile;
            switch (type)
            {
                case WorkspaceEditType.Insert:
                    {
                    this.Title = "Creating new workspace";
                        break;
                    }
                case WorkspaceEditType.Update:
                    {
                        this.Title = "Update workspace name";
                        this.Name.Text = Profile.Name;
                        break;
                    }
                case WorkspaceEditType.SaveAs:
                    {
                        this.Title = "Creating new workspace";
                        this.Name.Text = Profile.Name;
                        break;
                    }
                default:
                    { break; }
            }
        }

        private async void btnSaveWorkspace_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (EditType == WorkspaceEditType.Insert)
                {
                    // Insert sends a fresh profile that carries only the typed name. A false
                    // result leaves the dialog open so the user can try again.
                    StrikeProfiles profile = new StrikeProfiles();
                    profile.Name = this.Name.Text;
                    Operations.ApiOperations operations = new Operations.ApiOperations();
                    var success = await operations.SaveWorkspace(profile);
                    if(success)
                    {
                        this.Close();
                    }
                }
                else if(EditType == WorkspaceEditType.Update)
                {
                    // Update writes the typed name into the caller's profile object before saving,
                    // so that object holds the new name whatever the server returns.
                    Profile.Name = this.Name.Text;
                    Operations.ApiOperations operations = new Operations.ApiOperations();
                    var success = await operations.SaveWorkspace(Profile);
                    if (success)
                    {
                        this.Close();
                    }
                }
                else if (EditType == WorkspaceEditType.SaveAs)
                {
                    StrikeProfiles profile = new StrikeProfiles();
                    profile.Name = this.Name.Text;
                    // SaveAs sends a new profile with the typed name and the source workspace's
                    // StrikeProfileID, and goes through SaveAsWorkspace rather than SaveWorkspace.
                    profile.StrikeProfileID = Profile.StrikeProfileID;
                    Operations.ApiOperations operations = new Operations.ApiOperations();
                    var success = await operations.SaveAsWorkspace(profile);
                    if (success)
                    {
                        this.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, together with the profile given to the constructor in
                // serialized form; the dialog stays open.
                Globals.LogError(ex, $"Error saving workspace {JsonConvert.SerializeObject(Profile)}");
            }       
        }
    }
}
