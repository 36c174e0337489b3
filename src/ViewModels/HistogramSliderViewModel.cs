/*
 * Keeps a histogram-driven intensity slider in step with one channel definition. Setup detaches
 * from the previous channel and loads a cloned histogram for the new one. It then copies the
 * channel's user min and max, colour, lookup table name, title and inversion, and keeps them in
 * sync through the channel's PropertyChanged; a null channel resets the slider to a 0–255 range
 * with its controls disabled. UpdateHistogram derives the slider range, the default auto-range
 * limits and the enabled flags from the histogram. Every change to GrayMin or GrayMax recomputes
 * the share of pixels inside the window, and derived classes supply Apply and Close for the
 * matching commands.
 */
using System;
using System.Windows.Media;

using Maps.Common.Services;
using Maps.Common.Types;
using Maps.Common.Various;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;

using Maps.Plugins.Interfaces;
using Maps.Plugins.ViewModels;
using Maps.Common.PerseusBase.Settings;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services;

namespace Maps.UI.ViewModels
{
    public abstract class HistogramSliderViewModel : ViewModelBase, IHistogramSliderViewModel
    {
        /// <summary>
        /// Field initialisers run before the constructor body, so both services are resolved as
        /// soon as an instance is created.
        /// </summary>
        protected readonly IHistogramService histogramService = MapsServices.GetService<IHistogramService>();
        /// <summary>
        /// The black and white tail percentages used for auto range come from these settings.
        /// </summary>
        protected readonly IHistogramSettings histogramSettings = MapsServices.GetService<IConfigurationService>().GetSettings<IHistogramSettings>();

        /// <summary>
        /// This is the channel whose PropertyChanged is currently subscribed; Setup and OnDispose
        /// detach from it.
        /// </summary>
        private ChannelDefinition channelDefinition = null;

        /// <summary>
        /// These hold the auto-range limits taken from the histogram's tails and are exposed as
        /// DefaultGrayMin and DefaultGrayMax.
        /// </summary>
        private double defaultGrayMin = 0;
        private double defaultGrayMax = 0;

        private bool titleVisible = true;
        private bool applyButtonIsVisible = false;
        private bool applyEnabled = true;
        private bool autoRangeEnabled = true;
        private string title = null;
        private Color sliderMaxColor;
        private Color titleTextColor = Colors.Black;
        private bool histogramVisible = true;
        private string lutName = null;
        private IHistogram histogram = null;

        /// <summary>
        /// This is the user's intensity window; its setters keep min no greater than max and
        /// recompute the percentage.
        /// </summary>
        private double grayMax = 0;
        private double grayMin = 0;
        /// <summary>
        /// This is the slider's outer range; assigning RangeMax also resets the step sizes.
        /// </summary>
        private double rangeMax = 0;
        private double rangeMin = 0;
        private double smallChange = 0;
        private double largeChange = 0;

        private bool closeButtonIsVisible = false;
        private bool parametricEnabled = true;
        private bool parametricHistogram = false;
        private bool zoomIntoHistogram = false;
        private bool zoomIntoHistogramEnabled = true;
        private bool isInvertedEnabled = true;
        private bool isInverted = false;
        private bool isInvertedIsVisible = false;
        private Percentage histogramPercentage;

        protected HistogramSliderViewModel()
        {
            // Apply and Close are abstract, so derived classes define what those two commands do.
            CloseCommand = new MapsCommand(_ => Close());
            ApplyCommand = new MapsCommand(_ => Apply());
            AutoRangeCommand = new MapsCommand(_ => AutoRange());
        }

        protected abstract void Apply();

        protected abstract void Close();

        protected void Setup(ChannelDefinition newChannelDefinition)
        {

            // The previous channel is detached before it is replaced, so its later changes no
            // longer reach this slider.
            if (channelDefinition != null)
            {
                channelDefinition.PropertyChanged -= channelDefinition_PropertyChanged;
            }

            channelDefinition = newChannelDefinition;

            if (channelDefinition != null)
            {

                // Only a concrete Histogram is used; if the service returns another type, the
                // histogram shown stays as it was.
                var hist = histogramService.GetOrCreateHistogram(channelDefinition.Guid) as Histogram;
                if (hist != null)
                {
                    // The histogram is set before GrayMin and GrayMax, so RangeMax is already in
                    // place when their setters decide whether to floor the new values.
                    UpdateHistogram(hist.Clone());
                }

                // Values are copied from the channel here, and the setters in this class never
                // write back, so changes flow only from channel to slider.
                GrayMin = channelDefinition.UserMinPixelIntensity;
                GrayMax = channelDefinition.UserMaxPixelIntensity;
                SliderMaxColor = channelDefinition.IntensityColor;
                LutName = channelDefinition.LookupTableName;
                Title = channelDefinition.DisplayName;
                IsInverted =  channelDefinition.InvertIntensity;


                // The subscription is made after the initial copy, so the handler only sees later
                // changes.
                channelDefinition.PropertyChanged += channelDefinition_PropertyChanged;

                ApplyEnabled = true;
                AutoRangeEnabled = true;
                IsInvertedEnabled = true;
                ZoomIntoHistogramEnabled = true;

            }
            else
            {
                // Clearing the histogram also resets the range and defaults to 0–255 and hides the
                // histogram display.
                UpdateHistogram(null);

                GrayMin = 0;
                GrayMax = 255;

                SliderMaxColor = Colors.White;
                LutName = null;
                Title = string.Empty;
                IsInverted = false;

                ApplyEnabled = false;
                AutoRangeEnabled = false;
                IsInvertedEnabled = false;
                ZoomIntoHistogramEnabled = false;
            }
            
        }

        private void channelDefinition_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Each known property name is copied through its setter, so the usual change checks
            // and notices apply; any other name is ignored.
            if (e.PropertyName == "DisplayName")
            {
                Title = ((ChannelDefinition)sender).DisplayName;
            }
            else if (e.PropertyName == "IntensityColor")
            {
                SliderMaxColor = ((ChannelDefinition)sender).IntensityColor;
            }
            else if (e.PropertyName == "LookupTableName")
            {
                LutName = ((ChannelDefinition)sender).LookupTableName;
            }
            else if (e.PropertyName == "UserMinPixelIntensity")
            {
                GrayMin = ((ChannelDefinition)sender).UserMinPixelIntensity;
            }
            else if (e.PropertyName == "UserMaxPixelIntensity")
            {
                GrayMax = ((ChannelDefinition)sender).UserMaxPixelIntensity;
            }
            else if (e.PropertyName == "InvertIntensity")
            {
                IsInverted = ((ChannelDefinition)sender).InvertIntensity;
                
            }
        }

        protected virtual void UpdateHistogram(IHistogram histogram)
        {
            Histogram = histogram;
            UpdateHistogramPercentage();

            // A histogram with zero values is treated the same as no histogram.
            if (histogram != null && histogram.NumValues > 0)
            {

                // Zoomed mode narrows the slider range to the window returned by GetZoomedMin and
                // GetZoomedMax; the default auto-range limits are computed the same way in both
                // modes.
                if (ZoomIntoHistogram)
                {
                    RangeMin = GetZoomedMin();
                    RangeMax = GetZoomedMax();
                    DefaultGrayMin = histogram.GetPixelMin(histogramSettings.BlackTailPercent);
                    DefaultGrayMax = histogram.GetPixelMax(histogramSettings.WhiteTailPercent, histogramSettings.BlackTailPercent);
                }
                else
                {
                    // When not zoomed, the slider spans the histogram's full minimum to maximum
                    // intensity.
                    RangeMin = histogram.MinPixelIntensity;
                    RangeMax = histogram.MaxPixelIntensity;
                    DefaultGrayMin = histogram.GetPixelMin(histogramSettings.BlackTailPercent);
                    DefaultGrayMax = histogram.GetPixelMax(histogramSettings.WhiteTailPercent, histogramSettings.BlackTailPercent);
                }

                ParametricEnabled = true;
                HistogramVisible = true;
            }
            else
            {
                // This fallback 0–255 range also serves as the default window, and the parametric
                // display is disabled.
                RangeMin = 0;
                RangeMax = 255;
                DefaultGrayMin = 0;
                DefaultGrayMax = 255;

                ParametricEnabled = false;
                HistogramVisible = false;
            }
        }

        protected virtual double GetZoomedMax()
        {
            // By default the zoomed range is the current gray window; derived classes can override
            // this.
            return GrayMax;
        }

        protected virtual double GetZoomedMin()
        {
            return GrayMin;
        }

        public bool TitleVisible
        {
            get
            {
                return titleVisible;
            }
            set
            {
                if (titleVisible != value)
                {
                    titleVisible = value;
                    OnPropertyChanged("TitleVisible");
                }
            }
        }

        public double DefaultGrayMin
        {
            get
            {
                return defaultGrayMin;
            }
            set
            {
                // DoubleEqualsWithDelta filters out changes within its tolerance, so near-equal
                // assignments raise no notice.
                if (!defaultGrayMin.DoubleEqualsWithDelta(value))
                {
                    defaultGrayMin = value;
                    OnPropertyChanged("DefaultGrayMin");
                }
            }
        }

        public double DefaultGrayMax
        {
            get
            {
                return defaultGrayMax;
            }
            set
            {
                if (!defaultGrayMax.DoubleEqualsWithDelta(value))
                {
                    defaultGrayMax = value;
                    OnPropertyChanged("DefaultGrayMax");
                }
            }
        }

        public IMapsCommand ApplyCommand { get; }
        public bool ApplyEnabled
        {
            get
            {
                return applyEnabled;
            }
            set
            {
                if (applyEnabled != value)
                {
                    applyEnabled = value;
                    OnPropertyChanged("ApplyEnabled");
                }
            }
        }

        public virtual bool ApplyButtonIsVisible
        {
            get
            {
                return applyButtonIsVisible;
            }
            set
            {
                if (applyButtonIsVisible != value)
                {
                    applyButtonIsVisible = value;
                    OnPropertyChanged("ApplyButtonIsVisible");
                }
            }
        }

        public bool AutoRangeEnabled
        {
            get
            {
                return autoRangeEnabled;
            }
            set
            {
                if (autoRangeEnabled != value)
                {
                    autoRangeEnabled = value;
                    OnPropertyChanged("AutoRangeEnabled");
                }
            }
        }
        public IMapsCommand AutoRangeCommand { get; }

        protected void AutoRange()
        {
            // Turning zoom off first widens the range to the full histogram before the new window
            // is computed.
            ZoomIntoHistogram = false;

            // Without settings both tails are zero, so the limits come from the histogram with no
            // pixels excluded at either end.
            if (histogramSettings != null)
            {
                DefaultGrayMin = histogram.GetPixelMin(histogramSettings.BlackTailPercent);
                DefaultGrayMax = histogram.GetPixelMax(histogramSettings.WhiteTailPercent, histogramSettings.BlackTailPercent);
            }
            else
            {
                DefaultGrayMin = histogram.GetPixelMin(0.0f);
                DefaultGrayMax = histogram.GetPixelMax(0.0f,0.0f);
            }

            // The values are assigned through the setters, so the window is floored, kept in order
            // and its percentage recomputed.
            GrayMin = DefaultGrayMin;
            GrayMax = DefaultGrayMax;
        }

        /// <summary>
        /// These are get-only auto-properties, so they stay false in this class unless a derived
        /// class overrides them.
        /// </summary>
        public virtual bool AutoCBVisible { get; }
        public virtual bool AutoCBEnabled { get; }
        public virtual bool AutoCBCorrection { get; set; }

        private void UpdateHistogramPercentage()
        {
            // Update the percentage of pixels in the image that fall within the histogram window.
            if (Histogram != null)
            {
                // The percentage equals the pixels counted in the bins spanned by GrayMin to
                // GrayMax, divided by NumValues, times 100.
                long numPixels = Histogram.NumValues;
                long counter = 0;

                double max = Histogram.MaxPixelIntensity;
                double min = Histogram.MinPixelIntensity;
                // If intensityRange is zero, the divisions below yield NaN or infinity, and the
                // range checks replace those with 0 or 1.
                double intensityRange = max - min;

                // Percentage is calculated by finding the histogram bin using min and max, and adding the bins between.

                // Find the range of the histogram window.
                double graySliderBeginning = GrayMin;
                double graySliderEnd = GrayMax;

                // Find the minimum bin within the histogram window.
                double minPercentage = (graySliderBeginning - Histogram.MinPixelIntensity) / intensityRange;
                // The negated test also catches NaN, which a plain out-of-range test would let
                // through.
                if (!(minPercentage >= 0 && minPercentage <= 1))
                {
                    minPercentage = 0;
                }
                // Example: with MinPixelIntensity 0, MaxPixelIntensity 255, 256 bins and GrayMin
                // 64, the value is 64/255 × 255 = 64, so minBin is 64; Convert.ToUInt16 rounds to
                // the nearest integer instead of truncating.
                UInt16 minBin = Convert.ToUInt16(minPercentage * (Histogram.NumBins - 1));

                // Find the max bin within the histogram window.
                double maxPercentage = (graySliderEnd - Histogram.MinPixelIntensity) / intensityRange;
                if (!(maxPercentage >= 0 && maxPercentage <= 1))
                {
                    // A window end outside the histogram on either side counts as the last bin.
                    maxPercentage = 1;
                }
                UInt16 maxBin = Convert.ToUInt16(maxPercentage * (Histogram.NumBins - 1));

                // Get the number of pixels represented within the histogram window by adding up bins.
                for (int bin = minBin; bin <= maxBin; bin++)
                {
                    // Both ends are inclusive: with GrayMax 128 in the same example, maxBin is
                    // 128, so bins 64 to 128, 65 in all, are summed.
                    counter += Histogram.Bins[bin];
                }

                // Determine the percentage of pixels represented by the histogram's window (between minimum and maximum range).
                HistogramPercentage = new Percentage(((double)counter / (double)numPixels) * 100);
            }
            else
            {
                // Without a histogram, the percentage resets to its default value.
                HistogramPercentage = default(Percentage);
            }
        }

        public virtual string Title
        {
            get
            {
                return title;
            }
            set
            {
                if (title != value)
                {
                    title = value;
                    OnPropertyChanged("Title");
                }
            }
        }

        public Color TitleTextColor
        {
            get
            {
                return titleTextColor;
            }
            set
            {
                if (titleTextColor != value)
                {
                    titleTextColor = value;
                    OnPropertyChanged("TitleTextColor");
                }
            }
        }

        public virtual Color SliderMaxColor
        {
            get
            {
                return sliderMaxColor;
            }
            set
            {
                if (sliderMaxColor != value)
                {
                    sliderMaxColor = value;
                    // ColorUtilities derives TitleTextColor from the new slider colour each time
                    // that colour changes.
                    TitleTextColor = ColorUtilities.DetermineTextColor(value);
                    OnPropertyChanged("SliderMaxColor");
                }
            }
        }

        public virtual string LutName
        {
            get
            {
                return lutName;
            }
            set
            {
                if (lutName != value)
                {
                    lutName = value;
                    OnPropertyChanged("LutName");
                }
            }
        }
        public bool HistogramVisible
        {
            get
            {
                return histogramVisible;
            }
            set
            {
                if (histogramVisible != value)
                {
                    histogramVisible = value;
                    OnPropertyChanged("HistogramVisible");
                }
            }
        }
        public IHistogram Histogram
        {
            get
            {
                return histogram;
            }
            private set
            {
                // This is a reference comparison, so a new instance always raises a notice, even
                // if its contents are equal.
                if (histogram != value)
                {
                    histogram = value;
                    OnPropertyChanged("Histogram");
                }
            }
        }
        public virtual double GrayMax
        {
            get
            {
                return grayMax;
            }
            set
            {
                if (!grayMax.DoubleEqualsWithDelta(value))
                {
                    grayMax = value;

                    // Round the intensity values.
                    if (RangeMax > 0)
                    {
                        // When RangeMax is positive the window is kept to whole numbers; when
                        // RangeMax is zero or below, fractions are kept.
                        grayMax = Math.Floor(grayMax);
                    }
                    if (grayMax < grayMin)
                    {
                        // This keeps GrayMin no greater than GrayMax by pulling the minimum down;
                        // that GrayMin setter then sees grayMin equal to grayMax and does not call
                        // back here.
                        GrayMin = grayMax;
                    }
                    if (RangeMax > 0 && grayMax == 0)
                    {
                        // A zero maximum is raised to 1 after the ordering step. For example, with
                        // RangeMax 255 and GrayMin 10, setting 0.4 floors it to 0, pulls GrayMin
                        // to 0, and then leaves GrayMax at 1.
                        grayMax = 1;
                    }

                    OnPropertyChanged("GrayMax");
                    // The percentage is recomputed only when the value changed by more than the
                    // delta.
                    UpdateHistogramPercentage();
                }
            }
        }
        public virtual double GrayMin
        {
            get
            {
                return grayMin;
            }
            set
            {
                if (!grayMin.DoubleEqualsWithDelta(value))
                {
                    grayMin = value;

                    // Round the intensity values.
                    if (RangeMax > 0)
                    {
                        grayMin = Math.Floor(grayMin);
                    }
                    // This pushes the maximum up when the minimum passes it. For example, with
                    // GrayMax 100 and a positive RangeMax, setting GrayMin to 150.7 floors it to
                    // 150, and GrayMax then becomes 150 as well.
                    if (grayMin > grayMax)
                    {
                        GrayMax = grayMin;
                    }

                    OnPropertyChanged("GrayMin");
                    UpdateHistogramPercentage();
                }
            }
        }
        public virtual double RangeMax
        {
            get
            {
                return rangeMax;
            }
            set
            {
                if (!rangeMax.DoubleEqualsWithDelta(value))
                {
                    rangeMax = value;

                    // The step sizes are 10% and 1% of RangeMax; these locals hide the fields of
                    // the same name.
                    double largeChange = 0.1 * rangeMax;
                    double smallChange = 0.01 * rangeMax;

                    // Above 1 the steps are floored, so RangeMax 255 gives 25 and 2. At 1 or below
                    // they stay fractional, since flooring would make them 0; for example, 0.5
                    // gives 0.05 and 0.005.
                    if (rangeMax > 1)
                    {
                        LargeChange = Math.Floor(largeChange);
                        SmallChange = Math.Floor(smallChange);
                    }
                    else
                    {
                        LargeChange = largeChange;
                        SmallChange = smallChange;
                    }
                    OnPropertyChanged("RangeMax");
                }
            }
        }
        public virtual double RangeMin
        {
            get
            {
                return rangeMin;
            }
            set
            {
                if (!rangeMin.DoubleEqualsWithDelta(value))
                {
                    rangeMin = value;
                    OnPropertyChanged("RangeMin");
                }
            }
        }
        public virtual double SmallChange
        {
            get
            {
                return smallChange;
            }
            set
            {
                if (!smallChange.DoubleEqualsWithDelta(value))
                {
                    smallChange = value;
                    OnPropertyChanged("SmallChange");
                }
            }
        }
        public virtual double LargeChange
        {
            get
            {
                return largeChange;
            }
            set
            {
                if (!largeChange.DoubleEqualsWithDelta(value))
                {
                    largeChange = value;
                    OnPropertyChanged("LargeChange");
                }
            }
        }

        public IMapsCommand CloseCommand { get; }
        public virtual bool CloseButtonIsVisible
        {
            get
            {
                return closeButtonIsVisible;
            }
            set
            {
                if (closeButtonIsVisible != value)
                {
                    closeButtonIsVisible = value;
                    OnPropertyChanged("CloseButtonIsVisible");
                }
            }
        }

        public bool ParametricEnabled
        {
            get
            {
                return parametricEnabled;
            }
            set
            {
                if (parametricEnabled != value)
                {
                    parametricEnabled = value;
                    OnPropertyChanged("ParametricEnabled");
                }
            }
        }
        public bool ParametricHistogram
        {
            get
            {
                return parametricHistogram;
            }
            set
            {
                if (parametricHistogram != value)
                {
                    parametricHistogram = value;
                    OnPropertyChanged("ParametricHistogram");
                }
            }
        }

        public bool ZoomIntoHistogram
        {
            get
            {
                return zoomIntoHistogram;
            }
            set
            {
                if (zoomIntoHistogram != value)
                {
                    zoomIntoHistogram = value;
                    OnPropertyChanged("ZoomIntoHistogram");
                    // This recomputes the range and default limits for the new mode from the
                    // histogram already held.
                    UpdateHistogram(Histogram);
                }
            }
        }
        public bool ZoomIntoHistogramEnabled
        {
            get
            {
                return zoomIntoHistogramEnabled;
            }
            set
            {
                if (zoomIntoHistogramEnabled != value)
                {
                    zoomIntoHistogramEnabled = value;
                    OnPropertyChanged("ZoomIntoHistogramEnabled");
                }
            }
        }

        public bool IsInvertedEnabled
        {
            get
            {
                return this.isInvertedEnabled;
            }
            set
            {
                if (this.isInvertedEnabled != value)
                {
                    this.isInvertedEnabled = value;
                    this.OnPropertyChanged("IsInvertedEnabled");
                }
            }
        }
        public bool IsInverted
        {
            get
            {
                return isInverted;
            }
            set
            {
                if (isInverted != value)
                {
                    isInverted = value;
                    // Like the other mirrored values, this only raises a notice; nothing in this
                    // class writes it back to the channel.
                    OnPropertyChanged("IsInverted");
                }
            }
        }
        public bool IsInvertedIsVisible
        {
            get
            {
                return this.isInvertedIsVisible;
            }
            set
            {
                if (this.isInvertedIsVisible != value)
                {
                    this.isInvertedIsVisible = value;
                    this.OnPropertyChanged("IsInvertedIsVisible");
                }
            }
        }

        public Percentage HistogramPercentage
        {
            get
            {
                return this.histogramPercentage;
            }
            set
            {
                // The notice is raised only when the new Percentage compares unequal to the stored
                // one.
                if (histogramPercentage != value)
                {
                    histogramPercentage = value;
                    OnPropertyChanged("HistogramPercentage");
                }
            }
        }

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                // Detaching here stops the channel's event from reaching a disposed slider.
                if (channelDefinition != null)
                {
                    channelDefinition.PropertyChanged -= channelDefinition_PropertyChanged;
                }
            }
            base.OnDispose(disposing);
        }
    }
}
