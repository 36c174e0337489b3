/*
 * Splits multi-channel tile layers into groups of single-channel tile layers on a background
 * thread. For each channel it moves tile files, pyramid data, preprocess parameters and stitching
 * data to the new layer's disk locations. Run starts a BackgroundWorker whose RunInternal counts
 * progress steps, raises Started and then calls SplitTileLayer for each layer in turn;
 * SplitTileLayer calls MoveData once per channel. Changes to the project's layer tree go through
 * SyncAction, and each event is raised through the UI dispatcher. The worker waits while that code
 * runs on the UI thread. A failure starts a rollback of the layer being split, ends the run and is
 * reported through Finished.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.ImagePyramidManager;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.StitchManager;
using Maps.Common.Services;
using Maps.Common.Various;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Data;
using Maps.Plugins.Services;

namespace Maps.UI.ViewModels.Utility
{
    public class TileChannelSplitter
    {
        private readonly Dispatcher uiDispatcher;
        private readonly ISelectionServiceHandler selectionServiceHandler;
        private readonly IPluginContainer pluginContainer;
        private readonly IImagePyramidManager imagePyramidManager;
       
        /// <summary>
        /// Resolved again on each access; used to unregister the histograms of channel definitions
        /// that were copied with a layer.
        /// </summary>
        private IHistogramService histogramService
        {
            get { return MapsServices.GetService<IHistogramService>(); }
        }

        /// <summary>
        /// A private copy of the caller's list, so later changes to the caller's collection do not
        /// change what a running split works on.
        /// </summary>
        private List<TileLayer> LayersToSplit { get; }
        private PerseusProject Project { get; }


        /// <summary>
        /// steps is the total number of progress ticks expected and step is how many have happened;
        /// both are reset at the start of each run.
        /// </summary>
        private int steps;
        private int step;

        public event EventHandler<ChannelSplitStartedEventArgs> Started;
        public event EventHandler<ChannelSplitFinishedEventArgs> Finished;
        public event EventHandler<ChannelSplitProgressChangedEventArgs> ProgressChanged;

        public TileChannelSplitter(PerseusProject project, IList<TileLayer> layersToSplit, Dispatcher uiDispatcher, 
            IPluginContainer pluginContainer, IImagePyramidManager imagePyramidManager)
        {
            this.uiDispatcher = uiDispatcher;
            selectionServiceHandler = MapsServices.GetService<ISelectionServiceHandler>();
            
            this.LayersToSplit = new List<TileLayer>(layersToSplit);
            this.Project = project;
            
            this.pluginContainer = pluginContainer;
            this.imagePyramidManager = imagePyramidManager;
        }

        public void Run()
        {
            // The split runs on a BackgroundWorker; the worker disposes itself once it completes,
            // whether the work succeeded or failed.
            BackgroundWorker workerThread = new BackgroundWorker();
            workerThread.DoWork += this.RunInternal;
            workerThread.RunWorkerCompleted += (a, b) =>
            {
                workerThread?.Dispose();
            };
            workerThread.RunWorkerAsync();
        }

        private void RunInternal(object sender, DoWorkEventArgs e)
        {
            // Each layer counts one step for its final cleanup plus one per channel. For example,
            // layers with 3 and 2 channels give steps = 2 + 3 + 2 = 7, so the first tick reports
            // 100 * 1 / 7 ≈ 14.3 percent.
            this.steps = 0;
            this.step = 0;

            foreach (TileLayer layer in this.LayersToSplit)
            {
                this.steps++;
                this.steps += layer.ChannelDefinitions.Count();
            }

            this.OnSplitStarted();
            
            // Holds the group made for the last layer that split successfully; that is what
            // Finished reports, also after a later failure.
            ILayerGroup targetGroup = null;
            try
            {
                // Layers are split one after another; the first exception ends the loop, so later
                // layers stay untouched.
                for (int i = 0; i < this.LayersToSplit.Count(); i++)
                {
                    targetGroup = this.SplitTileLayer(this.LayersToSplit[i]);
                }
            }
            catch (Exception exception)
            {
                // The failure goes into the Finished event instead of being rethrown, so the
                // BackgroundWorker sees normal completion.
                this.OnSplitFinished(targetGroup, exception);
                return;
            }
            
            this.OnSplitFinished(targetGroup);
        }

        private ILayerGroup SplitTileLayer(TileLayer layer)
        {
            Log.Info("Splitting channels for layer: " + layer.DisplayName, @"d:\snaps\workspace\Maps_Build-Maps_3.32.1master\maps\Maps.UI\ViewModels\Utility\TileChannelSplitter.cs");
            // The new group takes the original layer's position in its parent, so the index is
            // read before anything is inserted.
            ILayerGroup parentLayer = this.Project.FindParentLayer(layer);
            int layerIndex = parentLayer.Layers.IndexOf(layer);
            string originalName = layer.DisplayName;
            // A Guid suffix gives the group a temporary name that differs from the original layer
            // while both sit in the same parent. The rollback looks the group up by this name, and
            // the original name is restored once the split succeeds.
            string newName = originalName + "_" + Guid.NewGuid().ToString();

            LayerGroup targetGroup;
            string originalLayerDirectory;
            try
            {
                targetGroup = new LayerGroup() { DisplayName = newName, IsExpanded = true };
                
                // Changes to the layer tree run on the UI thread, and the worker waits until the
                // group is inserted.
                this.SyncAction(new Action(() =>
                {
                    this.Project.AssignUniqueLayerName(parentLayer, targetGroup, true);
                    parentLayer.Layers.Insert(layerIndex, targetGroup);
                }));

                List<ITileLayer> newTileLayerVMs = new List<ITileLayer>();
                List<TileLayer> newLayers = new List<TileLayer>();
                for (int channelIndex = 0; channelIndex < layer.ChannelDefinitions.Count(); channelIndex++)
                {
                    ChannelDefinition channel = layer.ChannelDefinitions[channelIndex];
                    // Each channel starts from a full copy of the source layer, so grid size,
                    // planes and frames carry over. Its copied channel list is then emptied and
                    // only the current channel is put back.
                    TileLayer newLayer = (TileLayer)layer.Copy();
                    newLayer.DisplayName = this.CreateLayerName(layer, channel);
                    newLayer.IsSelected = false;
                    this.Project.AssignUniqueLayerName(targetGroup, newLayer, true);

                    // Each copied definition's histogram is unregistered before the definition is
                    // removed, so no histograms stay registered for channels the new layer no
                    // longer has.
                    while (newLayer.ChannelDefinitions.Count > 0)
                    {
                        this.histogramService.UnregisterHistogram(newLayer.ChannelDefinitions[0].Guid);
                        newLayer.ChannelDefinitions.RemoveAt(0);
                    }
                    
                    newLayer.ChannelDefinitions.Add(channel);
                    // The original definition object now belongs to the new layer. The source
                    // layer gets a copy at the same index, so it keeps its full channel list for
                    // later iterations and for a rollback.
                    layer.ChannelDefinitions[channelIndex] = channel.Copy();

                    ChannelGroup originalChannelGroup = null;
                    // A channel with an empty GroupGuid has no group, which also skips the lookup;
                    // an unknown GroupGuid likewise ends with no group.
                    if (channel.GroupGuid != Guid.Empty)
                    {
                        originalChannelGroup = layer.ChannelGroups.FirstOrDefault(g => g.Guid == channel.GroupGuid);
                    }

                    // In a group, the new layer is visible only if both the group and the channel
                    // were visible. The group's metadata is copied onto the channel under a
                    // "ChannelGroup/" prefix because the group link is dropped below.
                    if (originalChannelGroup != null)
                    {
                        // set visibility
                        newLayer.Visible = originalChannelGroup.IsVisible && newLayer.ChannelDefinitions[0].IsVisible;

                        // copy metadata
                        foreach (KeyValuePair<string, string> pair in originalChannelGroup.MetaData)
                        {
                            channel.SetMetadata("ChannelGroup/" + pair.Key, pair.Value);
                        }
                    }
                    else
                    {
                        // Without a group, the layer's visibility is just the channel's former
                        // visibility.
                        newLayer.Visible = newLayer.ChannelDefinitions[0].IsVisible;
                    }

                    // The visibility now sits on the layer, so the single channel is shown and
                    // ungrouped, and it becomes the layer's reference channel.
                    newLayer.ChannelDefinitions[0].IsVisible = true;
                    channel.GroupGuid = Guid.Empty;
                    newLayer.ReferenceChannelIndex = 0;

                    // Moves the files on disk for this channel; it must run after the new layer's
                    // name is final, because its tile and pyramid locations come from the layer.
                    this.MoveData(layer, newLayer, channel, channelIndex);

                    newLayers.Add(newLayer);
                    newTileLayerVMs.Add(newLayer.CreateAdapter());
                    // One tick per channel, made after its data has moved.
                    this.ProgressTick();
                }
                
                var oldAdapter = layer.CreateAdapter();

                // A tile layer manager plugin, if one handles the old layer, is told about the
                // split with the old adapter and one adapter per new layer.
                pluginContainer.GetTileLayerManager(oldAdapter)?.OnSplitChannels(oldAdapter, newTileLayerVMs.ToArray());
                
                // The new layers are added to the visible group only after their data has moved
                // and the plugins have been told.
                this.SyncAction(new Action(() =>
                    {
                        foreach (var newLayer in newLayers)
                        {
                            targetGroup.Layers.Add(newLayer);
                        }
                    }));

                oldAdapter.Reset();

                // Pyramids are set up again so the new layers' moved pyramid data is picked up.
                this.imagePyramidManager.InitializePyramids();
            }
            catch (Exception exception)
            {
                Log.Error("Something went wrong while splitting channels.", exception, 
                    @"d:\snaps\workspace\Maps_Build-Maps_3.32.1master\maps\Maps.UI\ViewModels\Utility\TileChannelSplitter.cs");
                
                // The rollback runs on the UI thread. It deletes the temporary group's tile
                // directory, removes the group from the parent and restores the source layer's
                // name and directory.
                this.SyncAction(new Action(() =>
                {
                    ILayer layerToDelete = parentLayer.Layers.SingleOrDefault(l => newName.Equals(l.DisplayName));
                    if (layerToDelete != null)
                    {
                        string tileDirectory = Path.Combine(this.Project.FileSystemLocation, layerToDelete.ProjectFileSystemPath);
                        if (Directory.Exists(tileDirectory))
                        {
                            Directory.Delete(tileDirectory, true);
                        }
                    }

                    parentLayer.Layers.Remove(layerToDelete);

                    // The path is read before the name is restored; RestoreData compares it with
                    // the path read afterwards and moves the directory only if the two differ.
                    originalLayerDirectory = layer.ProjectFileSystemPath;
                    layer.DisplayName = originalName;
                    this.RestoreData(originalName, layer, originalLayerDirectory);
                }));

                // Rethrown so RunInternal stops the run and reports this exception through
                // Finished.
                throw;
            }

            // The original layer leaves the tree only after every channel has been split
            // successfully.
            this.SyncAction(new Action(() => parentLayer.Layers.Remove(layer)));

            // remove original tiles
            string tilesLocation = layer.GetTilesLocation(this.Project.FileSystemLocation);
            // The original tiles directory is removed from disk together with anything that was
            // not moved out of it.
            if (Directory.Exists(tilesLocation))
            {
                Directory.Delete(tilesLocation, true);
            }

            this.ProgressTick();
            // The temporary name is replaced by the original layer name, now that the original
            // layer is gone from the parent.
            targetGroup.DisplayName = originalName;

            return targetGroup;
        }

        private void RestoreData(string originalName, ILayer targetGroup, string sourceDirectory)
        {
            // Here the second argument is the layer that was split; its directory is moved back
            // from sourceDirectory to its current path. Nothing happens if the source is gone or
            // the two paths differ only in letter case.
            string sourceDirectoryFullName = Path.Combine(this.Project.FileSystemLocation, sourceDirectory);
            string targetDirectoryFullName = Path.Combine(this.Project.FileSystemLocation, targetGroup.ProjectFileSystemPath);
            if (Directory.Exists(sourceDirectoryFullName)
                && !string.Equals(sourceDirectoryFullName, targetDirectoryFullName, StringComparison.OrdinalIgnoreCase))
            {
                Directory.Move(sourceDirectoryFullName, targetDirectoryFullName);
            }
        }

        private void MoveData(TileLayer sourceLayer, TileLayer targetLayer, ChannelDefinition channel, int channelIndex)
        {
            // Location -1 is the layer's pyramid root holding the multi-channel preprocess file;
            // channelIndex is the pyramid of the channel being moved; on the target, -1 and 0 are
            // the root and its only channel.
            string sourceLocation = sourceLayer.GetTilesLocation(this.Project.FileSystemLocation);
            string targetLocation = targetLayer.GetTilesLocation(this.Project.FileSystemLocation);
            Directory.CreateDirectory(targetLocation);

            string originalPyramidPreprocessLocation = PerseusImagePyramidManager.GetPyramidLocation(this.Project, sourceLayer, -1);
            string channelPyramidLocation = PerseusImagePyramidManager.GetPyramidLocation(this.Project, sourceLayer, channelIndex);
            string targetPyramidLocation = PerseusImagePyramidManager.GetPyramidLocation(this.Project, targetLayer, -1);
            Directory.CreateDirectory(targetPyramidLocation);

            string targetPyramidLocation2 = PerseusImagePyramidManager.GetPyramidLocation(this.Project, targetLayer, 0);

            // copy channel preprocess parameters
            var preprocessParameters = MultiChannelPreprocessParameters.ReadFromFile(originalPyramidPreprocessLocation);
            // The loop keeps the last entry whose Guid matches the channel being split; if none
            // matches, no preprocess file is written for the target.
            ChannelParameters channelParameter = null;
            
            foreach (var parameter in preprocessParameters.Channels)
            {
                var channelParameters = (ChannelParameters)parameter;
                
                if (channelParameters.Guid == channel.Guid)
                {
                    channelParameter = channelParameters;
                }
            }

            if (channelParameter != null)
            {
                // A one-channel parameter set that copies the matched channel's values and forces
                // it visible, like the channel definition itself.
                MultiChannelPreprocessParameters newPreprocessParemeters = new MultiChannelPreprocessParameters(1);
                var parameters = newPreprocessParemeters.Channels[0] as ChannelParameters;
                parameters.CopyFrom(channelParameter);
                parameters.IsVisible = true;

                newPreprocessParemeters.WriteToFile(targetPyramidLocation);
                
            }
                                   
            // copy stitching stuff
            var stitchingData = StitchingDataStoreManager.LoadTileLayerStitchData(sourceLayer, this.Project.FileSystemLocation);
            // Stitching data is loaded from the source layer and pointed at the target tile folder
            // before any tiles move.
            if (stitchingData.TileSet != null)
            {
                stitchingData.TileSet.TileImageFolder = targetLocation;
            }

            // Tile updates are paused while file names change tile by tile and resumed once the
            // whole grid is done.
            targetLayer.SuspendTileUpdates = true;
            
            // move tiles
            for (int tileColumn = 0; tileColumn < sourceLayer.Columns; tileColumn++)
            {
                for (int tileRow = 0; tileRow < sourceLayer.Rows; tileRow++)
                {
                    // Both layers have the same grid because the target was copied from the
                    // source; the target tile's copied file names are cleared first.
                    TileData sourceTileData = sourceLayer.Tiles[tileColumn, tileRow];
                    TileData targetTileData = targetLayer.Tiles[tileColumn, tileRow];
                    targetTileData.ClearImageFilenames();

                    for (int frame = 0; frame < sourceLayer.TimeFrames; frame++)
                    {
                        // Planes are counted from FirstPlaneIndex, so a layer with FirstPlaneIndex
                        // 2 and 3 planes visits planes 2, 3 and 4.
                        for (int plane = sourceLayer.FirstPlaneIndex; plane < sourceLayer.FirstPlaneIndex + sourceLayer.Planes; plane++)
                        {
                            string filename = sourceTileData.GetImageFilename(channelIndex, plane, frame);
                            // The moved file takes the source tile's channel-0 file name, because
                            // the channel becomes channel 0 of the target. Files that are named
                            // but missing on disk are skipped and stay unset on the target.
                            string filename2 = sourceTileData.GetImageFilename(0, plane, frame);

                            if (!string.IsNullOrEmpty(filename))
                            {
                                string fullFilename = Path.Combine(sourceLocation, filename);
                                if (File.Exists(fullFilename))
                                {
                                    File.Move(fullFilename, Path.Combine(targetLocation, filename2));
                                    targetTileData.SetImageFilename(0, plane, frame, filename2);                                    
                                }
                            }
                        }
                    }
                    
                    // move stitch result tile
                    if (stitchingData.TileSet != null && stitchingData.TileSet.HasTile(tileRow, tileColumn) 
                                                      && !string.IsNullOrEmpty(stitchingData.TileSet.Tiles[tileRow, tileColumn].ImageFileName)
                                                      && !string.IsNullOrEmpty(targetTileData.GetImageFilename(0, sourceLayer.FirstPlaneIndex, 0)))
                    {
                        // A stitch result tile is moved only if it has an image and the target
                        // tile got a file for frame 0 at the first plane; that file name is used
                        // for it.
                        stitchingData.MoveTile(tileRow, tileColumn, stitchingData.TileSet.Tiles[tileRow, tileColumn].ImageFileName,
                            tileRow, tileColumn, targetTileData.GetImageFilename(0, sourceLayer.FirstPlaneIndex, 0));
                    }
                }
            }

            targetLayer.SuspendTileUpdates = false;
            
            // The changed stitching data is saved for the target layer, not back to the source.
            StitchingDataStoreManager.SaveTileLayerStitchData(targetLayer, stitchingData, this.Project.FileSystemLocation);
            
            // The channel's pyramid directory is moved as a whole into the target's channel-0
            // pyramid location.
            Directory.Move(channelPyramidLocation, targetPyramidLocation2);
        }

        /// <summary>
        /// Builds the new layer's display name from the layer, the group when there is one, and the
        /// channel, e.g. "Scan (G1) (DAPI)" or "Scan (DAPI)". Characters not allowed in file names
        /// become '_', so a channel named "A/B" gives "Scan (A_B)".
        /// </summary>
        private string CreateLayerName(TileLayer originalLayer, ChannelDefinition originalChannel)
        {
            ChannelGroup originalChannelGroup = null;
            if (originalChannel.GroupGuid != Guid.Empty)
            {
                originalChannelGroup = originalLayer.ChannelGroups.FirstOrDefault(g => g.Guid == originalChannel.GroupGuid);
            }

            string name = originalLayer.DisplayName;
            string layerName;
            if (originalChannelGroup != null)
            {
                layerName = name + " (" + originalChannelGroup.DisplayName + ") (" + originalChannel.DisplayName + ")";
            }
            else
            {
                layerName = name + " (" + originalChannel.DisplayName + ")";
            }
            
            foreach (char invalidChar in Path.GetInvalidFileNameChars())
            {
                if (layerName.Contains(invalidChar))
                {
                    layerName = layerName.Replace(invalidChar, '_');
                }
            }

            return layerName;
        }

        private void ProgressTick()
        {
            // Reports step / steps as a percentage; it is only called during a split, when steps
            // is at least one.
            this.step++;
            this.OnSplitProgressChanged(100.0 * this.step / this.steps);
        }

        private void SyncAction(Delegate method, params object[] args)
        {
            // Dispatcher.Invoke is synchronous, so the worker thread waits for the action. On the
            // UI thread itself, or with no dispatcher, the delegate runs directly.
            if (uiDispatcher != null && !uiDispatcher.CheckAccess())
            {
                uiDispatcher.Invoke(method, args);
            }
            else
            {
                method.DynamicInvoke(args);
            }
        }

        #region event helpers

        private void OnSplitStarted()
        {
            // Each event helper calls itself again through the dispatcher, so handlers always run
            // on the UI thread when a dispatcher exists.
            if (uiDispatcher != null && !uiDispatcher.CheckAccess())
            {
                uiDispatcher.Invoke(new Action(this.OnSplitStarted));
                return;
            }

            this.Started?.Invoke(this, new ChannelSplitStartedEventArgs());
        }

        private void OnSplitFinished(ILayerGroup targetGroup, Exception exception = null)
        {
            if (uiDispatcher != null && !uiDispatcher.CheckAccess())
            {
                uiDispatcher.Invoke(new Action(() =>
                {
                    this.OnSplitFinished(targetGroup, exception);
                }));

                return;
            }

            this.Finished?.Invoke(this, new ChannelSplitFinishedEventArgs(targetGroup, exception));
        }

        private void OnSplitProgressChanged(double percentage)
        {
            if (uiDispatcher != null && !uiDispatcher.CheckAccess())
            {
                uiDispatcher.Invoke(new Action<double>(this.OnSplitProgressChanged), percentage);
                return;
            }

            this.ProgressChanged?.Invoke(this, new ChannelSplitProgressChangedEventArgs(percentage));
        }

        #endregion
    }

    /// <summary>
    /// Carries no data; it only marks that step counting is done and splitting begins.
    /// </summary>
    public class ChannelSplitStartedEventArgs : EventArgs
    {

    }

    /// <summary>
    /// TargetGroup is the last group split successfully and may be null; Exception is null on
    /// success.
    /// </summary>
    public class ChannelSplitFinishedEventArgs : EventArgs
    {
        public ILayerGroup TargetGroup { get; }
        public Exception Exception { get; }

        public ChannelSplitFinishedEventArgs(ILayerGroup targetGroup, Exception exception)
        {
            this.TargetGroup = targetGroup;
            this.Exception = exception;
        }
    }

    /// <summary>
    /// ProgressPercentage runs from 0 to 100, worked out as step / steps.
    /// </summary>
    public class ChannelSplitProgressChangedEventArgs : EventArgs
    {
        public double ProgressPercentage { get; }

        public ChannelSplitProgressChangedEventArgs(double percentage)
        {
            this.ProgressPercentage = percentage;
        }
    }
}
