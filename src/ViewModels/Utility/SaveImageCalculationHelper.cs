using System;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;

namespace Maps.UI.ViewModels.Utility
{
    /// <summary>
    /// Contain characteristic calculation from the respective unit
    /// </summary>
    public class SaveImageCalculationHelper
    {
        /// <summary>
        /// Instantiate a helper object based from stage custom range attribute
        /// </summary>
        /// <param name="physicalSize"></param>
        public SaveImageCalculationHelper(SizeLength physicalSize)
        {
            PhysicalWidth = physicalSize.Width;
            PhysicalHeight = physicalSize.Height;
        }

        /// <summary>
        /// The ratio of width to height/length
        /// </summary>
        public double AspectRatio
        {
            get
            {
                // Guards against a zero or negative height by falling back to a square aspect
                // ratio of 1.0.
                if (PhysicalHeight.RawValue > 0)
                {
                    return PhysicalWidth / PhysicalHeight;
                }

                return 1.0;
            }
        }

        /// <summary>
        /// Physical width of the region
        /// </summary>
        public readonly Length PhysicalWidth;
        /// <summary>
        /// Physical height/length of the region
        /// </summary>
        public readonly Length PhysicalHeight;

        private int imageWidth;

        /// <summary>
        /// Image width, in pixels. The value of height will be derived from this
        /// </summary>
        public int ImageWidth
        {
            get { return imageWidth; }
            set
            {
                // Non-positive widths are clamped to 1, which keeps later divisions by ImageWidth
                // from being by zero.
                imageWidth = (value > 0) ? value : 1;
            }
        }

        /// <summary>
        /// Image height, in pixel. It is calculated based from the width and aspect ratio
        /// </summary>
        public int ImageHeight
        {
            // Rounds up, so the height never falls short of the aspect ratio; for example, a width
            // of 1000 with a ratio of 3.0 gives 334.
            get { return (int)Math.Ceiling((ImageWidth / AspectRatio)); }
        }

        /// <summary>
        /// PixelSize, in microns
        /// </summary>
        public Length PixelSize
        {
            get { return PhysicalWidth / ImageWidth; }
            set
            {
                // Convert.ToInt32 rounds to the nearest integer, with halves going to even. A
                // result of zero or less is clamped to 1 by ImageWidth.
                this.ImageWidth = Convert.ToInt32(PhysicalWidth / value);
            }
        }

        /// <summary>
        /// AlignmentScale for X dimension
        /// </summary>
        public double AlignmentScaleX { get; set; } = 1.0;

        /// <summary>
        /// AlignmentScale for Y dimension
        /// </summary>
        public double AlignmentScaleY { get; set; } = 1.0;

        /// <summary>
        /// Not depend on microns. Microns depends on pixelsize and alignment factor
        /// </summary>
        public Length AlignedPhysicalWidth
        {
            get { return AlignmentScaleX * PhysicalWidth; }
        }

        /// <summary>
        /// Not depend on microns. Microns depends on pixelsize and alignment factor
        /// </summary>
        public Length AlignedPhysicalHeight
        {
            get { return AlignmentScaleY * PhysicalHeight; }
        }

        /// <summary>
        /// AlignedPixelWidth, in microns
        /// </summary>
        public Length AlignedPixelWidth
        {
            get { return AlignedPhysicalWidth / ImageWidth; }
            set
            {
                // The width is derived from the scaled physical width, so the alignment scale
                // changes the pixel count for a given pixel size.
                this.ImageWidth = Convert.ToInt32(AlignedPhysicalWidth / value);
            }
        }
    }
}
