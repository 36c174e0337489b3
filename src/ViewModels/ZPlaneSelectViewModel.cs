/*
 * Tracks a choice of one Z plane and of a lower-to-upper range of planes in a stack, all as
 * 1-based indices between ZIndexMin and ZIndexMax. One constructor knows only the plane count; the
 * other also takes a first plane offset, a minimum depth and a step, from which it derives
 * ZPlaneMax. Each index setter clamps its value, and the range setters also clamp against each
 * other. When the layer is a TileLayer, the setter then looks up that plane to fill its depth and
 * label; for any other layer it clears them. ZPlaneVisible reports whether a depth is known.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Extensions;
using Maps.Plugins.Interfaces;
using Rendario.Types;
namespace Maps.UI.ViewModels
{
    public class ZPlaneSelectViewModel : ViewModelBase
    {
        #region data
        private Length zPlaneMin;
        private Length zPlaneMax;
        private Length zPlane = null;
        private Length zPlaneStep;
        private int zIndexMin;
        private int zIndexMax;
        private int zIndex;
        private bool useAllPlanes;
        /// <summary>
        /// Bounds of the selected range, kept within the index limits by their setters; the
        /// constructors set the upper bound first.
        /// </summary>
        private int zLowerIndex;
        private int zUpperIndex;
        private Length zLowerPlane = null;
        private Length zUpperPlane = null;

        /// <summary>
        /// The layer for which the focus plane will be selected.
        /// </summary>
        VisibleLayerBase layer;
        #endregion

        #region ctor

        /// <summary>
        /// Create a viewmodel for an unknown stack with only a Z Index.
        /// </summary>
        /// <param name="layer">The layer.</param>
        public ZPlaneSelectViewModel(VisibleLayerBase layer, int numPlanes)
        {
            this.layer = layer;
            // Indices are 1-based, so 5 planes give the range 1 to 5.
            this.zIndexMin = 1;
            this.zIndexMax = numPlanes;
            // The field is set directly, bypassing the ZIndex setter, so no plane is looked up and
            // ZPlane stays null.
            this.zIndex = this.zIndexMin;
            this.zPlaneStep = null;
            this.zPlaneMin = null;
            this.zPlaneMax = null;
            this.zPlane = null;
            this.useAllPlanes = false;
            // Upper must be set before lower: the lower setter clamps to zUpperIndex, which is
            // still 0 here, so setting lower first would turn 1 into 0.
            this.ZUpperIndex = this.zIndexMax;
            this.ZLowerIndex = this.zIndexMin;
        }

        /// <summary>
        /// Create a viewmodel for a known stack with a know depth.
        /// </summary>
        /// <param name="layer">The layer.</param>
        /// <param name="firstPlaneIndex"> index of first valide data plane (normally 0, but may be different (second round etc.)))</param>
        /// <param name="numPlanes">The number of planes in the stack.</param>
        /// <param name="planeMin">The min depth plane of the stack</param>
        /// <param name="planeStep">The distance between planes.</param>
        public ZPlaneSelectViewModel(VisibleLayerBase layer, int firstPlaneIndex, int numPlanes, Length planeMin, Length planeStep)
        {
            this.layer = layer;
            // The offset shifts the 1-based range: a first plane index of 2 with 3 planes gives
            // indices 3 to 5.
            this.zIndexMin = firstPlaneIndex + 1;
            this.zIndexMax = firstPlaneIndex + numPlanes;
            this.zPlaneStep = planeStep;
            this.zPlaneMin = planeMin;
            // The step is optional; with a minimum of 10, a step of 2 and 3 planes the maximum is
            // 10 + 2 × 3 = 16, and without a step no maximum is known.
            if(planeStep != null)
                this.zPlaneMax = planeMin + planeStep * (double)numPlanes;
            else
                this.zPlaneMax = null;
            // Unlike the index-only constructor this goes through the setter; zIndex is still 0,
            // so the change runs and a TileLayer fills ZPlane and PlaneLabel for the first plane.
            this.ZIndex = this.zIndexMin;
            this.useAllPlanes = false;
            this.ZUpperIndex = this.zIndexMax;
            this.ZLowerIndex = this.zIndexMin;
        }
        #endregion

        #region prop

        /// <summary>
        /// Null when the layer is not a TileLayer, which makes every index setter clear depths and
        /// labels instead of looking them up.
        /// </summary>
        protected TileLayer TileLayer
        {
            get { return layer as TileLayer; }
        }

        bool useAllPlanesIsVisible;
        public bool UseAllPlanesIsVisible
        {
            get
            {
                return useAllPlanesIsVisible;
            }
            set
            {
                if (useAllPlanesIsVisible != value)
                {
                    useAllPlanesIsVisible = value;
                    OnPropertyChanged("UseAllPlanesIsVisible");
                }
            }
        }

        public bool UseAllPlanes
        {
            get
            {
                return useAllPlanes;
            }
            set
            {
                if (useAllPlanes != value)
                {
                    useAllPlanes = value;
                    OnPropertyChanged("UseAllPlanes");
                }
            }
        }
        public int ZIndexMin
        {
            get
            {
                return zIndexMin;
            }
        }
        public int ZIndexMax
        {
            get
            {
                return zIndexMax;
            }
        }
        public int ZIndex
        {
            get
            {
                return zIndex;
            }
            set
            {
                // The comparison uses the raw value before clamping, so setting 0 when the index
                // is already 1 still clamps back to 1 and raises ZIndex again with a fresh lookup.
                if (zIndex != value)
                {
                    zIndex = value;
                    if (zIndex < zIndexMin)
                    {
                        zIndex = zIndexMin;
                    }
                    else if (zIndex > zIndexMax)
                    {
                        zIndex = zIndexMax;
                    }
                    OnPropertyChanged("ZIndex");
                    if (TileLayer != null)
                    {
                        // The 1-based index is lowered by one for GetPlaneInfo, so index 1 asks
                        // for plane 0.
                        var planeInfo = TileLayer.GetPlaneInfo(zIndex - 1);
                        this.ZPlane = planeInfo.PlaneDepth.ToFeiType();
                        this.PlaneLabel = GetPlaneLabel(planeInfo);
                    }
                    else
                    {
                        // Without a TileLayer no depth is known, which leaves ZPlaneVisible false.
                        this.ZPlane = null;
                        this.PlaneLabel = string.Empty;
                    }
                }
            }
        }

        public Length ZPlaneMin
        {
            get
            {
                return zPlaneMin;
            }
        }
        public Length ZPlaneMax
        {
            get
            {
                return zPlaneMax;
            }
        }
        public Length ZPlane
        {
            get
            {
                return zPlane;
            }
            private set
            {
                if (zPlane != value)
                {
                    zPlane = value;
                    OnPropertyChanged("ZPlane");
                }
            }
        }

        string planeLabel;
        public string PlaneLabel
        {
            get
            {
                return planeLabel;
            }
            set
            {
                if (planeLabel != value)
                {
                    planeLabel = value;
                    OnPropertyChanged("PlaneLabel");
                }
            }
        }

        public int ZLowerIndex
        {
            get
            {
                return zLowerIndex;
            }
            set
            {
                if (zLowerIndex != value)
                {
                    zLowerIndex = value;
                    // The checks run in order and only the first match applies: with limits 1 to 5
                    // and an upper index of 3, setting 4 gives 3 and setting 0 gives 1.
                    if (zLowerIndex < zIndexMin)
                    {
                        zLowerIndex = zIndexMin;
                    }
                    else if (zLowerIndex > zIndexMax)
                    {
                        zLowerIndex = zIndexMax;
                    }
                    else if (zLowerIndex > zUpperIndex)
                    {
                        zLowerIndex = zUpperIndex;
                    }
                    OnPropertyChanged("ZLowerIndex");
                    // Same lookup as for ZIndex, here for the plane at the lower bound.
                    if (TileLayer != null)
                    {
                        var planeInfo = TileLayer.GetPlaneInfo(zLowerIndex - 1);
                        this.ZLowerPlane = planeInfo.PlaneDepth.ToFeiType();
                        this.LowerPlaneLabel = this.GetPlaneLabel(planeInfo);
                    }
                    else
                    {
                        this.ZLowerPlane = null;
                        this.LowerPlaneLabel = string.Empty;
                    }
                }
            }
        }

        public int ZUpperIndex
        {
            get
            {
                return zUpperIndex;
            }
            set
            {
                if (zUpperIndex != value)
                {
                    zUpperIndex = value;
                    // Mirror of the lower bound: with limits 1 to 5 and a lower index of 3,
                    // setting 2 gives 3 and setting 9 gives 5.
                    if (zUpperIndex < zIndexMin)
                    {
                        zUpperIndex = zIndexMin;
                    }
                    else if (zUpperIndex > zIndexMax)
                    {
                        zUpperIndex = zIndexMax;
                    }
                    else if (zUpperIndex < zLowerIndex)
                    {
                        zUpperIndex = zLowerIndex;
                    }
                    OnPropertyChanged("ZUpperIndex");
                    if (TileLayer != null)
                    {
                        var planeInfo = TileLayer.GetPlaneInfo(zUpperIndex - 1);
                        this.ZUpperPlane = planeInfo.PlaneDepth.ToFeiType();
                        this.UpperPlaneLabel = this.GetPlaneLabel(planeInfo);
                    }
                    else
                    {
                        this.ZUpperPlane = null;
                        this.UpperPlaneLabel = string.Empty;
                    }
                }
            }
        }
        public Length ZLowerPlane
        {
            get
            {
                return zLowerPlane;
            }
            private set
            {
                if (zLowerPlane != value)
                {
                    zLowerPlane = value;
                    OnPropertyChanged("ZLowerPlane");
                }
            }
        }

        string lowerPlaneLabel;
        public string LowerPlaneLabel
        {
            get
            {
                return lowerPlaneLabel;
            }
            set
            {
                if (lowerPlaneLabel != value)
                {
                    lowerPlaneLabel = value;
                    this.OnPropertyChanged("LowerPlaneLabel");
                }
            }
        }

        public Length ZUpperPlane
        {
            get
            {
                return zUpperPlane;
            }
            private set
            {
                if (zUpperPlane != value)
                {
                    zUpperPlane = value;
                    OnPropertyChanged("ZUpperPlane");
                }
            }
        }
        string upperPlaneLabel;
        public string UpperPlaneLabel
        {
            get
            {
                return upperPlaneLabel;
            }
            set
            {
                if (upperPlaneLabel != value)
                {
                    upperPlaneLabel = value;
                    OnPropertyChanged("UpperPlaneLabel");
                }
            }
        }
        /// <summary>
        /// If the plane depth visible, otherwise only the Z index is shown.
        /// </summary>
        public bool ZPlaneVisible
        {
            // Derived from ZPlane, and has no change notification of its own.
            get
            {
                return ZPlane != null;
            }
        }

        #endregion

        #region private methods
        private string GetPlaneLabel(IPlaneInfo planeInfo)
        {
            // A non-empty label from the plane info wins; otherwise the label is built from the
            // plane depth after ToFeiType.
            if(!string.IsNullOrEmpty(planeInfo.Label))
            {
                return planeInfo.Label;
            }
            else
            {
                return planeInfo.PlaneDepth.ToFeiType().ToString("0.####");
            }
        }

        #endregion
    }
}
