/*
 * Holds the connection status shown on the details page: a ping text and two visibility flags.
 * Each setter raises PropertyChanged through RaisePropertyChange so that bound controls refresh.
 */
using System.ComponentModel;
using System.Windows;

namespace TellaLor.Pages
{
    class DetailsPageViewModel : INotifyPropertyChanged
    {
        #region Properties
        public event PropertyChangedEventHandler PropertyChanged;


        private string _pingStatus = string.Empty;

        public string PingStatus
        {
            get { return _pingStatus; }
            set
            {
                // The setter raises the event even when the new value equals the old one. The
                // property-name string is all that ties the notification to a binding, so it must
                // match the property name exactly.
                _pingStatus = value;
                this.RaisePropertyChange("PingStatus");
            }
        }

        // The RaisePropertyChange function
        public void RaisePropertyChange(string propertyname)
        {
            // With no subscribers the event is null, so it is checked before it is invoked to
            // avoid a NullReferenceException.
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyname));
            }
        }

        private Visibility _StatusConnectedVisibility = Visibility.Hidden;

        public Visibility StatusConnectedVisibility
        {
            get { return _StatusConnectedVisibility; }
            set
            {
                _StatusConnectedVisibility = value;
                RaisePropertyChange("StatusConnectedVisibility");
            }
        }

        private Visibility _StatusDisconnectedVisibility = Visibility.Hidden;

        public Visibility StatusDisconnectedVisibility
        {
            get { return _StatusDisconnectedVisibility; }
            set
            {
                _StatusDisconnectedVisibility = value;
                RaisePropertyChange("StatusDisconnectedVisibility");
            }
        }
        #endregion
    }
}
