/*
 * Runs one manual tile-alignment session for a tile layer, from BeginAlignment until Done or
 * Cancel reach Quit. BeginAlignment loads the layer's stitching registration store and selects the
 * first failed-registration tile inside the optional selection, or the first acquired tile if none
 * failed. After that, the layer's selection events drive SelectedTile. Each tile switch commits
 * pending neighbor edits, refreshes the failed list and rebuilds the five AlignmentTile views with
 * scaled, contrast-adjusted or tinted, labelled images. Neighbor offsets and validity are read and
 * written through GetTilePosition, SetTilePosition, SetTileIsValid and GetIsValid under the
 * store's SyncObject. Quit saves the store whether or not the session was canceled, then raises
 * Finished or Cancelled.
 */
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Imaging;
using Rendario.Stitching.Types;
using Maps.Common.LargeImage;
using Maps.Common.Services;
using Maps.Common.Utils;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Services;
using Maps.Plugins.ViewModels;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Linq;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using SystemColors = System.Drawing.SystemColors;
using SystemIcons = System.Drawing.SystemIcons;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;
using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;


namespace Maps.UI.ViewModels
{
    /// <summary>
    /// Session state (tileLayer, tileLayerSelection, stitchingData) is set in BeginAlignment and
    /// cleared in Quit. Most registration and image members dereference it without checks, so they
    /// rely on a session being active.
    /// </summary>
    public class TileAlignmentViewModel : ViewModelBase
    {
        #region Constants
        
        /// <summary>
        /// The {0} slot receives "next" or "previous" from NextMessage and PreviousMessage, which
        /// return text only when navigation in that direction is disabled.
        /// </summary>
        private const string GoodRegistrationMessage = "Tile stitching registration went successfully for the {0} tiles.";

        #endregion


        #region Members

        /// <summary>
        /// Supplies the registration store at session start and is later used to save and
        /// re-optimize it.
        /// </summary>
        private readonly IStitchManager stitchManager;

        /// <summary>
        /// Its TileLayerChanged subscription is made in the constructor and removed in OnDispose.
        /// </summary>
        private readonly Rendario.Applications.Perseus.Interfaces.IProjectWatcher projectWatcher;
        private readonly Rendario.Applications.Perseus.Interfaces.IConfigurationService configurationService;
        private readonly IDialogService dialogService;

        /// <summary>
        /// Used in Quit to recenter the main viewer once the session ends.
        /// </summary>
        private MainWindowViewModel mainViewModel;

        /// <summary>
        /// The layer being aligned; null outside a session.
        /// </summary>
        private TileLayer tileLayer;
        /// <summary>
        /// Optional row and column bounds; when null, every tile of the layer is eligible for the
        /// failed list and for GetFirstAcquiredTile.
        /// </summary>
        private TileLayerSelection tileLayerSelection;
        private TileAlignmentHistogramViewModel histogramViewModel;

        /// <summary>
        /// Failed-registration tiles inside the selection bounds, in the order the layer returns
        /// them. Next and Previous walk this list, and SetSelectedTile derives the button states
        /// from the current tile's index in it.
        /// </summary>
        private IList<TileData> failedTiles;
        /// <summary>
        /// Registration store for the layer. Its SyncObject is locked around the per-neighbor reads
        /// and writes, and around the save in Quit.
        /// </summary>
        private StitchingDataStore stitchingData;

        private Size tileSize;
        private AlignmentTile centerTile;
        private AlignmentTile rightTile;
        private AlignmentTile leftTile;
        private AlignmentTile bottomTile;
        private AlignmentTile topTile;
        /// <summary>
        /// Backs ActiveTile; setting it also updates activeTileSelected.
        /// </summary>
        private AlignmentTile activeTile;
        private bool activeTileSelected;

        /// <summary>
        /// Normalized intensity range (default 0..1) that is passed to TransparentHelper for every
        /// tile image. It is replaced by the histogram's range at session start and on ApplyMinMax.
        /// </summary>
        private float normalizedMin;
        private float normalizedMax;

        /// <summary>
        /// Set when the context-menu toggle rewrites validity for all selected tiles. It forces a
        /// re-optimize on the next StoreCurrentPositions call, which then clears it.
        /// </summary>
        private bool multiSelectChanges;
        private bool goodAlignmentContextMenuEnabled;
        /// <summary>
        /// Tri-state: true or false when every neighbor registration of the selected tiles agrees,
        /// null when they disagree or there are none.
        /// </summary>
        private bool? goodAlignmentContextMenuChecked;

        private RectangleF fieldOfView;

        private bool aligning;
        /// <summary>
        /// Target of a SelectedTile assignment that is in progress; null otherwise. It guards
        /// against re-entrant selection.
        /// </summary>
        private TileData selectingTile;
        private TileData selectedTile;
        private int planeIndex;
        private bool useAllPlanes;

        private bool nextEnabled;
        private bool previousEnabled;

        private bool doneEnabled;
        private bool cancelEnabled;

        private TransparentColor centerTileSelectedColor;
        private TransparentColor neighborTilesSelectedColor;

        /// <summary>
        /// Images wider than this many pixels are reduced to a preview of this width before
        /// display. The app setting TileAlignmentMaxTileWidth overrides the default.
        /// </summary>
        private readonly int tileAlignmentMaxTileWidth = 2048;

        #endregion


        #region Construction

        public TileAlignmentViewModel(Rendario.Applications.Perseus.Interfaces.IPerseusApplication perseusApplication, MainWindowViewModel mainViewModel)
        {
            // The viewer is created once here and kept for the view model's lifetime;
            // BeginAlignment only swaps its layer.
            this.ViewerViewModel = SingleLayerViewerViewModel.Create(perseusApplication,mainViewModel);

            stitchManager = perseusApplication.StitchManager;

            configurationService = MapsServices.GetService<Rendario.Applications.Perseus.Interfaces.IConfigurationService>();
            dialogService = MapsServices.GetService<IDialogService>();
            projectWatcher = perseusApplication.ProjectWatcher;
            // Lets the view model follow tile collection changes while aligning; detached in
            // OnDispose.
            projectWatcher.TileLayerChanged += projectWatcher_TileLayerChanged;

            this.mainViewModel = mainViewModel;

            // The histogram starts at the full 0..1 range until a session sets its layer.
            histogramViewModel = new TileAlignmentHistogramViewModel(perseusApplication);
            normalizedMin = 0;
            normalizedMax = 1;
            histogramViewModel.ApplyMinMax += histogramViewModel_ApplyMinMax;

            // Convert.ToInt32 throws on a non-numeric setting, which makes construction fail.
            if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["TileAlignmentMaxTileWidth"]))
            {
                this.tileAlignmentMaxTileWidth = Convert.ToInt32(ConfigurationManager.AppSettings["TileAlignmentMaxTileWidth"]);
            }

            // The readonly color fields can still be reassigned here because this is the
            // constructor; names come from the app settings.
            String colorNameString = ConfigurationManager.AppSettings["TileStatusAlignedGood"];
            if (!String.IsNullOrEmpty(colorNameString))
            {
                TileValidColor = GetColorFromString(colorNameString);
            }

            colorNameString = ConfigurationManager.AppSettings["TileEdgeGoodToBad"];
            if (!String.IsNullOrEmpty(colorNameString))
            {
                TileInvalidColor = GetColorFromString(colorNameString);
            }

            // Both highlight colors are parsed from the user-settings strings that the
            // CenterTileSelectedColor and NeighborTilesSelectedColor setters write back.
            this.centerTileSelectedColor = TransparentColor.FromString(this.configurationService.GetSettings<Rendario.Applications.Perseus.Interfaces.IUserInterfaceSettings>().CenterTileSelectedColor);
            this.neighborTilesSelectedColor = TransparentColor.FromString(this.configurationService.GetSettings<Rendario.Applications.Perseus.Interfaces.IUserInterfaceSettings>().NeighborTilesSelectedColor);

            GoodAlignmentContextMenuToggleCommand = new MapsCommand(p => GoodAlignmentContextMenuToggle(), nameof(GoodAlignmentContextMenuToggleCommand));
            // The CanExecute delegates read the enabled flags, and UpdateState raises
            // RaiseCanExecuteChanged whenever one of those flags changes.
            PreviousCommand = new MapsCommand(p => Previous(), () => PreviousEnabled, nameof(PreviousCommand));
            NextCommand = new MapsCommand(p => Next(), () => NextEnabled, nameof(NextCommand));
            DoneCommand = new MapsCommand(p => Done(), () => DoneEnabled, nameof(DoneCommand));
            CancelCommand = new MapsCommand(p => Cancel(), () => CancelEnabled, nameof(CancelCommand));

            // The five tiles are created once and reused for every selected tile; UpdateTiles and
            // UpdateTileImages refresh them, and OnDispose releases them.
            this.centerTile = new AlignmentTile(this, TilePosition.Center);
            this.leftTile = new AlignmentTile(this, TilePosition.Left);
            this.rightTile = new AlignmentTile(this, TilePosition.Right);
            this.topTile = new AlignmentTile(this, TilePosition.Top);
            this.bottomTile = new AlignmentTile(this, TilePosition.Bottom);

            // Cancel is available even before BeginAlignment runs.
            this.CancelEnabled = true;
        }
        #endregion

        #region Properties And Events

        public SingleLayerViewerViewModel ViewerViewModel
        {
            get; private set;
        }

        /// <summary>
        /// Resolved from the service locator on every access, so it reflects the project that is
        /// current at call time.
        /// </summary>
        private Rendario.Applications.Perseus.Interfaces.IProjectService projectService => MapsServices.GetService<Rendario.Applications.Perseus.Interfaces.IProjectService>();

       
        /// <summary>
        /// Defaults only; the constructor may replace the valid and invalid colors from app
        /// settings.
        /// </summary>
        public readonly Color TileValidColor = Colors.Green;
        public readonly Color TileInvalidColor = Colors.Red;
        public readonly Color TileManualColor = Colors.Blue;
        #endregion

        #region TileLayer change handling

        /// <summary>
        /// Reacts only while aligning and only to the "Tiles" property. A replaced TileData
        /// instance for the selected position fails the setter's inequality check against the old
        /// one, so it reloads the view.
        /// </summary>
        private void projectWatcher_TileLayerChanged(object sender, TileLayerChangedEventArgs e)
        {
            if (this.Aligning && (e.PropertyChangedEventArgs.PropertyName == "Tiles"))
            {
                List<TileData> selectedTiles = tileLayer.GetSelectedTiles();
                if (selectedTiles.Count > 0)
                {
                    SelectedTile = selectedTiles[0];
                }
            }
        }
        #endregion

        #region HistogramViewModel

        /// <summary>
        /// A histogram apply copies the new range and reloads all five images. Positions are not
        /// affected.
        /// </summary>
        private void histogramViewModel_ApplyMinMax(object sender, EventArgs args)
        {
            this.normalizedMin = this.histogramViewModel.NormalizedMin;
            this.normalizedMax = this.histogramViewModel.NormalizedMax;
            UpdateTileImages();
        }
        #endregion

        #region Alignment
        
        /// <summary>
        /// Starts performing manual alignment
        /// </summary>
        public void BeginAlignment(TileLayer layer, int planeIndex, TileLayerSelection selection, bool useAllPlanes)
        {
            // Order matters here. The failed list and histogram are prepared first, then the
            // viewer shows the layer, then the registration store is loaded. The store must exist
            // before Aligning turns on and a tile is selected, because loading a tile reads
            // registrations through GetRegistration. Any exception is reported and ends the
            // session through Cancel.
            try
            {
                this.tileLayer = layer;
                this.PlaneIndex = planeIndex;
                this.UseAllPlanes = useAllPlanes;
                this.tileLayerSelection = selection;
                RefreshFailedTiles();

                int referenceChannelIndex = tileLayer.ReferenceChannelIndex;
                // The histogram is built from the reference channel of the chosen plane, the same
                // channel and plane the tile images use.
                histogramViewModel.SetTileLayer(tileLayer, referenceChannelIndex, planeIndex);

                normalizedMin = histogramViewModel.NormalizedMin;
                normalizedMax = histogramViewModel.NormalizedMax;

                // Center this layer in the viewer.
                this.ViewerViewModel.CurrentLayer = this.tileLayer;
                this.ViewerViewModel.DisplayedLayer = ViewerViewModel.CurrentLayer;
                RefreshViewerViewModel();
                
                // The store is read from the project's folder on disk; the trailing true is passed
                // through to the stitch manager.
                stitchingData = this.stitchManager.GetStitchingDataStore(
                                                                    tileLayer,
                                                                    projectService.CurrentProject.FileSystemLocation,
                                                                    true);

                // Make none of the tiles selected
                tileLayer.SetSingleSelectedTile(null);

                // Setting Aligning also clears selectedTile, so the first selection below skips
                // StoreCurrentPositions for a previous tile.
                Aligning = true;
                // The handlers are attached after the selection was cleared, so clearing it cannot
                // reach tileLayer_SelectedTilesChanged.
                tileLayer.SelectedTilesChanged += tileLayer_SelectedTilesChanged;
                tileLayer.SelectedTilePropertyChanged += TileLayer_SelectedTilePropertyChanged;

                // Starts on the first failed tile. If none failed, GetFirstAcquiredTile is used;
                // it throws when no tile qualifies, which lands in the catch below.
                tileLayer.SetSingleSelectedTile(failedTiles.Count > 0 ? failedTiles[0] : GetFirstAcquiredTile());

                UpdateGoodAlignmentContextMenu();

                ViewerViewModel.CenterOn(tileLayer, false);
                // The view rotation is taken from the layer's own rotation, so the viewer matches
                // the layer's on-screen orientation.
                ViewerViewModel.RotateView(((VisibleLayerBase)tileLayer).LayerRotation, false);

                DoneEnabled = true;
                CancelEnabled = true;
            }
            catch(Exception ex)
            {
                string message = "There is something wrong with the registration data for this tile set. Stitching cannot be performed.";
                Log.Error(message, ex);
                dialogService.ShowUnexpectedError(message, ex,true);
                // Cancel goes through Quit, which saves the store if it was loaded and raises
                // Cancelled.
                Cancel();
            }
        }

        /// <summary>
        /// Filters the layer's failed tiles down to the selection's inclusive row and column
        /// bounds. For example, with columns 2..5 and rows 0..3, a tile at row 1, column 6 is
        /// dropped.
        /// </summary>
        private void RefreshFailedTiles()
        {
            failedTiles = tileLayer.GetFailedRegistrationTiles();
            
            if (tileLayerSelection != null)
            {
                // Walks backwards so RemoveAt does not shift the indices of tiles that have not
                // been checked yet.
                for (int i = failedTiles.Count - 1; i >= 0; i--)
                {
                    TileData tile = failedTiles[i];
                    if (tile.Column < tileLayerSelection.MinColumn || tile.Column > tileLayerSelection.MaxColumn ||
                        tile.Row < tileLayerSelection.MinRow || tile.Row > tileLayerSelection.MaxRow)
                    {
                        failedTiles.RemoveAt(i);
                    }
                }
            } 
        }

        /// <summary>
        /// Setting null and then restoring the same instance raises two change notifications, so
        /// bindings drop and rebind to the viewer even though the object is unchanged.
        /// </summary>
        public void RefreshViewerViewModel()
        {
            SingleLayerViewerViewModel model = ViewerViewModel;
            ViewerViewModel = null;
            OnPropertyChanged(nameof(ViewerViewModel));
            ViewerViewModel = model;
            OnPropertyChanged(nameof(ViewerViewModel));
        }

        /// <summary>
        /// The first selected tile becomes SelectedTile. An empty selection leaves SelectedTile as
        /// it was, and the context menu is recomputed either way.
        /// </summary>
        private void tileLayer_SelectedTilesChanged(object sender, EventArgs e)
        {
            List<TileData> selectedTiles = this.tileLayer.GetSelectedTiles();
            if (selectedTiles.Count > 0)
            {
                this.SelectedTile = selectedTiles[0];
            }
            this.UpdateGoodAlignmentContextMenu();
        }

        private void TileLayer_SelectedTilePropertyChanged(object sender, TilePropertyChangedEventArgs e)
        {
            UpdateGoodAlignmentContextMenu();
        }
        
        /// <summary>
        /// Gathers IsValid over every neighbor registration of every selected tile. Example: valid,
        /// valid, invalid makes regValue true, then the mismatch clears the agreement flag and the
        /// loop stops after that tile, so Checked becomes null. With no selected tiles or no
        /// registrations, regValue stays null and Checked becomes null too.
        /// </summary>
        private void UpdateGoodAlignmentContextMenu()
        {
            this.GoodAlignmentContextMenuEnabled = true;

            bool? regValue = null;
            bool allRegistrationsAreValuesTheSame = true;
            foreach (TileData dataI in tileLayer.Tiles)
            {
                if (dataI.IsSelected)
                {
                    var registrations = this.stitchingData.Registrations.GetNeighborRegistrationsToTile(new TileKey(dataI.Row, dataI.Column));
                    foreach (KeyValuePair<AdjacentPosition, TileRegistration> entry in registrations)
                    {
                        if (!regValue.HasValue)
                        {
                            regValue = entry.Value.IsValid;
                        }
                        // The first registration seeds regValue, so this comparison only detects a
                        // disagreement with that first value.
                        allRegistrationsAreValuesTheSame &= (regValue.Value == entry.Value.IsValid);
                    }
                    if (!allRegistrationsAreValuesTheSame)
                    {
                        break;
                    }
                }
            }
            this.GoodAlignmentContextMenuChecked = allRegistrationsAreValuesTheSame ? regValue : (bool?)null;
        }

        public IMapsCommand GoodAlignmentContextMenuToggleCommand { get; }
        /// <summary>
        /// Null or false turns registrations valid; true turns them invalid. The new value is
        /// written to the five views and to every neighbor registration of every selected tile.
        /// </summary>
        private void GoodAlignmentContextMenuToggle()
        {
            bool isValid = true;
            if (GoodAlignmentContextMenuChecked.HasValue)
            {
                isValid = !GoodAlignmentContextMenuChecked.Value;
            }

            this.CenterTile.IsValid = isValid;
            this.LeftTile.IsValid = isValid;
            this.RightTile.IsValid = isValid;
            this.TopTile.IsValid = isValid;
            this.BottomTile.IsValid = isValid;

            foreach (TileData dataI in tileLayer.Tiles)
            {
                if (dataI.IsSelected)
                {
                    var registrations = this.stitchingData.Registrations.GetNeighborRegistrationsToTile(new TileKey(dataI.Row, dataI.Column));
                    foreach (KeyValuePair<AdjacentPosition, TileRegistration> entry in registrations)
                    {
                        entry.Value.IsValid = isValid;
                    }
                }
            }

            // Marks the change as needing a re-optimize. This is required because the bulk writes
            // above do not go through the neighbors' ApplyChanges.
            this.multiSelectChanges = true;
            this.GoodAlignmentContextMenuChecked = isValid;

            // Calls SetSelectedTile directly, bypassing the setter's equality check. With a tile
            // selected, this commits (and re-optimizes because of the flag), refreshes the failed
            // list and reloads the same tile.
            SetSelectedTile(SelectedTile);
        }

        /// <summary>
        /// Returns the first tile, in the layer's enumeration order and inside the selection
        /// bounds, that is acquired and has an image file for the reference channel, current plane
        /// and last time frame. Throws when no tile qualifies.
        /// </summary>
        private TileData GetFirstAcquiredTile()
        {
            foreach (TileData tile in tileLayer.Tiles)
            {
                if (tileLayerSelection == null || (tile.Column >= tileLayerSelection.MinColumn && tile.Column <= tileLayerSelection.MaxColumn &&
                    tile.Row >= tileLayerSelection.MinRow && tile.Row <= tileLayerSelection.MaxRow))
                {

                    if (tile.Acquired && !string.IsNullOrEmpty(tile.GetImageFilename(tileLayer.ReferenceChannelIndex, PlaneIndex, tileLayer.TimeFrames - 1)))
                    {
                        return tile;
                    }
                }
            }
            throw new Exception("No acquired tiles in manual alignment");
        }

        /// <summary>
        /// Converts a known color name into a WPF color. System.Drawing returns zero for all four
        /// channels on an unrecognized name, which gives a fully transparent black.
        /// </summary>
        private static Color GetColorFromString(string colorName)
        {
            System.Drawing.Color col = System.Drawing.Color.FromName(colorName);
            byte A = col.A;
            byte R = col.R;
            byte G = col.G;
            byte B = col.B;

            return System.Windows.Media.Color.FromArgb(A,R,G,B);
        }
          
        /// <summary>
        /// TileSize is set before the five views update, so they see the current scan resolution.
        /// </summary>
        private void UpdateTiles()
        {
            this.TileSize = new System.Drawing.Size(tileLayer.ScanResolution.Width, tileLayer.ScanResolution.Height);

            this.CenterTile.Update();
            this.LeftTile.Update();
            this.RightTile.Update();
            this.TopTile.Update();
            this.BottomTile.Update();
        }

        /// <summary>
        /// Returns the neighbor's offset relative to the selected tile; the center is the origin. A
        /// missing registration yields PointF.Empty, which is also (0,0).
        /// </summary>
        public PointF GetTilePosition(AdjacentPosition position)
        {
            if (position == AdjacentPosition.Self)
            {
                // Center
                return new PointF(0,0);
            }

            lock (this.stitchingData.SyncObject)
            {
                TileRegistration neighbor = GetRegistration(position);
                if (neighbor == null)
                {
                    return System.Drawing.PointF.Empty;
                }

                return neighbor.RelativePosition;
            }
        }

        /// <summary>
        /// Looks up the registration between the selected tile and the neighbor at the given
        /// position and returns its Inverse. Returns null when the store holds no such pair.
        /// Requires selectedTile to be set, through SelectedStitchingTile.
        /// </summary>
        private TileRegistration GetRegistration(AdjacentPosition position)
        {
            if (!stitchingData.Registrations.ContainsRegistration(SelectedStitchingTile, position))
            {
                return null;
            }
            return stitchingData.Registrations.GetRegistration(position, SelectedStitchingTile).Inverse;
        }

        /// <summary>
        /// Records a manual placement on the registration that GetRegistration returns: the new
        /// offset, a score of 1.0 and the Manual method. Throws when the neighbor has no
        /// registration.
        /// </summary>
        public void SetTilePosition(AdjacentPosition position, PointF location)
        {
            lock (this.stitchingData.SyncObject)
            {
                TileRegistration neighbor = GetRegistration(position);
                if (neighbor == null)
                {
                    throw new InvalidOperationException("Cannot find the neighbor asked for...");
                }

                neighbor.RelativePosition = location;
                neighbor.Score = 1.0;
                neighbor.RegistrationMethod = TileRegistrationMethod.Manual;
            }
        }

        /// <summary>
        /// Writes only the validity flag; same lookup and exception as SetTilePosition.
        /// </summary>
        public void SetTileIsValid(AdjacentPosition position, bool isValid)
        {
            lock (this.stitchingData.SyncObject)
            {
                TileRegistration neighbor = GetRegistration(position);
                if (neighbor == null)
                {
                    throw new InvalidOperationException("Cannot find the neighbor asked for...");
                }

                neighbor.IsValid = isValid;
            }
        }

        /// <summary>
        /// x is the column and y the row. Returns null when the tile is not acquired or has no
        /// image file. Otherwise it loads a size-limited image and replaces it with either a tinted
        /// copy or a range-adjusted copy, disposing each intermediate, and pastes the label onto
        /// the result.
        /// </summary>
        public RawImage GetTileImage(int x, int y, bool useTransparency, TransparentColor transColor, string label)
        {
            RawImage displayImage = null;
            TileData tile = tileLayer.Tiles[x, y];
            if (tile.Acquired && !string.IsNullOrEmpty(tile.GetImageFilename(tileLayer.ReferenceChannelIndex, PlaneIndex, tileLayer.TimeFrames - 1)))
            {
                displayImage = GetImageInRightSize(tile);
                if (useTransparency)
                {
                    RawImage trans = MakeTranparent(displayImage, transColor);
                    displayImage.Dispose();
                    displayImage = trans;
                }
                else
                {
                    RawImage minmax = MakeAdjustedMinMax(displayImage);
                    displayImage.Dispose();
                    displayImage = minmax;
                }

                displayImage = LabelImage(displayImage, label);
            }
            return displayImage;
        }

        /// <summary>
        /// Draws the label white on black into a padded bitmap and pastes it into displayImage,
        /// which is modified in place and returned. The font scales as 24 points per 1024 pixels of
        /// width, so a 2048-pixel tile gets 48 points and a 512-pixel tile gets 12.
        /// </summary>
        private RawImage LabelImage(RawImage displayImage, string label)
        {
            var pixelFormat = System.Drawing.Imaging.PixelFormat.Format24bppRgb;
            // These two encodings carry four channels, so the label bitmap needs a 32-bit format
            // to convert back into the same encoding.
            if ((displayImage.Descriptor.Encoding == RawImage.Encoding.ENC_UNSIGNED16_BGRx) ||
                (displayImage.Descriptor.Encoding == RawImage.Encoding.ENC_SIGNED32BIT_COLOR))
            {
                pixelFormat = System.Drawing.Imaging.PixelFormat.Format32bppArgb;
            }

            System.Drawing.SizeF textSize;
            System.Drawing.Font font;

            // A 1x1 bitmap is enough to get a Graphics object for measuring the text before the
            // real label bitmap is sized.
            using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(1,1,pixelFormat))
            {
                using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap))
                {
                    int fontSize = (int)(24 * (displayImage.Descriptor.Width / 1024f));
                    font = new System.Drawing.Font("Arial", fontSize);
                    textSize = graphics.MeasureString(label, font);
                }
            }

            RawImage retImage;
            // Adds 10 pixels in each dimension so the text, drawn at (5,5), has a 5-pixel black
            // margin.
            using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap((int)textSize.Width + 10, (int)textSize.Height + 10, pixelFormat))
            {
                using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bmp))
                {
                    graphics.FillRectangle(System.Drawing.Brushes.Black, 0, 0, bmp.Width, bmp.Height);
                    graphics.DrawString(label, font, System.Drawing.Brushes.White, 5, 5);
                }

                // The label image copies the source encoding and bit depth so it can be pasted
                // straight into displayImage.
                retImage = new RawImage(bmp.Width, bmp.Height, displayImage.Descriptor.Encoding, displayImage.Descriptor.Bits, RawImage.Access.ACCESS_READ_WRITE);
                ImageUtilities.Bitmap2RawImage(bmp, retImage);
            }
            // Places the label at the image center minus half the text size. For a 1024x1024 image
            // and 200x40 text, the label starts at (412, 492).
            ImageUtilities.PasteImage(displayImage, new System.Drawing.Point((int)((displayImage.Descriptor.Width / 2) - (textSize.Width / 2f)), (int)((displayImage.Descriptor.Height / 2) - (textSize.Height / 2f))), retImage);

            return displayImage;
        }

        /// <summary>
        /// Returns the full-resolution image when it is no wider than the limit. Otherwise it
        /// returns a preview of the limit width and disposes the original; for example, 4096 pixels
        /// becomes 2048 by default.
        /// </summary>
        private RawImage GetImageInRightSize(TileData tile)
        {
            RawImage fullResImage = GetFullResImage(tile);
            if(fullResImage == null)
            {
                return null;
            }

            if(fullResImage.Descriptor.Width <= this.tileAlignmentMaxTileWidth)
            {
                return fullResImage;
            }

            RawImage retImage = MakePreview(fullResImage);
            fullResImage.Dispose();
            return retImage;
        }

        /// <summary>
        /// Uses the reference channel, current plane and last time frame, the same choice as the
        /// acquisition checks, and resolves the filename against the project folder.
        /// </summary>
        private RawImage GetFullResImage(TileData tile)
        {
            string img = tile.GetImageFilename(tileLayer.ReferenceChannelIndex, PlaneIndex, tileLayer.TimeFrames - 1);

            if(img == null)
            {
                return null;
            }

            return  ImageFileHelper.LoadRawImage(tileLayer.GetFullTileName(projectService.CurrentProject.FileSystemLocation, img)); 
        }

        private RawImage MakePreview(RawImage fullResImage)
        {
            LargeRawImage lri = new LargeRawImage(fullResImage);
            return lri.GetPreview(this.tileAlignmentMaxTileWidth);
        }

        private RawImage MakeTranparent(RawImage image, TransparentColor transparentColor)
        {
            TransparentHelper helper = new TransparentHelper();
            return helper.MakeTransparent(image, transparentColor, normalizedMin, normalizedMax);
        }

        private RawImage MakeAdjustedMinMax(RawImage image)
        {
            TransparentHelper helper = new TransparentHelper();
            return helper.MakeMinMax(image, normalizedMin, normalizedMax); 
        }
        #endregion

        /// <summary>
        /// Nothing happens unless the user confirms. On Ok, pending neighbor edits are committed
        /// (possibly re-optimizing) before Quit saves the store.
        /// </summary>
        private void Done()
        {
            MessageDialog.Result msgResult = DialogService.ShowMessage("Confirm", "Please confirm that manual tile alignment is complete.", 
                MessageDialog.ButtonPreset.OkCancel, MessageDialog.DialogIcon.QMark);
            if (msgResult == MessageDialog.Result.Ok)
            {
                StoreCurrentPositions();
                Quit(false);
            }
        }

        /// <summary>
        /// The center tile is shown as valid; a neighbor without a registration is shown with the
        /// invalid color.
        /// </summary>
        public Color GetTileColor(AdjacentPosition position)
        {
            if (position == AdjacentPosition.Self)
            {
                // Center
                return TileValidColor;
            }

            lock (stitchingData.SyncObject)
            {
                TileRegistration neighbor = GetRegistration(position);
                if (neighbor != null)
                {
                    return neighbor.IsValid ? TileValidColor : TileInvalidColor;
                }
                return TileInvalidColor;
            }
        }

        private void Cancel()
        {
            Quit(true);
        }

        /// <summary>
        /// Detaches the layer handlers and disables both buttons. It then saves the store under its
        /// lock, whether the session finished or was canceled. Setting Aligning to false clears
        /// selectedTile before the event is raised. tileLayer and the selection are cleared last,
        /// after the main viewer recenters.
        /// </summary>
        private void Quit(bool canceled)
        {
            histogramViewModel.UnsetTileLayer();
            tileLayer.SelectedTilesChanged -= tileLayer_SelectedTilesChanged;
            tileLayer.SelectedTilePropertyChanged -= TileLayer_SelectedTilePropertyChanged;
            this.ViewerViewModel.CurrentLayer = null;
            this.CancelEnabled = false;
            this.DoneEnabled = false;

            if (stitchingData != null)
            {
                lock (stitchingData.SyncObject)
                {
                    stitchManager.SaveStitchingDataStore(stitchingData, tileLayer, projectService.CurrentProject.FileSystemLocation);
                    
                }
            }
            Aligning = false;
            stitchingData = null;
            SelectedTile = null;
            if (canceled)
            {
                OnCancelled();
            }
            else
            {
                OnFinished();
            }
            mainViewModel.ViewerControlViewModel.CenterOnCurrentLayer();
            tileLayer = null;
            tileLayerSelection = null;
        }

        /// <summary>
        /// Only the four neighbors are asked to apply changes; the center is the fixed reference.
        /// The compound |= evaluates every ApplyChanges call, so all four are applied even after
        /// one reports a change.
        /// </summary>
        private void StoreCurrentPositions()
        {

            bool needReOptomize = this.multiSelectChanges;
            
            needReOptomize |= this.LeftTile.ApplyChanges();
            needReOptomize |= this.RightTile.ApplyChanges();
            needReOptomize |= this.TopTile.ApplyChanges();
            needReOptomize |= this.BottomTile.ApplyChanges();

            if(needReOptomize)
            {
                // Re-optimization runs behind a waiting dialog when a neighbor changed or a bulk
                // validity toggle happened; the flag is cleared afterwards either way.
                using (IWaitingDialog dialog = DialogService.ShowWaitingDialog("Please wait", "Recalculating tile positions..."))
                {
                    stitchManager.Reoptomize(tileLayer, projectService.CurrentProject.FileSystemLocation);
                }
            }

            this.multiSelectChanges = false;
        }

        /// <summary>
        /// Walks the failed list backwards and selects the first tile that is on an earlier row, or
        /// on the same row with a smaller column. If none matches, the selection stays as it is.
        /// </summary>
        private void Previous()
        {
            foreach (TileData failed in failedTiles.Reverse())
            {
                if (failed.Row <= SelectedTile.Row)
                {
                    if (failed.Column < SelectedTile.Column || failed.Row < SelectedTile.Row)
                    {
                        this.tileLayer.SetSingleSelectedTile(failed);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Selects the first failed tile on a later row, or on the same row with a larger column.
        /// Example: from row 2, column 3 with the list (0,1), (2,1), (2,5), (3,0), it picks (2,5).
        /// Previous from the same tile would pick (2,1).
        /// </summary>
        private void Next()
        {
            foreach (TileData failed in failedTiles)
            {
                if (failed.Row >= SelectedTile.Row)
                {
                    if (failed.Column > SelectedTile.Column || failed.Row > SelectedTile.Row)
                    {
                        this.tileLayer.SetSingleSelectedTile(failed);
                        break;
                    }
                }
            }
        }        

        /// <summary>
        /// Loads only during a session and only for an acquired tile with an image; otherwise it
        /// just raises the change notification. Before switching, it commits the old tile's edits
        /// and refreshes the failed list, since a fixed tile may have dropped out. selectedTile is
        /// assigned before UpdateTiles because registration lookups read it.
        /// </summary>
        private void SetSelectedTile(TileData newTile)
        {
            if (this.Aligning && newTile != null&&newTile.Acquired&&!string.IsNullOrEmpty(newTile.GetImageFilename(this.tileLayer.ReferenceChannelIndex, PlaneIndex, this.tileLayer.TimeFrames - 1)))
            {
                using (IWaitingDialog dialog = DialogService.ShowWaitingDialog("Please wait", "Loading images ..."))
                {
                    if (this.selectedTile != null)
                    {
                        StoreCurrentPositions();
                        RefreshFailedTiles();
                    }

                    this.selectedTile = newTile;
                    // IndexOf returns -1 for a tile that is not in the failed list, which enables
                    // Next whenever the list is not empty and disables Previous. With three failed
                    // tiles and the third selected, Next is off and Previous is on.
                    NextEnabled = failedTiles.IndexOf(this.selectedTile) < failedTiles.Count - 1;
                    PreviousEnabled = failedTiles.IndexOf(this.selectedTile) > 0;

                    UpdateTiles();

                    int columns = this.tileLayer.ScanResolution.Width;
                    int rows = this.tileLayer.ScanResolution.Height;
                    // The view spans from half a tile before the center tile to half a tile past
                    // its far neighbor. For 1000x800 this gives (-500, -400, 2000, 1600).
                    this.FieldOfView = new System.Drawing.RectangleF(-columns * 0.5f, -rows * 0.5f, columns * 2, rows * 2);
                }
            }
            OnPropertyChanged(nameof(SelectedTile));
        }

        #region Properties

        public bool GoodAlignmentContextMenuEnabled
        {
            get { return this.goodAlignmentContextMenuEnabled; }
            set
            {
                if (this.goodAlignmentContextMenuEnabled != value)
                {
                    this.goodAlignmentContextMenuEnabled = value;
                    OnPropertyChanged(nameof(GoodAlignmentContextMenuEnabled));
                }
            }
        }
        public bool? GoodAlignmentContextMenuChecked
        {
            get { return this.goodAlignmentContextMenuChecked; }
            set
            {
                if (this.goodAlignmentContextMenuChecked != value)
                {
                    this.goodAlignmentContextMenuChecked = value;
                    OnPropertyChanged(nameof(GoodAlignmentContextMenuChecked));
                }
            }
        }


        public RectangleF FieldOfView
        {
            get { return fieldOfView; }
            set
            {
                if (fieldOfView != value)
                {
                    fieldOfView = value;
                    OnPropertyChanged(nameof(FieldOfView));
                }
            }
        }

        /// <summary>
        /// Any change clears selectedTile, so the next selection is treated as the first one and
        /// does not commit edits for a stale tile.
        /// </summary>
        public bool Aligning
        {
            get { return aligning; }
            private set
            {
                if (aligning != value)
                {
                    aligning = value;
                    selectedTile = null;
                    OnPropertyChanged(nameof(Aligning));
                }
            }
        }

        /// <summary>
        /// The store's tile grid is indexed by row, then column.
        /// </summary>
        private Tile SelectedStitchingTile => stitchingData.TileSet.Tiles[selectedTile.Row, selectedTile.Column];

        /// <summary>
        /// While a selection is loading, selectingTile holds its target. A re-entrant assignment of
        /// that same tile is ignored, while a different tile still proceeds. Outside a load, the
        /// assignment proceeds only when the value differs from the current tile. The previous
        /// target is restored even if loading throws.
        /// </summary>
        public TileData SelectedTile
        {
            get
            {
                return selectedTile;
            }
            set
            {
                if (((selectingTile == null) && (selectedTile != value)) ||
                    ((selectingTile != null) && (selectingTile != value)))
                {
                    TileData oldTile = selectingTile;
                    selectingTile = value;
                    try
                    {
                        SetSelectedTile(value);
                    }
                    finally
                    {
                        selectingTile = oldTile;
                    }
                }
            }
        }

        /// <summary>
        /// Changing the plane here does not reload the images by itself; it takes effect the next
        /// time a tile is loaded.
        /// </summary>
        public int PlaneIndex
        {
            get { return planeIndex; }
            set
            {
                if (planeIndex != value)
                {
                    planeIndex = value;
                    OnPropertyChanged(nameof(PlaneIndex));
                }
            }
        }

        public bool UseAllPlanes
        {
            get { return useAllPlanes; }
            private set
            {
                if (useAllPlanes != value)
                {
                    useAllPlanes = value;
                    OnPropertyChanged(nameof(UseAllPlanes));
                }
            }
        }

        /// <summary>
        /// Setting this calls UpdateState, which republishes every button flag, both messages and
        /// all four commands.
        /// </summary>
        public bool NextEnabled
        {
            get { return nextEnabled; }
            set
            {
                if (nextEnabled != value)
                {
                    nextEnabled = value;
                    UpdateState();
                }
            }
        }

        /// <summary>
        /// For example, when Next is disabled this reads "...went successfully for the next tiles."
        /// </summary>
        public string NextMessage => !NextEnabled ? string.Format(GoodRegistrationMessage, "next") : null;

        public bool PreviousEnabled
        {
            get { return previousEnabled; }
            set
            {
                if (previousEnabled != value)
                {
                    previousEnabled = value;
                    UpdateState();
                }
            }
        }

        public string PreviousMessage => !PreviousEnabled ? string.Format(GoodRegistrationMessage, "previous") : null;

        public bool DoneEnabled
        {
            get { return doneEnabled; }
            set
            {
                if (doneEnabled != value)
                {
                    doneEnabled = value;
                    UpdateState();
                }
            }
        }

        /// <summary>
        /// The center counts as valid; a missing neighbor registration counts as invalid.
        /// </summary>
        public bool GetIsValid(AdjacentPosition adjacentPosition)
        {
            if (adjacentPosition == AdjacentPosition.Self)
            {
                // Center
                return true;
            }
            lock (stitchingData.SyncObject)
            {
                TileRegistration neighbor = GetRegistration(adjacentPosition);
                if (neighbor != null)
                {
                    return neighbor.IsValid;
                }
                return false;
            }
        }

        public IMapsCommand PreviousCommand { get; }
        public IMapsCommand NextCommand { get; }

        public IMapsCommand CancelCommand { get; }

        public bool CancelEnabled
        {
            get { return cancelEnabled; }
            set
            {
                if (cancelEnabled != value)
                {
                    cancelEnabled = value;
                    UpdateState();
                }
            }
        }

        public IMapsCommand DoneCommand { get; }

        public TileAlignmentHistogramViewModel HistogramViewModel => histogramViewModel;

        /// <summary>
        /// Set from the layer's scan resolution in UpdateTiles.
        /// </summary>
        public System.Drawing.Size TileSize
        {
            get
            {
                return tileSize;
            }
            set
            {
                if (tileSize != value)
                {
                    tileSize = value;
                    OnPropertyChanged(nameof(TileSize));
                }
            }
        }

        public AlignmentTile CenterTile => centerTile;

        public AlignmentTile RightTile => rightTile;

        public AlignmentTile LeftTile => leftTile;

        public AlignmentTile BottomTile => bottomTile;

        public AlignmentTile TopTile => topTile;

        /// <summary>
        /// Keeps ActiveTileSelected in step, true whenever a tile is active.
        /// </summary>
        public AlignmentTile ActiveTile
        {
            get { return activeTile; }
            set
            {
                if (activeTile != value)
                {
                    activeTile = value;
                    this.ActiveTileSelected = this.activeTile != null;
                    OnPropertyChanged(nameof(ActiveTile));
                }
            }
        }

        public bool ActiveTileSelected
        {
            get
            {
                return activeTileSelected;
            }
            set
            {
                if (activeTileSelected != value)
                {
                    activeTileSelected = value;
                    OnPropertyChanged(nameof(ActiveTileSelected));
                }
            }
        }

        public TransparentColor[] AvailableColors => TransparentColor.AvailableColors;

        /// <summary>
        /// The value is not cached; it is read from and written to the user settings on each
        /// access, and a change reloads the five images.
        /// </summary>
        public bool UseTransparencyCenterTile
        {
            get
            {
                return this.configurationService.GetSettings<Rendario.Applications.Perseus.Interfaces.IUserInterfaceSettings>().UseTransparencyCenterTile;
            }
            set
            {
                if (this.configurationService.GetSettings<Rendario.Applications.Perseus.Interfaces.IUserInterfaceSettings>().UseTransparencyCenterTile != value)
                {
                    this.configurationService.GetSettings<Rendario.Applications.Perseus.Interfaces.IUserInterfaceSettings>().UseTransparencyCenterTile = value;
                    OnPropertyChanged(nameof(UseTransparencyCenterTile));
                    UpdateTileImages();
                }
            }

        }

        public bool UseTransparencyNeighborTiles
        {
            get
            {
                return this.configurationService.GetSettings<Rendario.Applications.Perseus.Interfaces.IUserInterfaceSettings>().UseTransparencyNeighborTiles;
            }
            set
            {
                if (this.configurationService.GetSettings<Rendario.Applications.Perseus.Interfaces.IUserInterfaceSettings>().UseTransparencyNeighborTiles != value)
                {
                    this.configurationService.GetSettings<Rendario.Applications.Perseus.Interfaces.IUserInterfaceSettings>().UseTransparencyNeighborTiles = value;
                    OnPropertyChanged(nameof(UseTransparencyNeighborTiles));
                    UpdateTileImages();
                }
            }
        }


        /// <summary>
        /// The color is cached in a field and written back to the user settings as a string, the
        /// same form the constructor parses with TransparentColor.FromString.
        /// </summary>
        public TransparentColor CenterTileSelectedColor
        {
            get
            {
                return this.centerTileSelectedColor;
            }
            set
            {
                if (this.centerTileSelectedColor != value)
                {
                    this.centerTileSelectedColor = value;
                    this.configurationService.GetSettings<Rendario.Applications.Perseus.Interfaces.IUserInterfaceSettings>().CenterTileSelectedColor = this.centerTileSelectedColor.ToString();
                    OnPropertyChanged(nameof(CenterTileSelectedColor));
                    UpdateTileImages();
                }
            }

        }

        public TransparentColor NeighborTilesSelectedColor
        {
            get
            {
                return this.neighborTilesSelectedColor;
            }
            set
            {
                if (this.neighborTilesSelectedColor != value)
                {
                    this.neighborTilesSelectedColor = value;
                    this.configurationService.GetSettings<Rendario.Applications.Perseus.Interfaces.IUserInterfaceSettings>().NeighborTilesSelectedColor = this.neighborTilesSelectedColor.ToString();
                    OnPropertyChanged(nameof(NeighborTilesSelectedColor));
                    UpdateTileImages();
                }
            }

        }

        /// <summary>
        /// Requires SelectedTile. A neighbor image is produced only when that neighbor lies inside
        /// the grid; for example, a tile at column 0 gets null for Left, and Right needs Column + 1
        /// below Columns.
        /// </summary>
        public RawImage GetTileImage(TilePosition position)
        {
            RawImage image = null;
            if (position == TilePosition.Center)
            {
                image = GetTileImage(SelectedTile.Column, SelectedTile.Row, UseTransparencyCenterTile, CenterTileSelectedColor, "Center Tile");
            }

            if (position == TilePosition.Left && this.SelectedTile.Column > 0)
            {
                image = GetTileImage(SelectedTile.Column - 1, SelectedTile.Row, UseTransparencyNeighborTiles, NeighborTilesSelectedColor, "Left Tile");
            }

            if (position == TilePosition.Top && this.SelectedTile.Row > 0)
            {
                image = GetTileImage(SelectedTile.Column, SelectedTile.Row - 1, UseTransparencyNeighborTiles, NeighborTilesSelectedColor, "Top Tile");
            }

            if (position == TilePosition.Bottom && (this.SelectedTile.Row + 1) < this.tileLayer.Rows)
            {
                image = GetTileImage(SelectedTile.Column, SelectedTile.Row + 1, UseTransparencyNeighborTiles, NeighborTilesSelectedColor, "Bottom Tile");
            }

            if (position == TilePosition.Right && (this.SelectedTile.Column + 1) < this.tileLayer.Columns)
            {
                image = GetTileImage(SelectedTile.Column + 1, SelectedTile.Row, UseTransparencyNeighborTiles, NeighborTilesSelectedColor, "Right Tile");
            }

            return image;
        }

        /// <summary>
        /// Reloads the pixels of the five views without touching positions; called after a range,
        /// transparency or color change.
        /// </summary>
        private void UpdateTileImages()
        {
            this.CenterTile.UpdateImage();
            LeftTile.UpdateImage();
            RightTile.UpdateImage();
            TopTile.UpdateImage();
            BottomTile.UpdateImage();
        }

        // All properties and commands on this view model are basically inter-related, so when one
        // changes, update my state.
        private void UpdateState()
        {
            OnPropertyChanged(nameof(PreviousEnabled));
            OnPropertyChanged(nameof(PreviousMessage));
            OnPropertyChanged(nameof(NextEnabled));
            OnPropertyChanged(nameof(NextMessage));
            OnPropertyChanged(nameof(DoneEnabled));
            OnPropertyChanged(nameof(CancelEnabled));
            // The commands read the enabled flags through their CanExecute delegates, so they must
            // be told to query them again.
            NextCommand.RaiseCanExecuteChanged();
            PreviousCommand.RaiseCanExecuteChanged();
            DoneCommand.RaiseCanExecuteChanged();
            CancelCommand.RaiseCanExecuteChanged();
        }
        #endregion

        #region Events

        /// <summary>
        /// Finished follows a confirmed Done. Cancelled follows Cancel or a failed BeginAlignment.
        /// </summary>
        public event EventHandler Finished;
        public event EventHandler Cancelled;

        private void OnFinished()
        {
            Finished?.Invoke(this, EventArgs.Empty);
        }

        private void OnCancelled()
        {
            Cancelled?.Invoke(this, EventArgs.Empty);
        }
        #endregion

        #region Disposal 

        /// <summary>
        /// Releases the five views and the histogram, and detaches from the project watcher. The
        /// layer's selection handlers are detached in Quit.
        /// </summary>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                if (centerTile != null) { centerTile.Dispose(); centerTile = null; }
                if (leftTile != null) { leftTile.Dispose(); leftTile = null; }
                if (rightTile != null) { rightTile.Dispose(); rightTile = null; }
                if (bottomTile != null) { bottomTile.Dispose(); bottomTile = null; }
                if (topTile != null) { topTile.Dispose(); topTile = null; }
                // Unsubscribe from projectWatcher
                projectWatcher.TileLayerChanged -= projectWatcher_TileLayerChanged;

                // Unsubscribe from histogramViewModel
                if (histogramViewModel != null)
                {
                    histogramViewModel.ApplyMinMax -= histogramViewModel_ApplyMinMax;
                    histogramViewModel.Dispose();
                    histogramViewModel = null;
                }
            }

            base.OnDispose(disposing);
        }
        #endregion
    }
}
