/*
 * Pairs a selected area with a target size; OnRequestImageFromRegion builds this when it raises
 * RequestImageFromRegion, and both values are fixed afterwards.
 */
using System;
using System.Drawing;

namespace Maps.UI.ViewModels
{
    public class RequestImageFromRegionEventArgs : EventArgs
    {
        public RequestImageFromRegionEventArgs(AreaSelectionEventArgs area, Size targetSize)
        {
            Area = area;
            TargetSize = targetSize;
        }

        public AreaSelectionEventArgs Area { get; private set; }
        public Size TargetSize { get; private set; }
    }
}
