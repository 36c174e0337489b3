// Stand-in for the plug-in framework's z-stack browser service: the tile set and plane shown (kept within the
// planes of the tile set), the clearing of planes a plug-in switches on with its question, tooltip and removal
// type, the plane status provider, and the browser settings. Each change is reported.
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services
{
    public class ZStackBrowserService : IZStackBrowserService
    {
        private readonly ZStackBrowserSettings settings = new ZStackBrowserSettings();
        private bool resetPlaneActivated;
        private string clearingTooltip = string.Empty;
        private IPlaneStatusProvider planeStatusProvider;

        public ITileLayer TileLayer { get; private set; }

        public int Plane { get; private set; }

        public string PlaneText => TileLayer == null ? string.Empty : $"{Plane - TileLayer.FirstPlaneIndex + 1} / {TileLayer.Planes}";

        public bool NavigationEnabled => IsTileLayerZStack(TileLayer);

        public bool ResetPlaneActivated
        {
            get => resetPlaneActivated;
            set
            {
                if (resetPlaneActivated != value)
                {
                    resetPlaneActivated = value;
                    ResetPlaneChanged?.Invoke(this, new ZStackResetPlaneChangedEventArgs(value));
                }
            }
        }

        public RemovalType RemovalType { get; set; }

        /// <summary>The planes cleared together with the shown one; just the shown one unless set.</summary>
        public IList<int> RelatedPlanes
        {
            get => relatedPlanes ?? new List<int> { Plane };
            set => relatedPlanes = value;
        }

        private IList<int> relatedPlanes;

        public string ClearingQuestion { get; set; } = "Do you want to clear this plane?";

        public string ClearingTooltip
        {
            get => clearingTooltip;
            set
            {
                if (clearingTooltip != value)
                {
                    clearingTooltip = value;
                    ClearingTooltipChanged?.Invoke(this, value);
                }
            }
        }

        public IPlaneStatusProvider PlaneStatusProvider
        {
            get => planeStatusProvider;
            set
            {
                if (!ReferenceEquals(planeStatusProvider, value))
                {
                    planeStatusProvider = value;
                    PlaneStatusProviderChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler<ZStackTileLayerChangedEventArgs> TileLayerChanged;

        public event EventHandler PlaneUpdated;

        public event EventHandler<ZStackSettingsEventArgs> SettingsChanged
        {
            add { }
            remove { }
        }

        public event EventHandler OpenZStackRequested;

        public event EventHandler<ZStackResetPlaneChangedEventArgs> ResetPlaneChanged;

        public event EventHandler<string> ClearingTooltipChanged;

        public event EventHandler<StatusArgs> PlanesNavigationAbilityRequested;

        public event EventHandler PlaneStatusProviderChanged;

        public event EventHandler<EventArgs<ITileLayer>> PlanesResetFinished;

        public ZStackBrowserSettings GetSettings() => settings;

        public bool IsTileLayerZStack(ITileLayer tileLayer) => tileLayer != null && tileLayer.Planes > 1;

        public void ChangeLayerTo(ITileLayer tileLayer, int planeIndex)
        {
            bool navigationWasEnabled = NavigationEnabled;
            TileLayer = tileLayer;
            Plane = Clamp(planeIndex);
            TileLayerChanged?.Invoke(this, new ZStackTileLayerChangedEventArgs(tileLayer, Plane));
            if (navigationWasEnabled != NavigationEnabled)
            {
                PlanesNavigationAbilityRequested?.Invoke(this, new StatusArgs(NavigationEnabled));
            }
        }

        public void ChangePlaneTo(int planeIndex, SearchWay searchWay)
        {
            int plane = Clamp(planeIndex);
            if (plane != Plane)
            {
                Plane = plane;
                PlaneUpdated?.Invoke(this, EventArgs.Empty);
            }
        }

        public void OnPlanesResetFinished(ITileLayer tileLayer)
        {
            PlanesResetFinished?.Invoke(this, new EventArgs<ITileLayer>(tileLayer));
        }

        private int Clamp(int planeIndex)
        {
            if (TileLayer == null || TileLayer.Planes < 1)
            {
                return planeIndex;
            }
            return Math.Max(TileLayer.FirstPlaneIndex, Math.Min(TileLayer.FirstPlaneIndex + TileLayer.Planes - 1, planeIndex));
        }
    }
}
