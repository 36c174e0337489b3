/*
 * Holds the help address shown to the user, which starts at the home address given to the
 * constructor and can be set back to it by a command. The setter raises a change notification only
 * when the new value differs, and GoHome simply reassigns the stored home address through that
 * setter.
 */
using Maps.Plugins.ViewModels;
using Maps.Plugins.ViewModels.Messaging;
using System.Windows.Input;

namespace Maps.UI.ViewModels
{
    public class UserHelpViewModel : ViewModelBase
    {
        /// <summary>
        /// Fixed at construction; GoHome restores the address to this value.
        /// </summary>
        private readonly string homeAddress;

        private string userHelpAddress;

        public UserHelpViewModel(string homeAddress)
        {
            this.homeAddress = homeAddress;

            this.UserHelpAddress = homeAddress;

            this.GoHomeCommand = new MapsCommand(_ => this.GoHome(), nameof(this.GoHomeCommand), false);
        }

        public string UserHelpAddress
        {
            get => this.userHelpAddress;

            set 
            { 
                // Assigning the current value again raises no notification.
                if (this.userHelpAddress != value)
                {
                    this.userHelpAddress = value;
                    this.OnPropertyChanged(nameof(this.UserHelpAddress));
                }
            }
        }

        public ICommand GoHomeCommand { get; }

        private void GoHome()
        {
            this.UserHelpAddress = this.homeAddress;
        }

    }
}
