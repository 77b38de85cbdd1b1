/*
 * One named workspace with its positive and negative colours, as listed by GetStrikeProfiles and
 * posted back to save, delete or make default. Three Visibility getters derive the row button
 * states from IsDefault and from whether StrikeProfileID equals Globals.CurrentProfileID. They
 * change whenever either value changes, but nothing raises notifications for that automatically.
 * After changing IsDefault, callers run NotifyDefaultChanged, which raises PropertyChanged for the
 * name IsDefault only.
 */
using System.Windows;

namespace TellaLor.Models
{
    public class StrikeProfiles: System.ComponentModel.INotifyPropertyChanged
    {
        public int StrikeProfileID { get; set; }
        public string Name { get; set; }
        public string PositiveColor { get; set; }
        public string NegativeColor { get; set; }
        public string DeviceID { get; set; }
        public bool IsDefault { get; set; }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public Visibility DefaultButtonVisibility
        {
            get
            {
                if (IsDefault)
                {
                    return Visibility.Hidden;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
        }
        /// <summary>
        /// The active workspace hides its delete button and shows its check mark. Every other row
        /// shows delete and hides the mark.
        /// </summary>
        public Visibility DeleteButtonVisibility
        {
            get
            {
                if (StrikeProfileID == Globals.CurrentProfileID)
                {
                    return Visibility.Hidden;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
        }
        public Visibility IsCheckedVisibility
        {
            get
            {
                if (StrikeProfileID == Globals.CurrentProfileID)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Hidden;
                }
            }
        }
        private void NotifyPropertyChanged(string propertyName = "")
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        public void NotifyDefaultChanged()
        {
            this.NotifyPropertyChanged("IsDefault");
        }
    }
}
