/*
 * Shows a histogram with a gray-value range for one channel of a tile layer and reports that
 * range, scaled to 0 to 1, when the user applies it. SetTileLayer picks the channel definition,
 * sets up the slider and chooses the scale from the channel's maximum intensity. UnsetTileLayer
 * clears everything back to the defaults. Apply only raises ApplyMinMax, after which subscribers
 * read NormalizedMin and NormalizedMax.
 */
using System;


using System.Windows.Media;



using Rendario.Applications.Perseus.Interfaces;

using Rendario.Applications.Perseus.Project;



using Maps.Common.Types;

using Maps.Plugins.Services;



namespace Maps.UI.ViewModels

{
    /// <summary>

    /// View model for histogram with gray values slider for auto stitching window settings

    /// </summary>

    public class TileAlignmentHistogramViewModel : HistogramSliderViewModel

    {

        private readonly IImagePyramidManager imagePyramidManager;

        private readonly IImageAnalysisManager imageAnalysisManager;

        private TileLayer tileLayer;

        private int channel;

        private int planeIndex;

        private ChannelDefinition channelDefinition;

        private double valueScale;

        private Histogram histogram;



        public TileAlignmentHistogramViewModel(IPerseusApplication perseusApplication)

        {

            this.imagePyramidManager = perseusApplication.ImagePyramidManager;

            this.imageAnalysisManager = perseusApplication.ImageAnalysisManager;



            tileLayer = null;

            channel = -1;

            planeIndex = -1;

            channelDefinition = null;

            valueScale = 1;

            histogram = null;

        }



        public event EventHandler ApplyMinMax;



        protected override void Apply()

        {

            OnApplyMinMax();

        }



        protected override void Close() { }



        /// <summary>
        /// Divides by the channel's full range. For example, GrayMin 128 on an 8-bit channel gives
        /// about 0.502, and GrayMax 65535 on a 16-bit channel gives 1.0. Before a channel is set
        /// the scale is 1.
        /// </summary>
        public float NormalizedMin => (float)(GrayMin / valueScale);

        public float NormalizedMax => (float)(GrayMax / valueScale);



        public void SetTileLayer(TileLayer tileLayer, int channel, int planeIndex)

        {

            this.tileLayer = tileLayer;

            this.channel = channel;

            this.planeIndex = planeIndex;

            channelDefinition = null;

            // State is reset before the null checks, so an early return leaves no data from the
            // previous layer.
            valueScale = 1;

            histogram = null;



            if (tileLayer == null)

            {

                return;

            }



            channelDefinition = tileLayer.ChannelDefinitions[channel];

            if (channelDefinition == null)

            {

                return;

            }



            Setup(channelDefinition);

            // Channels whose maximum intensity is at most 255 are scaled as 8-bit, all others as
            // 16-bit.
            valueScale = (histogramService.GetOrCreateHistogram(channelDefinition.Guid).MaxPixelIntensity <= 255) ? 255 : 65535;

            CloseButtonIsVisible = false;

            ApplyButtonIsVisible = true;

            TitleTextColor = Colors.Black;

            UpdateHistogram(histogramService.GetOrCreateHistogram(channelDefinition.Guid));

        }



        public void UnsetTileLayer()

        {

            tileLayer = null;


            channel = -1;

            planeIndex = -1;

            channelDefinition = null;

            valueScale = 1;

            histogram = null;



            Setup(null);

            UpdateHistogram(histogram);

        }



        private void OnApplyMinMax()

        {

            ApplyMinMax?.Invoke(this, EventArgs.Empty);

        }

    }

}
