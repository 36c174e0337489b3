/*
 * Manages how a modal window and its MetadataViewerWindowViewModel close each other, from either
 * side, without each side closing the other twice. The window subscribes to the view model's
 * Closing and IsFocusRequired events whenever its DataContext changes. A close started by the view
 * model marks the view model closed and closes the window. A close started by the user is
 * cancelled when AllowClosing is false, and otherwise goes to CloseCommand. Two flags record which
 * side started the close.
 */
namespace Maps.UI.Views
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
    using Maps.UI.ViewModels;
    using WpfTranslationLibrary;

    /// <summary>
    /// Interaction logic for MetadataViewerWindow.xaml
    /// </summary>
    public partial class MetadataViewerWindow : TranslationModal
    {
        private bool isClosingFromView;

        private bool isClosingFromViewModel;

        private MetadataViewerWindowViewModel metadataViewerWindowViewModel =>
            (MetadataViewerWindowViewModel)DataContext;

        /// <summary>
        /// True when the DataContext is not an IWindowViewModelBase; otherwise the view model's
        /// AllowClosing decides.
        /// </summary>
        private bool AllowClosing =>
            !(DataContext is IWindowViewModelBase windowViewModelBase) || windowViewModelBase.AllowClosing;


        public MetadataViewerWindow()
        {
            this.InitializeComponent();

            this.DataContextChanged += MetadataViewerWindow_DataContextChanged;
        }

        private void MetadataViewerWindow_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detaching the old view model first means only the current one can close or focus the
            // window.
            if (e.OldValue is MetadataViewerWindowViewModel oldDataContext)
            {
                oldDataContext.Closing -= MetadataViewerWindowViewModel_Closing;
                oldDataContext.IsFocusRequired -= MetadataViewerWindow_IsFocusRequired;
            }

            if (e.NewValue is MetadataViewerWindowViewModel newDataContext)
            {
                newDataContext.Closing += MetadataViewerWindowViewModel_Closing;
                newDataContext.IsFocusRequired += MetadataViewerWindow_IsFocusRequired;
            }
            // A view model that is already closing when attached is handled right away.
            if (metadataViewerWindowViewModel?.IsClosing == true)
            {
                MetadataViewerWindowViewModel_Closing(metadataViewerWindowViewModel, EventArgs.Empty);
            }
        }

        private void MetadataViewerWindowViewModel_Closing(object sender, EventArgs e)
        {
            // Invoke runs the body on the window's thread and blocks the caller until it finishes.
            Dispatcher.Invoke(() =>
            {
                if (metadataViewerWindowViewModel != null)
                {
                    metadataViewerWindowViewModel.SetClosed();
                    metadataViewerWindowViewModel.IsFocusRequired -= MetadataViewerWindow_IsFocusRequired;
                }

                // Stops watching DataContext, so a later change cannot subscribe a closing window
                // again.
                DataContextChanged -= MetadataViewerWindow_DataContextChanged;

                // When the user began the close, isClosingFromView is already set and the window
                // is closing, so Close is not called again.
                if (!isClosingFromView)
                {
                    ClosingFromViewModel();
                }
            });
        }

        private void ClosingFromViewModel()
        {
            // Set before Close so the Closing handler lets this close through whatever
            // AllowClosing says.
            isClosingFromViewModel = true; 
            Close();
        }

        private void MetadataViewerWindow_Closing(object sender, CancelEventArgs e)
        {
            // It is possible that a custom window viewmodel wants to control the close process
            if (!isClosingFromViewModel && !AllowClosing)
            {
                e.Cancel = true;
            }
            else
            {
                if (metadataViewerWindowViewModel != null)
                {
                    isClosingFromView = true;
                    metadataViewerWindowViewModel.CloseCommand.Execute(null);
                }
            }
        }

        private void MetadataViewerWindow_IsFocusRequired(object sender, EventArgs e)
        {
            // Restores a minimized or maximized window before taking focus.
            this.WindowState = WindowState.Normal;
            this.Focus();
        }
    }
}
