/*
 * Describes a request to save a selected area to a file, with the filename, the project image
 * format, the target size and whether to add a scale bar. OnRequestSaveSelection builds it when it
 * raises RequestSaveSelection, and every value is fixed at construction.
 */
using System;
using System.Drawing;

namespace Maps.UI.ViewModels
{
    public class SaveSelectionRequestEventArgs : EventArgs
    {
        public SaveSelectionRequestEventArgs(AreaSelectionEventArgs area, string filename, Rendario.Applications.Perseus.Project.ImageFormat fileFormat, Size targetSize, bool addScaleBar)
        {
            Area = area;
            Filename = filename;
            FileFormat = fileFormat;
            TargetSize = targetSize;
            AddScaleBar = addScaleBar;
        }

        public AreaSelectionEventArgs Area { get; private set; }
        public string Filename { get; private set; }
        public Rendario.Applications.Perseus.Project.ImageFormat FileFormat { get; private set; }
        public Size TargetSize { get; private set; }
        public bool AddScaleBar { get; private set; }
    }
}
