/*
 * Code-behind of a message box whose icon template, sound and button handling come from a
 * MessageBoxViewModel DataContext. When loaded, it takes a ControlTemplate resource named by
 * CustomImageSource for the custom image and plays the system sound that matches the dialog icon.
 * A button click passes the button's label to the view model and then raises ViewDone.
 */
using System;
using System.Media;
using System.Windows;
using System.Windows.Controls;

namespace Maps.UI.Views
{
    using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
    using Maps.UI.ViewModels;
    using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;

    public partial class MessageBoxView : UserControl
    {
        public MessageBoxView()
        {
            this.InitializeComponent();
            this.Loaded += this.MessageBoxView_Loaded;
        }

        private void MessageBoxView_Loaded(object sender, RoutedEventArgs e)
        {
            string source = ((MessageBoxViewModel)this.DataContext).CustomImageSource;

            // A null name, or a resource that is not a ControlTemplate, leaves the image's own
            // template in place.
            if (source != null)
            {
                var template = this.FindResource(source) as ControlTemplate;
                if (template != null)
                {
                    this.imageCustom.Template = template;
                }
            }

            // Icon values other than these four play no sound.
            switch (((MessageBoxViewModel)this.DataContext).Image)
            {
                case MessageDialog.DialogIcon.Information:
                    SystemSounds.Asterisk.Play();
                    break;
                case MessageDialog.DialogIcon.Error:
                    SystemSounds.Hand.Play();
                    break;
                case MessageDialog.DialogIcon.Warning:
                    SystemSounds.Exclamation.Play();
                    break;
                case MessageDialog.DialogIcon.Question:
                    SystemSounds.Question.Play();
                    break;
            }
        }

        public event EventHandler ViewDone;

        private void button_Click(object sender, RoutedEventArgs e)
        {
            ((MessageBoxViewModel)this.DataContext).ButtonClicked((string)((Button)sender).Content);
            // Raised after the view model has recorded the click, so handlers see the result.
            this.ViewDone?.Invoke(this, EventArgs.Empty);
        }
    }
}
