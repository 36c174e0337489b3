/*
 * Presents one ColorMap as a row of a histogram slider inside a channel correlation view. GrayMin
 * and GrayMax edit the map's user intensity bounds, while the gradient limits, range, step sizes
 * and histogram are read from the parent view model. The constructor subscribes to the parent's
 * PropertyChanged, and parent_PropertyChanged re-raises each change under this object's own names
 * and recomputes whatever depends on it. UpdateSegment derives the segment bounds and end colors
 * drawn on the slider, and UpdateHistogramPercentage sums the histogram bins between the user
 * bounds. OnDispose removes the subscription so the parent no longer references this instance.
 */
using System.ComponentModel;
using Rendario.Applications.Perseus.Project;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.ViewModels;
using Rendario.Applications.Perseus.Base.Types;
using Maps.Common.Various;
using Maps.Common.Types;
using System.Windows.Media;

namespace Maps.UI.ViewModels
{
    /// <summary>
    /// Implements IHistogramSliderViewModel so the shared slider control can bind to it; the title,
    /// LUT, inversion and close members in the region below return fixed values.
    /// </summary>
    public class ColorMapViewModel : ViewModelBase, IHistogramSliderViewModel
    {
        /// <summary>
        /// Source of the gradient limits, range, step sizes, histogram and licensing flag, and the
        /// receiver of removal requests.
        /// </summary>
        ChannelCorrelationViewModel parent;
        ColorMap colorMap;
        IDialogService dialogService;

        /// <summary>
        /// UpdateSegment and UpdateHistogramPercentage run last because both read the parent and
        /// the color map passed in; the parent's Histogram is dereferenced at once, so it has to
        /// exist by then.
        /// </summary>
        public ColorMapViewModel(ChannelCorrelationViewModel parent, ColorMap colorMap, IDialogService dialogService)
        {
            this.parent = parent;
            this.colorMap = colorMap;
            this.dialogService = dialogService;

            // Removed again in OnDispose; until then the parent's event keeps this view model
            // reachable.
            this.parent.PropertyChanged += parent_PropertyChanged;
            SelectColorCommand = new MapsCommand(_ => SelectColor(), "SelectColorCommand", false);
            ClearColorCommand = new MapsCommand(_ => ClearColor(), "ClearColorCommand", false);
            RemoveCommand = new MapsCommand(_ => RemoveColorMap(), "SelectColorCommand", false);
            UpdateSegment();
            UpdateHistogramPercentage();
        }

        protected override void OnDispose(bool disposing)
        {
            if (disposing) parent.PropertyChanged -= parent_PropertyChanged;
            base.OnDispose(disposing);
        }

        public bool IsColorCorrelationLicensed 
        { 
            get 
            {
                return this.parent.IsColorCorrelationLicensed;
            } 
        }

        /// <summary>
        /// Translates parent names into this slider's names: the parent's GrayMin and GrayMax are
        /// this row's GradientMin and GradientMax, range changes move the clamp in UpdateSegment,
        /// and a new histogram changes the percentage. Any other name, such as
        /// IsColorCorrelationLicensed or SmallChange, is re-raised as is.
        /// </summary>
        void parent_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            switch (args.PropertyName)
            {
                case "GrayMin":
                    OnPropertyChanged("GradientMin");
                    UpdateSegment();
                    break;
                case "GrayMax":
                    OnPropertyChanged("GradientMax");
                    UpdateSegment();
                    break;
                case "RangeMin":
                    OnPropertyChanged(args.PropertyName);
                    UpdateSegment();
                    break;
                case "RangeMax":
                    OnPropertyChanged(args.PropertyName);
                    UpdateSegment();
                    break;
                case "Histogram":
                    OnPropertyChanged(args.PropertyName);
                    UpdateHistogramPercentage();
                    break;

                default:
                    OnPropertyChanged(args.PropertyName);
                    break;
            }
        }

        public ColorMap ColorMap { get { return colorMap; } }

        /// <summary>
        /// Solid mode changes how UpdateSegment colors the ends, so the segment is recomputed
        /// before the change is announced.
        /// </summary>
        public bool IsSolid
        {
            get { return colorMap.IsSolid; }
            set
            {
                if (colorMap.IsSolid != value)
                {
                    colorMap.IsSolid = value;
                    UpdateSegment();

                    OnPropertyChanged("IsSolid");
                }
            }
        }

        /// <summary>
        /// A color with zero alpha, as set by ClearColor, counts as transparent regardless of its
        /// RGB values.
        /// </summary>
        public bool IsTransparent
        {
            get
            {
                return Color.A == 0;
            }
        }
        public IMapsCommand SelectColorCommand { get; private set; }
        /// <summary>
        /// The prompt starts from the current color, and the choice is applied only on OK, so
        /// cancelling leaves the map untouched.
        /// </summary>
        void SelectColor()
        {
            var r = dialogService.PromptForColor(this.Color);
            if (r.Result == Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Result.OK)
                this.Color = r.Color;
        }

        /// <summary>
        /// Writes through to the ColorMap; the segment end colors derive from it, so they are
        /// refreshed before notifying.
        /// </summary>
        public System.Windows.Media.Color Color
        {
            get { return colorMap.Color; }
            set
            {
                if (colorMap.Color != value)
                {
                    colorMap.Color = value;
                    UpdateSegment();

                    OnPropertyChanged("Color");
                }
            }
        }

        /// <summary>
        /// Maps each user bound linearly onto a fractional bin position over the histogram's
        /// intensity span, then sums the bins between the two positions inclusive. Example:
        /// intensities 0 to 1000 over 101 bins with user bounds 200 and 500 give positions 20 and
        /// 50, so bins 20 through 50 are summed and divided by NumValues.
        /// </summary>
        private void UpdateHistogramPercentage() 
        {
            long totalPixelsInRange = Histogram.NumValues;
            long currentColorMapPixels = 0;
            double pixelIntensityRange = Histogram.MaxPixelIntensity - Histogram.MinPixelIntensity;
            double minBin = (colorMap.UserMinPixelIntensity - Histogram.MinPixelIntensity) / pixelIntensityRange * (Histogram.NumBins - 1);
            double maxBin = (colorMap.UserMaxPixelIntensity - Histogram.MinPixelIntensity) / pixelIntensityRange * (Histogram.NumBins - 1);
            // Intensities outside the histogram range are clamped to the first or last bin, so the
            // indexes stay within the bins. A zero range (min and max intensity equal) can give
            // NaN, which starts at the first bin and ends at the last.
            ushort minBinIndex = System.Convert.ToUInt16(minBin > 0 ? System.Math.Min(Histogram.NumBins - 1, minBin) : 0);
            // Like the line above, Convert.ToUInt16 rounds a fractional position to the nearest
            // bin, with exact halves going to the even index, instead of truncating it.
            ushort maxBinIndex = System.Convert.ToUInt16(maxBin < Histogram.NumBins - 1 ? System.Math.Max(0, maxBin) : Histogram.NumBins - 1);

            for (int i = minBinIndex; i <= maxBinIndex; i++)
            {
                currentColorMapPixels += Histogram.Bins[i];
            }

            // NumValues is the total pixel count, so the result is the share of all pixels inside
            // the user bounds, scaled to 0 through 100.
            HistogramPercentage = new Rendario.Types.Percentage((double)currentColorMapPixels / (double)totalPixelsInRange * 100);
        }

        /// <summary>
        /// SegmentMin and SegmentMax are the user bounds clamped into the parent's range. In solid
        /// mode both ends take the full color; otherwise each end is the color scaled by where that
        /// bound lies between GradientMin and GradientMax, and SegmentGradientMin and
        /// SegmentGradientMax clip the gradient band to the user bounds.
        /// </summary>
        private void UpdateSegment()
        {
            if (this.IsSolid)
            {
                Color color = Color;
                // Alpha is forced opaque so the segment still draws when the map color has zero
                // alpha, for instance after ClearColor.
                color.A = 255;
                SegmentMinColor = color;
                SegmentMaxColor = color;
                SegmentMin = GrayMin > RangeMin ? GrayMin : RangeMin;
                SegmentMax = GrayMax < RangeMax ? GrayMax : RangeMax;
                SegmentGradientMin = GrayMin;
                SegmentGradientMax = GrayMax;
            }
            else
            {
                // Scale clamped to 0 through 1; the division is reached only when GradientMin <
                // GrayMax < GradientMax, so the divisor is positive. Example: gradient 100 to 300
                // and GrayMax 250 give (250 - 100) / 200 = 0.75.
                float colorScale = (float)(GrayMax >= GradientMax ? 1 :
                                 GrayMax <= GradientMin ? 0 :
                                 (GrayMax - GradientMin) / (GradientMax - GradientMin));
                Color color = ColorUtilities.Multiply(Color, colorScale);
                color.A = 255;
                SegmentMaxColor = color;
                
                colorScale = (float)(GrayMin >= GradientMax ? 1 :
                                 GrayMin <= GradientMin ? 0 :
                                 (GrayMin - GradientMin) / (GradientMax - GradientMin));
                color = ColorUtilities.Multiply(Color, colorScale);
                color.A = 255;
                SegmentMinColor = color;

                SegmentMin = GrayMin > RangeMin ? GrayMin : RangeMin;
                SegmentMax = GrayMax < RangeMax ? GrayMax : RangeMax;
                // If both user bounds lie at or below GradientMin the band collapses onto GrayMax;
                // otherwise its lower end is the larger of GrayMin and GradientMin. Example:
                // gradient from 100, GrayMin 20, GrayMax 60 gives 60 for both band ends. The next
                // line mirrors this at the top.
                SegmentGradientMin = (GrayMin <= GradientMin) ? ((GrayMax <= GradientMin) ? GrayMax : GradientMin) : (GrayMin);
                SegmentGradientMax = (GrayMax >= GradientMax) ? ((GrayMin >= GradientMax) ? GrayMin : GradientMax) : (GrayMax);
            }
        }

        private System.Windows.Media.Color segmentMinColor;
        public System.Windows.Media.Color SegmentMinColor
        {
            get { return segmentMinColor; }
            set
            {
                if (this.segmentMinColor != value)
                {
                    segmentMinColor = value;
                    OnPropertyChanged("SegmentMinColor");
                }
            }
        }

        private System.Windows.Media.Color segmentMaxColor;
        public System.Windows.Media.Color SegmentMaxColor
        {
            get { return segmentMaxColor; }
            set
            {
                if (this.segmentMaxColor != value)
                {
                    segmentMaxColor = value;
                    OnPropertyChanged("SegmentMaxColor");
                }
            }
        }

        /// <summary>
        /// The four double segment properties announce a change only when
        /// DoubleEqualsWithPrecision, called with precision 1, reports the new value as different
        /// from the stored one.
        /// </summary>
        private double segmentMin;
        public double SegmentMin
        {
            get { return segmentMin; }
            set
            {
                if (!Decimal.DoubleEqualsWithPrecision(value, segmentMin, 1))
                {
                    segmentMin = value;
                    OnPropertyChanged("SegmentMin");
                }
            }
        }

        private double segmentMax;
        public double SegmentMax
        {
            get { return segmentMax; }
            set
            {
                if (!Decimal.DoubleEqualsWithPrecision(value, segmentMax, 1))
                {
                    segmentMax = value;
                    OnPropertyChanged("SegmentMax");
                }
            }
        }

        private double segmentGradientMin;
        public double SegmentGradientMin
        {
            get { return segmentGradientMin; }
            set
            {
                if (!Decimal.DoubleEqualsWithPrecision(value, segmentGradientMin, 1))
                {
                    segmentGradientMin = value;
                    OnPropertyChanged("SegmentGradientMin");
                }
            }
        }

        private double segmentGradientMax;
        public double SegmentGradientMax
        {
            get { return segmentGradientMax; }
            set
            {
                if (!Decimal.DoubleEqualsWithPrecision(value, segmentGradientMax, 1))
                {
                    segmentGradientMax = value;
                    OnPropertyChanged("SegmentGradientMax");
                }
            }
        }

        public IMapsCommand ClearColorCommand { get; private set; }
        /// <summary>
        /// Sets fully transparent black, which makes IsTransparent true; UpdateSegment then yields
        /// opaque black ends.
        /// </summary>
        void ClearColor()
        {
            Color = System.Windows.Media.Color.FromArgb(0, 0, 0, 0);
        }

        public IMapsCommand RemoveCommand { get; private set; }
        /// <summary>
        /// Removal is delegated to the parent; this view model does nothing further itself.
        /// </summary>
        void RemoveColorMap()
        {
            parent.RemoveColorMap(colorMap);
        }

        private Rendario.Types.Percentage histogramPercentage;
        public Rendario.Types.Percentage HistogramPercentage
        {
            get
            {
                return this.histogramPercentage;
            }
            set
            {
                if (this.histogramPercentage != value)
                {
                    this.histogramPercentage = value;
                    OnPropertyChanged("HistogramPercentage");
                }
            }
        }
        #region IHistogramSliderViewModel implementation
        /// <summary>
        /// The title members return empty or transparent values, so no visible title is drawn for a
        /// color map row.
        /// </summary>
        public string Title
        {
            get { return string.Empty; }
        }

        public Color TitleBackgroundColor
        {
            get { return Colors.Transparent; }
        }

        public Color TitleTextColor
        {
            get { return Colors.Transparent; }
        }

        public Color SliderMaxColor
        {
            get { return Colors.White; }
        }

        public string LutName
        {
            get { return null; }
        }

        /// <summary>
        /// The value is truncated to ushort before comparing and storing, so 120.7 stores 120 and a
        /// later 120.2 changes nothing. A GrayMin above the new maximum is pulled down to match,
        /// which runs GrayMin's own setter and recomputation before this one recomputes.
        /// </summary>
        public double GrayMax
        {
            get { return colorMap.UserMaxPixelIntensity; }
            set
            {
                var v = (ushort)value;
                if (colorMap.UserMaxPixelIntensity != v) 
                {
                    colorMap.UserMaxPixelIntensity = v;
                    OnPropertyChanged("GrayMax");

                    if (GrayMin > GrayMax)
                        GrayMin = GrayMax;

                    this.UpdateSegment();
                    UpdateHistogramPercentage();
                }
            }
        }
        /// <summary>
        /// Mirror of GrayMax: a maximum below the new minimum is raised to match. The two setters
        /// can call each other, but each writes only when the stored value differs, so the chain
        /// stops after one step.
        /// </summary>
        public double GrayMin
        {
            get { return colorMap.UserMinPixelIntensity; }
            set
            {
                var v = (ushort)value;
                if (colorMap.UserMinPixelIntensity != v)
                {
                    colorMap.UserMinPixelIntensity = (ushort)value;
                    OnPropertyChanged("GrayMin");

                    if (GrayMax < GrayMin)
                        GrayMax = GrayMin;

                    this.UpdateSegment();
                    UpdateHistogramPercentage();
                }
            }
        }
        /// <summary>
        /// The parent's gray range serves as the gradient span against which UpdateSegment scales
        /// the end colors.
        /// </summary>
        public double GradientMax
        {
            get { return this.parent.GrayMax; }
        }

        public double GradientMin
        {
            get { return this.parent.GrayMin; }
        }

        public double RangeMax
        {
            get { return this.parent.RangeMax; }
        }

        public double RangeMin
        {
            get { return this.parent.RangeMin; }
        }

        public double SmallChange
        {
            get { return this.parent.SmallChange; }
        }

        public double LargeChange
        {
            get { return this.parent.LargeChange; }
        }

        public IHistogram Histogram
        {
            get { return parent.Histogram; }
        }

        /// <summary>
        /// Stored on the parent; this view model keeps no copy of its own.
        /// </summary>
        public bool ParametricHistogram
        {
            get
            {
                return parent.ParametricHistogram;
            }
            set
            {
                parent.ParametricHistogram = value;
            }
        }

        /// <summary>
        /// Inversion is not offered for color maps: the getter returns false and the setter
        /// discards the value.
        /// </summary>
        public bool IsInverted
        {
            get
            {
                return false;
            }
            set
            {
            }
        }

        public bool IsInvertedIsVisible 
        {
            get 
            {
                return false;
            } 
        }

        /// <summary>
        /// Neither a close command nor a close button is offered; removal goes through
        /// RemoveCommand.
        /// </summary>
        public IMapsCommand CloseCommand 
        {
            get 
            {
                return null;
            }
        }

        public bool CloseButtonIsVisible 
        {
            get 
            {
                return false;
            }

        }
        #endregion
    }
}
