/*
 * Presents one sample area of a holder layer to the UI and offers three commands: raising
 * CenterView for listeners, moving the microscope stage to the area's center, and creating a tile
 * layer over the area. Stage moves and tile-layer creation both use the current stage rotation
 * from GetAngle, so the sample area is placed according to how the stage is turned. The
 * constructor fetches services from the application's service container once. The parent holder
 * layer view model supplies the tile set template.
 */
using System;
using System.Windows;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Common.Quantities;
using Rendario.Imaging.DisplayClient;
using Rendario.Types;
using Maps.Common.Extensions;
using static Maps.Plugins.Data.Adapters;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services;
using Maps.Plugins.ViewModels;
using Maps.Plugins.Views.Services;
using Angle = Rendario.Common.Quantities.Angle;

namespace Maps.UI.ViewModels
{
    public class SampleAreaViewModel : ViewModelBase
    {
        /// <summary>
        /// Read only by AddTileSet, for its SelectedTemplate.
        /// </summary>
        private HolderLayerViewModel parentVM;

        private readonly int position;

        private string name;

        private readonly HolderLayer holderLayer;

        private readonly ICoreLayersManagerService coreLayersManagerService;
        private readonly Plugins.Interfaces.Services.IHolderService holderService;

        public string Name
        {
            get
            {
                // The name is worked out on first read and cached, so a later change to
                // SampleArea.Name is not picked up; a blank name at position 3 gives "Sample
                // area3", with no space before the number.
                if (name == null)
                {
                    if (string.IsNullOrWhiteSpace(SampleArea.Name))
                    {
                        name = "Sample area" + position;
                    }
                    else
                    {
                        name = SampleArea.Name;
                    }
                }
                return name;
            }
        }


        public SampleAreaDefinition SampleArea { get; private set; }
        public IPerseusApplication Application { get; private set; }

        public MainWindowViewModel MainWindowViewModel { get; private set; }

        public event Action<SampleAreaViewModel> CenterView;

        public IMapsCommand CenterViewCommand { get; }
        public IMapsCommand DriveStageToCommand { get; }
        public Maps.Plugins.Interfaces.IMapsCommand AddTileSetCommand { get; }

        public SampleAreaViewModel(IPerseusApplication perseusApplication, MainWindowViewModel mainWindowViewModel,
            HolderLayer holderLayer, SampleAreaDefinition sampleArea, int position,
            HolderLayerViewModel holderLayerViewModel)
        {
            SampleArea = sampleArea;
            this.position = position;
            Application = perseusApplication;
            this.holderLayer = holderLayer;
            MainWindowViewModel = mainWindowViewModel;

            // Both services are looked up once here and used later by AddTileSet.
            coreLayersManagerService =
                perseusApplication.ServiceContainer.GetService<ICoreLayersManagerService>();
            holderService = perseusApplication.ServiceContainer.GetService<Plugins.Interfaces.Services.IHolderService>();

            parentVM = holderLayerViewModel;

            CenterViewCommand = new MapsCommand(_ => { OnCenterView(); }, "CenterViewCommand");
            DriveStageToCommand = new MapsCommand(_ => { DriveStageTo(); }, "DriveStageToCommand");
            // CanAddTileSetCommandExecute keeps this command disabled while no tile layer manager
            // plugin service is current.
            AddTileSetCommand = new MapsCommand(_ => AddTileSet(), CanAddTileSetCommandExecute, "AddTileSetCommand");
        }

        private bool CanAddTileSetCommandExecute()
        {
            return Application.PluginContainer.GetCurrentService<ITileLayerManager>() != null;
        }

        private static Angle GetAngle(IPerseusApplication application)
        {
            // R is nullable; a missing rotation reading counts as an angle of zero so the
            // conversions below still get a value.
            var rotation = application.ActiveMicroscopeManager.CurrentStagePosition.R;
            return rotation == null
                ? new Angle(0)
                : rotation.Value.ToQuantity();
        }

        private void DriveStageTo()
        {
            // Only the stage move is inside the try; the holder-to-stage conversion runs before
            // it.
            PointLength stageLocation = holderLayer.HolderToStageCurrent(SampleArea.GetCenter(), GetAngle(Application));
            try
            {
                Application.ActiveMicroscopeManager.MoveToAsync(this, stageLocation.ToBaseType());
            }
            catch (Exception ex)
            {
                string message = "Error while moving the stage";
                Log.Error(message, ex);
                DialogService.ShowMessage(message, ex.Message);
            }
        }

        private void AddTileSet()
        {
            // The waiting dialog is disposed when the using block ends, including when layer
            // creation throws.
            using ( DialogService.ShowWaitingDialog("Please wait", "Creating layer...") )
            {
                // The holder service turns the sample area and the stage rotation into a stage
                // region; its X, Y and angle go into the position below.
                var holderInStageFovRectangle = holderService.CalculateSampleAreaStageRegion(SampleArea, GetAngle(Application).ToBaseType());

                var param = new TileLayerCreationParameters
                    (
                    new Rendario.Applications.Perseus.Base.Types.Position(holderInStageFovRectangle.X.ToBaseType(),
                        holderInStageFovRectangle.Y.ToBaseType(),
                        null, // to be set in core layers manager
                        holderInStageFovRectangle.Angle.ToBaseType(),
                        null,       // to be set in core layers manager
                        null        // to be set in core layers manager
                        ), true)
                {
                    Width = holderInStageFovRectangle.GetAsSizeLength().Width.ToBaseType(),
                    Height = holderInStageFovRectangle.GetAsSizeLength().Height.ToBaseType(),
                    ViewerRotation = holderInStageFovRectangle.RotationAngle.ToBaseType(),
                    TileSetTemplate = parentVM.SelectedTemplate.CreateAdapter(),
                    CoverBounds = false,
                    Shape = SampleArea.Shape.ShapeType == ShapeTypeEnum.Ellipse
                        ? MaskShape.Ellipse
                        : MaskShape.Rectangle,
                };
                
                coreLayersManagerService.CreateNewTileLayer(param);

            }
        }

        /// <summary>
        /// Straight-line distance; for (0,0) and (3,4) it returns 5.
        /// </summary>
        private static double Distance(Point point1, Point point2)
        {
            return Math.Sqrt(Math.Pow(point1.X - point2.X, 2.0) +
                             Math.Pow(point1.Y - point2.Y, 2.0));
        }

        private void OnCenterView()
        {
            // Copying the delegate first means an unsubscribe between the null check and the call
            // cannot leave a null handler to invoke.
            Action<SampleAreaViewModel> handler = CenterView;
            if ( handler != null )
            {
                handler(this);
            }
        }
    }
}
