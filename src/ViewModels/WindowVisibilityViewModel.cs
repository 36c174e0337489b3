using Rendario.Applications.Perseus.Base.Interfaces;
using System.Linq;
using System.Windows;
using System.ComponentModel;

using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Interfaces;
using Maps.Plugins.Services;

namespace Maps.UI.ViewModels
{
    /// <summary>
    /// Exposes the window and panel visibility state held by the layout service so views can bind
    /// to it; this class stores no state of its own beyond references.
    /// </summary>
    public class WindowVisibilityViewModel : ViewModelBase
    {
        /// <summary>
        /// The main perseus application.
        /// </summary>
        private readonly IPerseusApplication application;
        private readonly MainWindowViewModel mainWindowViewModel;
        private readonly LayoutService layoutService;

        public WindowVisibilityViewModel(IPerseusApplication application, MainWindowViewModel mainWindowViewModel)
        {
            this.application = application;
            this.mainWindowViewModel = mainWindowViewModel;
            // The cast to the concrete LayoutService throws if the registered ILayoutService is a
            // different implementation, so this view model only works with that class.
            layoutService = (LayoutService)application.ServiceContainer.GetService<Maps.Plugins.Interfaces.Services.ILayoutService>();
            //important: forward change notifications from the layout service as it is the one managing these windows.
            layoutService.PropertyChanged += layoutService_PropertyChanged;
        }

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                // Unsubscribing here matters because the layout service is shared and would
                // otherwise keep this view model alive and keep forwarding events to it.
                layoutService.PropertyChanged -= layoutService_PropertyChanged;
            }
            base.OnDispose(disposing);
        }

        /// <summary>
        /// Property names are forwarded unchanged, so every property here must share its name with
        /// the layout service property it wraps or bindings will not refresh.
        /// </summary>
        private void layoutService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Setters below raise no notification themselves; the change event comes back through
            // this handler once the layout service raises it.
            OnPropertyChanged(e.PropertyName);
        }

        /// <summary>
        /// Gets the visibility of the main viewer.
        /// </summary>
        public System.Windows.Visibility MainViewerVisibility
        {
            get
            {
                return layoutService.MainViewerVisibility;
            }

            private set
            {
                layoutService.MainViewerVisibility = value;
            }
        }

        /// <summary>
        /// Gets the visibility of the mini viewer.
        /// </summary>
        public System.Windows.Visibility MiniViewerVisibility
        {
            get
            {
                return layoutService.MiniViewerVisibility;
            }

            private set
            {
                layoutService.MiniViewerVisibility = value;
            }
        }

        /// <summary>
        /// Gets or sets the visibility of the range edit panel. (It should be hidden till a range is selected to crop the image or to detect tissue.)
        /// </summary>
        public Visibility RangeEditPanelVisibility
        {
            get { return layoutService.RangeEditPanelVisibility; }
            set { layoutService.RangeEditPanelVisibility = value; }
        }
        /// <summary>
        /// Gets the visibility of the job control.
        /// </summary>
        public System.Windows.Visibility JobControlVisibility
        {
            get
            {
                // In OfflineViewer mode the JobControl should not be shown.
                return this.application.PerseusApplicationInfo.IsOfflineViewer ? System.Windows.Visibility.Hidden : this.layoutService.JobControlVisibility;
            }

            private set
            {
                // In offline viewer mode any requested value is replaced by Hidden before it
                // reaches the shared layout service.
                this.layoutService.JobControlVisibility = this.application.PerseusApplicationInfo.IsOfflineViewer ? Visibility.Hidden : value;
            }
        }

        /// <summary>
        /// Gets the visibility of the LiveImaging
        /// </summary>
        public System.Windows.Visibility LiveImagingVisibility
        {
            get
            {

                return this.layoutService.LiveImagingVisibility;
            }

            private set
            {
                this.layoutService.LiveImagingVisibility = value;
            }
        }

        /// <summary>
        /// Gets the visibility of the ManuelStitchAlignment
        /// </summary>
        public System.Windows.Visibility ManualStitchAlignmentVisibility
        {
            get
            {

                return this.layoutService.ManualStitchAlignmentVisibility;
            }

            private set
            {
                this.layoutService.ManualStitchAlignmentVisibility = value;
            }
        }

        /// <summary>
        /// Gets or sets whether the main controls are expanded.
        /// </summary>
        public bool MainControlsIsExpanded
        {
             get
             {
                 return layoutService.MainControlsIsExpanded;
             }
             set
             {
                 layoutService.MainControlsIsExpanded = value;
             }
        }
        public bool MainControlsAvailable
        {
            get
            {
                return layoutService.MainControlsAvailable;
            }
            set
            {
                layoutService.MainControlsAvailable = value;
            }
        }

        public System.Windows.Visibility MainControlsVisibility
        {
            get
            {
                return layoutService.MainControlsVisibility;
            }
            set
            {
                layoutService.MainControlsVisibility = value;
            }
        }

        /// <summary>
        /// Gets or sets the visibility of the microscope panel.
        /// This panel is visible if the main controls are expanded
        /// and there is a loaded microscope.
        /// </summary>
        public System.Windows.Visibility MicroscopePanelVisibility
        {
            get
            {
                return layoutService.MicroscopePanelVisibility;
            }

            internal set
            {
                layoutService.MicroscopePanelVisibility = value;
            }
        }

        /// <summary>
        /// Gets the visibility of the ZStackViewer.
        /// </summary>
        public System.Windows.Visibility ZStackViewerVisibility
        {
            get
            {
                return layoutService.ZStackViewerVisibility;
            }

            private set
            {
                layoutService.ZStackViewerVisibility = value;
            }
        }

        /// <summary>
        /// Gets or sets the visibility of the PluginPanel.
        /// </summary>
        public System.Windows.Visibility PluginPanelVisibility
        {
            get
            {
                return layoutService.PluginPanelVisibility;
            }

            private set
            {
                layoutService.PluginPanelVisibility = value;
            }
        }

        public bool WorkflowPanelAvailable
        {
            get
            {
                return layoutService.WorkflowPanelAvailable;
            }
            set
            {
                layoutService.WorkflowPanelAvailable = value;
            }
        }
        public bool SitePanelAllowed
        {
            get
            {
                return layoutService.SitePanelAllowed;
            }
            set
            {
                layoutService.SitePanelAllowed = value;
            }
        }
        public Visibility WorkflowPanelVisibility
        {
            get
            {
                return layoutService.WorkflowPanelVisibility;
            }
            set
            {
                layoutService.WorkflowPanelVisibility = value;
            }
        }
        public Visibility RightPanelVisibility
        {
            get
            {
                return layoutService.RightPanelVisibility;
            }
            set
            {
                layoutService.RightPanelVisibility = value;
            }
        }
    }
}
