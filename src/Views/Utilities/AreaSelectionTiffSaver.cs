/*
 * Renders the selected area of a ViewerControl to a single bitmap in a background run and saves it
 * in a format chosen from the file extension. Control properties are read when the saver is
 * constructed and handed to the background render. Any failure is logged and stored in Exception,
 * and the file at the target path is deleted.
 */
using System;
using System.IO;
using Maps.Common.Various;
using Maps.Plugins.Services;
using Maps.UI.ViewModels;
using Maps.UI.Views;

namespace Maps.UI.Views.Utilities
{
    public class AreaSelectionTiffSaver : BackgroundProcess
    {
        private SaveSelectionRequestEventArgs args;
        private ViewerControl viewerControl;
        private ViewerControl.ControlPropertiesForGetSelection props;

        public AreaSelectionTiffSaver(ViewerControl viewerControl, SaveSelectionRequestEventArgs args)
            : base(true)
        {
            this.args = args;
            // Read at construction time, before RunInternal runs in the background, and reused for
            // the render there.
            this.props = viewerControl.GetPropertiesForGetSelection();
            this.viewerControl = viewerControl;
        }

        protected override void RunInternal()
        {
            try
            {
                // The third argument is the inverse of AddScaleBar; the bitmap is disposed once it
                // has been saved.
                using (System.Drawing.Bitmap bitmap = viewerControl.GetSelectionFromBackgroundThread(args.Area, args.TargetSize, !args.AddScaleBar, props))
                {
                    string fileName = this.args.Filename;
                    fileName.Trim();
                    if (fileName.Length > 0)
                    {
                        // The extension is compared in lower case, so ".PNG" and ".png" both save
                        // as PNG; any other extension falls through to the single-argument Save.
                        switch (Path.GetExtension(fileName).ToLower())
                        {
                            case ".png":
                                bitmap.Save(fileName, System.Drawing.Imaging.ImageFormat.Png);
                                break;
                            case ".tif":
                            case ".tiff":
                                bitmap.Save(fileName, System.Drawing.Imaging.ImageFormat.Tiff);
                                break;
                            case ".bmp":
                                bitmap.Save(fileName, System.Drawing.Imaging.ImageFormat.Bmp);
                                break;
                            case ".jpg":
                            case ".jpeg":
                                bitmap.Save(fileName, System.Drawing.Imaging.ImageFormat.Jpeg);
                                break;
                            default:
                                bitmap.Save(fileName);
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception thrown during selection save to Tiff", ex);
                this.Exception = ex;
                // Deletes whatever file is at the target path, including a partially written save.
                if (!string.IsNullOrEmpty(this.args.Filename))
                {
                    try
                    {
                        File.Delete(this.args.Filename);
                    }
                    catch (Exception ex2)
                    {
                        Log.Error("Exception thrown deleting Tiff image saved selection from disk", ex2);
                    }
                }
            }
        }
    }
}
