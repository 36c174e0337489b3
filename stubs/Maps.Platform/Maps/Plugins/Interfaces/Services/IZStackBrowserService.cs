// Stand-in for the plug-in framework's z-stack browser service: the tile set and plane shown, plane navigation,
// plane clearing, and the browser settings.
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IZStackBrowserService
    {
        int Plane { get; }

        string PlaneText { get; }

        bool NavigationEnabled { get; }

        bool ResetPlaneActivated { get; }

        RemovalType RemovalType { get; }

        IList<int> RelatedPlanes { get; }

        string ClearingQuestion { get; }

        string ClearingTooltip { get; }

        IPlaneStatusProvider PlaneStatusProvider { get; }

        event EventHandler<ZStackTileLayerChangedEventArgs> TileLayerChanged;

        event EventHandler PlaneUpdated;

        event EventHandler<ZStackSettingsEventArgs> SettingsChanged;

        event EventHandler OpenZStackRequested;

        event EventHandler<ZStackResetPlaneChangedEventArgs> ResetPlaneChanged;

        event EventHandler<string> ClearingTooltipChanged;

        event EventHandler<StatusArgs> PlanesNavigationAbilityRequested;

        event EventHandler PlaneStatusProviderChanged;

        ZStackBrowserSettings GetSettings();

        bool IsTileLayerZStack(ITileLayer tileLayer);

        void ChangeLayerTo(ITileLayer tileLayer, int planeIndex);

        /// <summary>Shows the plane, kept within the planes of the tile set.</summary>
        void ChangePlaneTo(int planeIndex, SearchWay searchWay);

        void OnPlanesResetFinished(ITileLayer tileLayer);
    }
}
