/*
 * Code-behind for two views. ImageImportControl only loads its XAML. ImageImportDetailsView, once
 * Initialize has wired it to its view model, calls the inherited SignalDone when the view model
 * raises SkipImage or ImportImage, or when the OK button is clicked.
 */
using System.Windows;
using System.Windows.Controls;
using Maps.Plugins.Data.ImportExport;
using Maps.Plugins.Views;
using Maps.UI.ViewModels;

namespace Maps.UI.Views
{
    public partial class ImageImportControl : UserControl
    {
        public ImageImportControl()
        {
            InitializeComponent();
        }
    }

    public partial class ImageImportDetailsView : UserControlBase
    {
        public ImageImportDetailsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Call this after DataContext holds an ImageImportDetailsViewModel, or nothing is
        /// subscribed. Each call adds both handlers again.
        /// </summary>
        public void Initialize()
        {
            var viewModel = DataContext as ImageImportDetailsViewModel;
            if (viewModel != null)
            {

                viewModel.SkipImage += viewModel_SkipImage;
                viewModel.ImportImage += viewModel_ImportImage;
            }
        }

        private void viewModel_ImportImage(object sender, System.EventArgs e)
        {
            SignalDone();
        }

        void viewModel_SkipImage(object sender, System.EventArgs e)
        {
            SignalDone();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            SignalDone();
        }
    }
}
