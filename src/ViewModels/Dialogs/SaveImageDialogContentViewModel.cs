/*
 * Holds a message and an image file path for a dialog. Setting the path loads that file into a
 * frozen bitmap that the view can bind to, and a command hands the path to Process.Start. Failed
 * loads are logged as warnings and publish a null bitmap.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Maps.Common.Services;
using Maps.Common.Services.Logging;
using Maps.Plugins.ViewModels;

namespace Maps.UI.ViewModels.Dialogs
{
    /// <summary>
    /// A ViewModel to use with a DialogWindow.
    /// The ViewModel should contain the message and the image shown.
    /// </summary>
    public class SaveImageDialogContentViewModel : ViewModelBase
    {
        private string message;
        private string imagePath;
        private BitmapSource imageBitmapSource;

        public SaveImageDialogContentViewModel()
        {
            // The command runs Process.Start on whatever ImagePath holds when it is invoked.
            OpenImageCommand = new MapsCommand(_ =>
            {
                Process.Start(ImagePath);
            }, nameof(OpenImageCommand), false);
        }
        public ICommand OpenImageCommand { get; }

        public string Message
        {
            get { return message; }
            set
            {
                message = value;
                OnPropertyChanged(nameof(Message));
            }
        }

        public string ImagePath
        {
            get { return imagePath; }
            set
            {
                imagePath = value;
                OnPropertyChanged(nameof(ImagePath));
                // Each path assignment reloads the bitmap, so ImageBitmapSource follows ImagePath.
                UpdateBitmapSource();
            }
        }

        public BitmapSource ImageBitmapSource
        {
            get { return imageBitmapSource; }
            set
            {
                imageBitmapSource = value;
                OnPropertyChanged(nameof(ImageBitmapSource));
            }
        }

        private void UpdateBitmapSource()
        {
            // A null path skips loading, so the previously published bitmap stays in place.
            if (imagePath != null)
            {
                BitmapImage bitmap = null;

                try
                {
                    bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(ImagePath, UriKind.RelativeOrAbsolute);
                    // OnLoad reads the whole image during EndInit, so the file is not held open
                    // afterwards and read errors surface inside this try.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    // Freezing makes the bitmap immutable, which lets threads other than the
                    // creating one use it.
                    bitmap.Freeze();
                }
                catch (Exception ex)
                {
                    bitmap = null;
                    MapsServices.GetService<ILoggingService>().LogWarning($"Cannot create bitmap image from file: {imagePath}", Originator.UI, ex);
                }
                finally
                {
                    // Runs on success and failure alike, so an unreadable file replaces any older
                    // image with null.
                    ImageBitmapSource = bitmap;
                }
            }
        }
    }
}
