/*
 * Mirrors one task group's name, activity, progress and failure state as bindable properties. Init
 * copies a snapshot of these values. The group's PropertyChanged events are then marshalled onto
 * the dispatcher, where UpdateProperty re-reads the matching value. Disposal removes the
 * subscription.
 */
using System.ComponentModel;







using Maps.Common.Types;

using Maps.Plugins.Interfaces.Services;

using Maps.Plugins.ViewModels;



namespace Maps.UI.ViewModels

{

    public class TileLayerProcessingViewModel : ViewModelBase

    {

        private readonly ITaskGroupInfo taskGroup;

        private readonly IDispatcherService dispatcherService;

        private string displayName;

        private bool hasErrors;

        private string currentActivityDescription;

        private double progress;



        public string Tag { get; private set; }



        public string DisplayName

        {

            get => displayName;

            private set

            {

                if (displayName != value)

                {

                    displayName = value;

                    OnPropertyChanged(nameof(DisplayName));

                }

            }

        }



        public bool HasErrors

        {

            get => hasErrors;

            private set

            {

                if (hasErrors != value)

                {

                    hasErrors = value;

                    OnPropertyChanged(nameof(HasErrors));

                }

            }

        }



        public string CurrentActivityDescription

        {

            get => currentActivityDescription;

            private set

            {

                if (currentActivityDescription != value)

                {

                    currentActivityDescription = value;

                    OnPropertyChanged(nameof(CurrentActivityDescription));

                }

            }

        }



        public double Progress

        {

            get => progress;

            private set

            {

                // Compared with the delta helper so tiny progress changes raise no notification.
                // IsInProgress is notified as well because it derives from Progress.
                if (!Decimal.DoubleEqualsWithDelta(progress, value))

                {

                    progress = value;

                    OnPropertyChanged(nameof(Progress));

                    OnPropertyChanged(nameof(IsInProgress));

                }

            }

        }



        /// <summary>
        /// Any value below 1.0 counts as running; for example, 0.75 is in progress and 1.0 is
        /// finished.
        /// </summary>
        public bool IsInProgress => Progress < 1.0;



        public TileLayerProcessingViewModel(IDispatcherService dispatcherService, ITaskGroupInfo taskGroup)

        {

            this.taskGroup = taskGroup;

            this.dispatcherService = dispatcherService;

            // The snapshot is taken before subscribing so the properties hold values even if the
            // group never raises an event.
            Init();

            taskGroup.PropertyChanged += TaskGroup_PropertyChanged;

        }



        protected override void OnDispose(bool disposing)

        {

            if (disposing)

            {

                // Unsubscribing stops the task group from keeping this view model reachable and
                // updating it after disposal.
                taskGroup.PropertyChanged -= TaskGroup_PropertyChanged;

            }



            base.OnDispose(disposing);

        }



        private void TaskGroup_PropertyChanged(object sender, PropertyChangedEventArgs e)

        {

            // BeginInvoke queues the update without blocking the thread that raised the event.
            // Only the property name is captured, so the value is read when the update runs.
            dispatcherService.BeginInvoke(() => UpdateProperty(e.PropertyName));

        }



        private void Init()

        {

            // Tag and DisplayName are set only here and do not follow later changes of the group.
            Tag = taskGroup.GroupTag;

            CurrentActivityDescription = taskGroup.CurrentActivityDescription;

            Progress = taskGroup.Progress;

            HasErrors = taskGroup.HasFailedTasks;



            // With an identification the name reads like "Layer 1 - A"; otherwise it is the layer
            // name alone.
            if (taskGroup.Identification != null)

            {

                DisplayName = taskGroup.LayerName + " - " + taskGroup.Identification;

            }

            else

            {

                DisplayName = taskGroup.LayerName;

            }

        }



        private void UpdateProperty(string propertyName)

        {

            // Names other than these three are ignored.
            if (propertyName == nameof(taskGroup.CurrentActivityDescription))

            {

                CurrentActivityDescription = taskGroup.CurrentActivityDescription;

            }



            if (propertyName == nameof(taskGroup.Progress))

            {

                Progress = taskGroup.Progress;

            }



            if (propertyName == nameof(taskGroup.HasFailedTasks))

            {

                HasErrors = taskGroup.HasFailedTasks;

            }

        }

    }

}
