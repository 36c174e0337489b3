/*
 * Builds a projection layer, either maximum or average intensity, from a multi-plane tile or image
 * pyramid layer. Events from the application's job director and changes of SourceLayer re-check
 * whether the create command may run. CreateMipLayer sets a default name, builds a Z-plane
 * selector suited to the source type and shows the options prompt. On Ok it queues a MipJob or
 * MipJobPyramid over the chosen planes. Switching ProjectionTechnique rewrites the name's suffix,
 * and disposal detaches the event handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Base;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Logging;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.ViewModels;
using Maps.Plugins.ViewModels.Components;
using Rendario.Types;

namespace Maps.UI.ViewModels
{
    public class MipViewModel : ViewModelBase, ILayerDependant
    {
        private readonly IPerseusApplication application;
        private readonly IProcessingJobDirector jobDirector;
        private readonly MainWindowViewModel mainWindowViewModel;
        private readonly IDispatcherService dispatcherService;

        /// <summary>
        /// Appended to the source layer's name; the ProjectionTechnique setter swaps one for the
        /// other at the end of MipLayerName.
        /// </summary>
        private const string MipSuffix = " MIP";
        private const string AipSuffix = " AIP";

        private VisibleLayerBase sourceLayer;
        private IList<ProjectionTechnique> availableProjectionTechniques;
        private ProjectionTechnique projectionTechnique;
        private string mipLayerName = string.Empty;

        public MipViewModel(IPerseusApplication application, MainWindowViewModel mainWindowViewModel)
        {
            this.application = application;
            this.mainWindowViewModel = mainWindowViewModel;
            jobDirector = application.ProcessingJobDirector;
            // The director holds these handlers, and so this view model, until OnDispose removes
            // them.
            jobDirector.QueuedJobsChanged += JobDirector_QueuedJobsChanged;
            jobDirector.StateChanged += JobDirector_StateChanged;
            jobDirector.CurrentJobChanged += JobDirector_CurrentJobChanged;
            dispatcherService = application.ServiceContainer.GetService<IDispatcherService>();
            // CanCreateMipLayer serves as the command's can-execute predicate.
            CreateMipLayerCommand = new MapsCommand(_ => CreateMipLayer(), CanCreateMipLayer, nameof(CreateMipLayerCommand), false);

            AvailableProjectionTechniques = new List<ProjectionTechnique> { ProjectionTechnique.MaxIntensityProjection, ProjectionTechnique.AverageIntensityProjection };
            // MipLayerName is still empty here, so the setter cannot rename anything.
            ProjectionTechnique = ProjectionTechnique.MaxIntensityProjection;
        }

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                jobDirector.QueuedJobsChanged -= JobDirector_QueuedJobsChanged;
                jobDirector.StateChanged -= JobDirector_StateChanged;
                jobDirector.CurrentJobChanged -= JobDirector_CurrentJobChanged;
            }

            base.OnDispose(disposing);
        }

        private void CreateMipLayer()
        {
            // Assumes SourceLayer is set, which CanCreateMipLayer requires; with MIP selected, a
            // source named "Stack" gives "Stack MIP".
            MipLayerName = GetDefaultMipLayerName(SourceLayer.DisplayName);
            // Inverse projection is reset on every invocation rather than kept from the last run.
            InverseProjection = false;
            if (SourceTileLayer != null)
            {
                var planeSpacing = SourceTileLayer.PlaneSpacing;
                var firstPlaneDistance = SourceTileLayer.FirstPlaneDistance;
                var planeCount = SourceTileLayer.Planes;
                // Tile layers supply their own plane geometry to the selector and show the
                // use-all-planes option.
                ZPlaneSelectViewModel = new ZPlaneSelectViewModel(SourceTileLayer, SourceTileLayer.FirstPlaneIndex, planeCount, firstPlaneDistance, planeSpacing)
                {
                    UseAllPlanesIsVisible = true
                };
            }
            else
            {
                // Any source that is not a tile layer is treated as a pyramid layer;
                // CanCreateMipLayer returns false for other layer types.
                ZPlaneSelectViewModel = new ZPlaneSelectViewModel(SourcePyramidLayer, SourcePyramidLayer.NumPlanes);
            }
            PromptResult result = ShowMipOptions(this);
            // Only an Ok result queues a job; any other result leaves the job director untouched.
            if (result == PromptResult.Ok)
            {

                var planes = new List<int>();
                // The selector's bounds are treated as a one-based inclusive range: lower 1 and
                // upper 3 give planes 0, 1 and 2. If lower exceeds upper, the list stays empty.
                for (var i = ZPlaneSelectViewModel.ZLowerIndex; i <= ZPlaneSelectViewModel.ZUpperIndex; i++)
                {
                    planes.Add(i - 1);
                }
                IJob mipJob;
                if (SourceTileLayer != null)
                {
                    mipJob = new MipJob(SourceTileLayer, MipLayerName, planes, InverseProjection, ProjectionTechnique);
                } else
                {
                    mipJob = new MipJobPyramid(SourcePyramidLayer, MipLayerName, planes, InverseProjection, ProjectionTechnique);
                }
                jobDirector.QueueJob(mipJob);
            }
        }

        private void JobDirector_CurrentJobChanged(object sender, CurrentJobChangedEventArgs e)
        {
            Asynchronize(CheckCreateMipLayerCommand);
        }

        private void JobDirector_StateChanged(object sender, EventArgs e)
        {
            Asynchronize(CheckCreateMipLayerCommand);
        }

        private void JobDirector_QueuedJobsChanged(object sender, EventArgs e)
        {
            Asynchronize(CheckCreateMipLayerCommand);
        }

        public bool JobIsRunning()
        {
            var state = jobDirector.State;
            // When the director is idle, no job counts as running, whatever the current job is.
            if (state != JobState.Idle)
            {
                // Compares references, so only a job built on this exact SourceLayer blocks the
                // command.
                if ((jobDirector.CurrentJob as MipJob)?.SourceTileLayer == SourceLayer)
                {
                    return true;
                }
                if ((jobDirector.CurrentJob as MipJobPyramid)?.SourceLayer == SourceLayer)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The name of the layer, if one were to be created from the current source layer
        /// </summary>
        public string GetDefaultMipLayerName(string sourceLayerName)
        {
            return sourceLayerName + GetTechSuffix(projectionTechnique);
        }

        public string GetTechSuffix(ProjectionTechnique technique)
        {
            // Every technique other than average intensity falls back to the MIP suffix.
            if (technique == ProjectionTechnique.AverageIntensityProjection) return AipSuffix;
            return MipSuffix;
        }
        
        public string MipLayerName { 
            get => mipLayerName; 
            set {  if(value != mipLayerName) { mipLayerName = value; OnPropertyChanged(); } } 
        }

        public VisibleLayerBase SourceLayer 
        { 
            get => sourceLayer; 
            // Raises no property change; it only re-evaluates whether the create command can run.
            set { if (value != sourceLayer) { sourceLayer = value; CheckCreateMipLayerCommand(); } } 
        }

        protected TileLayer SourceTileLayer => SourceLayer as TileLayer;
        protected ImagePyramidLayer SourcePyramidLayer => SourceLayer as ImagePyramidLayer;

        private bool CanCreateMipLayer()
        {
            // An offline viewer or a multi-layer selection disables creation regardless of the
            // source.
            if (application.PerseusApplicationInfo.IsOfflineViewer || mainWindowViewModel.LayerControlViewModel.IsMultiSelect)
            {
                return false;
            }
            if (sourceLayer != null && !JobIsRunning())
            {
                if (SourceTileLayer != null)
                {
                    // A tile source needs every tile acquired and at least two planes.
                    return SourceTileLayer.AllTilesAreAcquired && SourceTileLayer.Planes > 1;
                }
                else if (SourcePyramidLayer != null)
                {
                    // The attributes object is disposed once the check returns; the source
                    // qualifies only with at least two planes and at most 16 bits per pixel on
                    // disk.
                    using (var pyramidLayerAttributes = application.ImagePyramidManager.GetPyramidAttributes(SourcePyramidLayer.Guid))
                    {
                        return pyramidLayerAttributes != null && SourcePyramidLayer.NumPlanes > 1 && pyramidLayerAttributes.DiskPixelFormat.BitsPerPixel <= 16;
                    }
                }
            }
            return false;
        }

        public ZPlaneSelectViewModel ZPlaneSelectViewModel { get; private set; }

        public bool InverseProjection { get; set; }

        public IMapsCommand CreateMipLayerCommand { get; }

        private void CheckCreateMipLayerCommand()
        {
            // The notification is queued on the dispatcher, so it runs there even when a job
            // director event fires on another thread.
            dispatcherService.BeginInvoke((Action)(() => CreateMipLayerCommand.RaiseCanExecuteChanged()));
        }

        public string GetCurrentLayerName()
        {
            // Only a tile source yields a name; a pyramid source returns null.
            var layer = SourceTileLayer;
            return layer?.DisplayName;
        }

        public IList<ProjectionTechnique> AvailableProjectionTechniques
        {
            get { return availableProjectionTechniques; }
            private set
            {
                if (availableProjectionTechniques != value)
                {
                    availableProjectionTechniques = value;
                    OnPropertyChanged();
                }
            }
        }

        public ProjectionTechnique ProjectionTechnique
        {
            get { return projectionTechnique; }
            set
            {
                if (projectionTechnique != value)
                {
                    // The old suffix is taken from the current field before the new value is
                    // stored.
                    var oldTechniqueSuffix = GetTechSuffix(projectionTechnique);
                    // A name that no longer ends with the old suffix, such as one the user edited,
                    // is kept unchanged.
                    if (MipLayerName.EndsWith(oldTechniqueSuffix))
                    {
                        // Replace swaps every occurrence, not just the trailing one: "A MIP B MIP"
                        // becomes "A AIP B AIP" on switching to average.
                        MipLayerName = MipLayerName.Replace(oldTechniqueSuffix, GetTechSuffix(value));
                    }

                    projectionTechnique = value;
                    OnPropertyChanged();
                }
            }
        }
    }
}
