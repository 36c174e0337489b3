// Stand-in for the application core's preprocessing parameters of one channel: its gray range and camera scale.
using System;

namespace Rendario.Applications.Perseus.Project
{
    public class ChannelParameters
    {
        public Guid Guid { get; set; }

        public bool IsVisible { get; set; } = true;

        /// <summary>Factor from stored pixel values to camera gray values.</summary>
        public double CameraScale { get; set; } = 1.0;

        /// <summary>Lowest pixel value shown; negative while not set.</summary>
        public double PixelMin { get; set; } = -1;

        /// <summary>Highest pixel value shown; negative while not set.</summary>
        public double PixelMax { get; set; } = -1;

        public void CopyFrom(ChannelParameters other)
        {
            Guid = other.Guid;
            IsVisible = other.IsVisible;
            CameraScale = other.CameraScale;
            PixelMin = other.PixelMin;
            PixelMax = other.PixelMax;
        }
    }
}
