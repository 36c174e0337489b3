using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Maps.Plugins.Interfaces.Services;

namespace Maps.UI.ViewModels
{
    /// <summary>
    /// The processing of one project: its tile layer task groups and their mean progress.
    /// </summary>
    public class ProjectProcessingViewModel : ViewModelBase
    {
        private readonly IDispatcherService dispatcherService;
        private double progress;

        public ProjectProcessingViewModel(IDispatcherService dispatcherService, string projectName, Guid projectGuid)
        {
            this.dispatcherService = dispatcherService;
            ProjectName = projectName;
            ProjectGuid = projectGuid;
            TileLayerProcessings = new ObservableCollection<TileLayerProcessingViewModel>();
        }

        public string ProjectName { get; }

        public Guid ProjectGuid { get; }

        public ObservableCollection<TileLayerProcessingViewModel> TileLayerProcessings { get; }

        public double Progress
        {
            get => progress;
            private set
            {
                if (progress != value)
                {
                    progress = value;
                    OnPropertyChanged(nameof(Progress));
                }
            }
        }

        public void AddTileLayerProcessing(ITaskGroupInfo taskGroup)
        {
            var tileLayerProcessing = new TileLayerProcessingViewModel(dispatcherService, taskGroup);
            tileLayerProcessing.PropertyChanged += TileLayerProcessing_PropertyChanged;
            TileLayerProcessings.Add(tileLayerProcessing);
            UpdateProgress();
        }

        public void RemoveTileLayerProcessing(ProcessingTaskGroupInfo taskGroup)
        {
            var tileLayerProcessing = TileLayerProcessings.FirstOrDefault(vm => vm.Tag == taskGroup.GroupTag);
            if (tileLayerProcessing != null)
            {
                tileLayerProcessing.PropertyChanged -= TileLayerProcessing_PropertyChanged;
                TileLayerProcessings.Remove(tileLayerProcessing);
                tileLayerProcessing.Dispose();
                UpdateProgress();
            }
        }

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                foreach (var tileLayerProcessing in TileLayerProcessings)
                {
                    tileLayerProcessing.PropertyChanged -= TileLayerProcessing_PropertyChanged;
                    tileLayerProcessing.Dispose();
                }
            }
            base.OnDispose(disposing);
        }

        private void TileLayerProcessing_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(TileLayerProcessingViewModel.Progress))
            {
                UpdateProgress();
            }
        }

        private void UpdateProgress()
        {
            Progress = TileLayerProcessings.Count == 0 ? 0.0 : TileLayerProcessings.Average(vm => vm.Progress);
        }
    }
}
