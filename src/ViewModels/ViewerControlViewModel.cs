/*
 * View model for the map viewer that builds its data from the current project's layer groups,
 * tracks hit-tested layers, deletes selected layers and turns save-image messages into image
 * exports. The constructor subscribes to template changes on the tile layer service and to
 * rotation changes on the viewer service, and OnDispose removes both handlers. It also registers
 * with the event aggregator so that SaveImageToFileMessage reaches Handle. A change to CurrentTool
 * or to the active template redraws the stamp cursor outline through
 * UpdateStampTilesetCursorGraphics.
 */
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Imaging.DisplayClient;
using Rendario.Types;
using Maps.Common.Extensions;
using Maps.Common.Services;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.ViewModels;
using Maps.Plugins.ViewModels.Messaging;
using Maps.UI.ViewModels.LayerControlViewModels;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace Maps.UI.ViewModels
{
    public class ViewerControlViewModel : ViewerControlViewModelBase,
        IHandle<SaveImageToFileMessage>
    {
        private readonly ITileSetTemplateManager tileSetTemplateManager;

        /// <summary>
        /// Backing field for LayerIgnoreList; it starts as null.
        /// </summary>
        private IList<ILayer> layerIgnoreList;

        /// <summary>
        /// The service is looked up again on every access, so the unsubscribe in OnDispose only
        /// detaches the handler if this lookup returns the same instance that was subscribed.
        /// </summary>
        private static ITileLayerService TileLayerService => MapsServices.GetService<ITileLayerService>();

        /// <summary>
        /// Backing field for HitTopLayer, which the HitLayers setter keeps equal to the first hit
        /// layer or null.
        /// </summary>
        private IVisibleLayer hitTopLayer;

        /// <summary>
        /// Creates new instance of <see cref="ViewerControlViewModel"/> class.
        /// </summary>
        /// <param name="application">Instance of <see cref="IPerseusApplication"/> class.</param>
        /// <param name="mainViewModel">Instance of <see cref="MainWindowViewModel"/> class.</param>
        /// <returns>New instance of <see cref="ViewerControlViewModel"/> class.</returns>
        public static ViewerControlViewModel Create(IPerseusApplication application, MainWindowViewModel mainViewModel)
        {
            return new ViewerControlViewModel(application, mainViewModel);
        }

        /// <summary>
        /// Starts as an empty list so HitLayers reads as empty before any hit test, though the
        /// setter accepts null.
        /// </summary>
        private IList<IVisibleLayer> hitLayers=new List<IVisibleLayer>();

        /// <summary>
        /// Initializes a new instance of the <see cref="ViewerControlViewModel"/> class.
        /// </summary>
        /// <param name="application">Instance of <see cref="IPerseusApplication"/> class.</param>
        /// <param name="mainViewModel">Instance of <see cref="MainWindowViewModel"/> class.</param>
        public ViewerControlViewModel(IPerseusApplication application, MainWindowViewModel mainViewModel) : base(application, mainViewModel)
        {
            TileLayerService.ActiveTemplateChanged += TileLayerService_ActiveTemplateChanged;
            tileSetTemplateManager = application.PluginContainer.GetCurrentService<ITileSetTemplateManager>();

            this.DeleteCommand = new MapsCommand(_ => this.Delete(), nameof(this.DeleteCommand), false);

            ViewerService.ViewerRotationChanged += this.ViewerServiceOnViewerRotationChanged;

            // Fills Data and DataProject from the current project before the instance registers
            // for messages.
            this.UpdateData();

            // Registers this instance so the aggregator delivers SaveImageToFileMessage to Handle.
            MapsServices.GetService<IEventAggregator>().Subscribe(this);
        }

        protected override void OnDispose(bool disposing)
        {
            // The handlers are removed only on an explicit dispose, matching the two subscriptions
            // made in the constructor.
            if (disposing)
            {
                TileLayerService.ActiveTemplateChanged -= TileLayerService_ActiveTemplateChanged;
                ViewerService.ViewerRotationChanged -= this.ViewerServiceOnViewerRotationChanged;
            }

            base.OnDispose(disposing);
        }

        /// <summary>
        /// Event handler for <see cref="ITileLayerService.ActiveTemplateChanged"/> event.
        /// Update the stamp tileset cursor graphics when the active tile layer template is changed. 
        /// </summary>
        /// <param name="sender">Object that send the event.</param>
        /// <param name="e">Event Arguments.</param>
        private void TileLayerService_ActiveTemplateChanged(object sender, Rendario.EventArgs<TileSetTemplate> e)
        {
            UpdateStampTilesetCursorGraphics();
        }

        /// <summary>
        /// Event handler for <see cref="IViewerService.ViewerRotationChanged"/>.
        /// </summary>
        /// <param name="sender">Object that send the event.</param>
        /// <param name="e">Event Argument.</param>
        private void ViewerServiceOnViewerRotationChanged(object sender, Rendario.Applications.Perseus.Base.Types.EventArgs<Rendario.Applications.Perseus.Base.Types.Angle> e)
        {
            // Null arguments are ignored, so ViewerRotation keeps its previous value.
            if (e != null)
            {
                this.ViewerRotation = e.Data.ToRendarioType();
            }
        }

        /// <summary>
        /// Builds an area selection from the message's origin, size and angle, with no layer or
        /// interactive selection attached, and passes it to SaveSelectedImageRaw.
        /// </summary>
        public virtual void Handle(SaveImageToFileMessage message)
        {
            ILayer layer = null;
            ILayerMgrInternal selectedLayers = null;
            Rectangle selectionBounds = Rectangle.Empty;
            Point mouseClickLocation = Point.Empty;
            Rendario.Types.SizeLength size1 = message.Size;
            Rendario.Types.Angle angle = message.Angle;
            Rendario.Types.PointD origin = new Rendario.Types.PointD(((UnitBase<LinearUnit, Rendario.Types.Length>)message.Origin.X).RawValue, ((UnitBase<LinearUnit, Rendario.Types.Length>)message.Origin.Y).RawValue);
            Matrix matrix = (new Matrix());
            // Rotates by the negated angle in degrees; for a 90 degree angle, an origin of (1, 0)
            // becomes (0, -1).
            matrix.Rotate(-((UnitBase<AngleUnit, Rendario.Types.Angle>)angle).GetValue(AngleUnit.Degrees));
            System.Windows.Point[] pointArray = new System.Windows.Point[1] 
            {
              new System.Windows.Point(origin.X, origin.Y)
            };
            matrix.Transform(pointArray);
            // The rotated origin is passed to AreaSelectionEventArgs right after the unrotated
            // origin.
            Rendario.Types.PointD end1 = new Rendario.Types.PointD(pointArray[0].X, pointArray[0].Y);
            Rectangle bounds = new Rectangle();
            bounds.Width = 1000;
            // Width is fixed at 1000 and the height keeps the message's height-to-width ratio, so
            // a size of 200 by 100 gives 100 / 200 * 1000 = 500; Convert.ToInt32 rounds to the
            // nearest integer and throws if the ratio is infinite or NaN, for example when the
            // width is zero.
            bounds.Height = Convert.ToInt32(((UnitBase<LinearUnit, Rendario.Types.Length>)size1.Height).RawValue / ((UnitBase<LinearUnit, Rendario.Types.Length>)size1.Width).RawValue * 1000.0);
            AreaSelectionEventArgs selectionEvent = new AreaSelectionEventArgs(layer, origin, end1, size1, bounds, selectedLayers, selectionBounds, mouseClickLocation, angle, false, null);
            this.SaveSelectedImageRaw(selectionEvent);
        }

        /// <summary>
        /// Gets the command/action used to delete selected layers.
        /// </summary>
        public IMapsCommand DeleteCommand { get; }

        /// <summary>
        /// Action used to delete selected layers.
        /// </summary>
        private void Delete()
        {
            if (this.CurrentLayer != null)
            {
                // When a tile layer is current and its visible bounds fall wholly outside the
                // actual field of view, the view is first centred on the current layer.
                bool camRefresh = this.CurrentTileLayer != null && !this.ActualFieldOfView.IntersectsWith(this.CurrentTileLayer.GetVisibleBounds());
                if (camRefresh)
                {
                    this.CenterOnCurrentLayer();
                }

                // Removal itself is delegated to the root layer control view model; with no
                // current layer nothing happens.
                Root.LayerControlViewModel.RemoveSelectedLayers();
            }
        }

        /// <summary>
        /// Updates the data/data project.
        /// </summary>
        protected sealed override void UpdateData()
        {
            // Each layer group of the current project becomes an entry in Data; with no project,
            // Data is an empty list and DataProject is null.
            var layers = new List<ILayer>();

            if (this.ProjectService.CurrentProject != null)
            {
                foreach (var layerGroup in this.ProjectService.CurrentProject.LayerGroups)
                {
                    layers.Add(layerGroup);
                }
            }

            this.DataProject = this.ProjectService.CurrentProject;

            // Update data.
            this.Data = layers;
        }

        /// <summary>
        /// Property change event that handles updates from bindings.
        /// </summary>
        /// <param name="propertyName">Name of property that change.</param>
        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Tool changes redraw the stamp cursor before the base class notifies listeners.
            if (propertyName == nameof(CurrentTool))
            {
                this.UpdateStampTilesetCursorGraphics();
            }

            base.OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// Update Stamp Tile Set Cursor Graphics (i.e. the bounding box shown when the tool == StampTileSet).
        /// </summary>
        private void UpdateStampTilesetCursorGraphics()
        {
            // Outside the StampTileSet tool, or with no active template, the cursor graphics are
            // left as they are.
            if (this.CurrentTool == ViewerTool.StampTileSet && TileLayerService.ActiveTemplate != null)
            {
                var templateSize = this.tileSetTemplateManager.CalculateTileLayerTemplateSize(TileLayerService.ActiveTemplate.CreateAdapter());

                if (templateSize != null)
                {
                    // Traces a rectangle centred on the cursor, repeating the first corner to
                    // close the outline; a 10 by 4 template gives (5,2), (-5,2), (-5,-2), (5,-2),
                    // (5,2).
                    var points = new List<Rendario.Applications.Perseus.Base.Types.Position>
                    {
                        new Rendario.Applications.Perseus.Base.Types.Position(templateSize.Value.Width / 2, templateSize.Value.Height / 2),
                        new Rendario.Applications.Perseus.Base.Types.Position(-templateSize.Value.Width / 2, templateSize.Value.Height / 2),
                        new Rendario.Applications.Perseus.Base.Types.Position(-templateSize.Value.Width / 2, -templateSize.Value.Height / 2),
                        new Rendario.Applications.Perseus.Base.Types.Position(templateSize.Value.Width / 2, -templateSize.Value.Height / 2),
                        new Rendario.Applications.Perseus.Base.Types.Position(templateSize.Value.Width / 2, templateSize.Value.Height / 2)
                    };
                    var pointsInStagePoints = new List<Rendario.Applications.Perseus.Base.Types.Position>(points);
                    this.ViewerObjectsService.SetCursorGraphics(new StagePointGraphic(pointsInStagePoints, false));
                }
                else
                {
                    // When no template size can be calculated, any existing cursor graphic is
                    // cleared.
                    this.ViewerObjectsService.ResetCursorGraphics();
                }
            }
        }


        /// <summary>
        /// Gets or sets the list of layers to ignore.
        /// </summary>
        public IList<ILayer> LayerIgnoreList
        {
            get => this.layerIgnoreList;

            set 
            { 
                if (this.layerIgnoreList != value)
                {
                    this.layerIgnoreList = value;
                    this.OnPropertyChanged(nameof(this.LayerIgnoreList));
                }
            }
        }

        /// <summary>
        /// The setter notifies on every assignment, even of the same list, and first updates
        /// HitTopLayer to the first entry, or to null when the list is null or empty.
        /// </summary>
        public IList<IVisibleLayer> HitLayers
        { 
            get => this.hitLayers;
            set
            {
                this.hitLayers = value;
                if(this.hitLayers!=null && this.hitLayers.Count>0)
                {
                    // HitTopLayer raises its own notification before HitLayers does.
                    this.HitTopLayer = this.hitLayers[0];
                }
                else
                {
                    this.HitTopLayer = null;
                }

                this.OnPropertyChanged(nameof(this.HitLayers));
            }
        }

        public IVisibleLayer HitTopLayer
        {
            get => this.hitTopLayer;

            set
            {
                // Compares references, so a notification is raised only when a different layer
                // object is assigned.
                if (this.hitTopLayer != value)
                {
                    this.hitTopLayer = value;
                    this.OnPropertyChanged(nameof(this.HitTopLayer));
                }
            }
        }
    }
}
