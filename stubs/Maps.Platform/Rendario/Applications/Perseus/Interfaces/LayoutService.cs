// Stand-in for the application core's layout service: the visibility of the main window's panels and the layouts
// (sets of panel visibilities) the window goes through. ProceedToLayout shows a layout and remembers the one before;
// ReturnFromLayout goes back to it. Only the default layout lets the user change project.
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Maps.Plugins.Interfaces.Services;

namespace Rendario.Applications.Perseus.Interfaces
{
    public class LayoutService : ILayoutService
    {
        private readonly Dictionary<string, bool> shown = new Dictionary<string, bool>();
        private readonly Stack<Layout> previousLayouts = new Stack<Layout>();
        private Layout actualLayout;
        private bool mainControlsIsExpanded = true;
        private bool mainControlsAvailable = true;
        private bool workflowPanelAvailable = true;
        private bool sitePanelAllowed = true;

        public LayoutService()
        {
            DefaultLayout = new Layout(true);
            LiveImagingLayout = new Layout(false, (nameof(LiveImagingVisibility), true), (nameof(MainViewerVisibility), false));
            HolderAlignmentLayout = new Layout(false, (nameof(LiveImagingVisibility), true), (nameof(JobControlVisibility), false));
            ZStackViewerLayout = new Layout(false, (nameof(ZStackViewerVisibility), true), (nameof(MiniViewerVisibility), false));
            ManualStitchAlignmentLayout = new Layout(false, (nameof(ManualStitchAlignmentVisibility), true), (nameof(MainViewerVisibility), false));
            VolumeScopeLayout = new Layout(false, (nameof(RangeEditPanelVisibility), true));
            Apply((Layout)DefaultLayout);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ILayout DefaultLayout { get; }

        public ILayout LiveImagingLayout { get; }

        public ILayout HolderAlignmentLayout { get; }

        public ILayout ZStackViewerLayout { get; }

        public ILayout ManualStitchAlignmentLayout { get; }

        public ILayout VolumeScopeLayout { get; }

        public ILayout ActualLayout => actualLayout;

        public bool CanChangeProject => actualLayout.CanChangeProject;

        public Visibility MainViewerVisibility
        {
            get { return Get(); }
            set { Set(value); }
        }

        public Visibility MiniViewerVisibility
        {
            get { return Get(); }
            set { Set(value); }
        }

        public Visibility RangeEditPanelVisibility
        {
            get { return Get(); }
            set { Set(value); }
        }

        public Visibility JobControlVisibility
        {
            get { return Get(); }
            set { Set(value); }
        }

        public Visibility LiveImagingVisibility
        {
            get { return Get(); }
            set { Set(value); }
        }

        public Visibility ManualStitchAlignmentVisibility
        {
            get { return Get(); }
            set { Set(value); }
        }

        public Visibility MainControlsVisibility
        {
            get { return Get(); }
            set { Set(value); }
        }

        public Visibility MicroscopePanelVisibility
        {
            get { return Get(); }
            set { Set(value); }
        }

        public Visibility ZStackViewerVisibility
        {
            get { return Get(); }
            set { Set(value); }
        }

        public Visibility PluginPanelVisibility
        {
            get { return Get(); }
            set { Set(value); }
        }

        public Visibility WorkflowPanelVisibility
        {
            get { return Get(); }
            set { Set(value); }
        }

        public Visibility RightPanelVisibility
        {
            get { return Get(); }
            set { Set(value); }
        }

        public bool MainControlsIsExpanded
        {
            get { return mainControlsIsExpanded; }
            set { SetFlag(ref mainControlsIsExpanded, value); }
        }

        public bool MainControlsAvailable
        {
            get { return mainControlsAvailable; }
            set { SetFlag(ref mainControlsAvailable, value); }
        }

        public bool WorkflowPanelAvailable
        {
            get { return workflowPanelAvailable; }
            set { SetFlag(ref workflowPanelAvailable, value); }
        }

        public bool SitePanelAllowed
        {
            get { return sitePanelAllowed; }
            set { SetFlag(ref sitePanelAllowed, value); }
        }

        public void ProceedToLayout(ILayout layout)
        {
            if (layout != actualLayout)
            {
                previousLayouts.Push(actualLayout);
                Apply((Layout)layout);
            }
        }

        public void ReturnFromLayout(ILayout layout)
        {
            if (layout == actualLayout && previousLayouts.Count > 0)
            {
                Apply(previousLayouts.Pop());
            }
        }

        private void Apply(Layout layout)
        {
            actualLayout = layout;
            foreach (var panel in Layout.Panels)
            {
                Set(layout.Shown.TryGetValue(panel, out bool isShown) ? isShown : Layout.ShownByDefault(panel), panel);
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActualLayout)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanChangeProject)));
        }

        // The panels are kept as shown or not, and given to the window as visibilities.
        private Visibility Get([CallerMemberName] string panel = null)
        {
            return shown[panel] ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Set(Visibility value, [CallerMemberName] string panel = null)
        {
            Set(value == Visibility.Visible, panel);
        }

        private void Set(bool isShown, string panel)
        {
            if (!shown.TryGetValue(panel, out bool old) || old != isShown)
            {
                shown[panel] = isShown;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(panel));
            }
        }

        private void SetFlag(ref bool field, bool value, [CallerMemberName] string propertyName = null)
        {
            if (field != value)
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>A layout: the panels it shows or hides differently from the default layout.</summary>
        private class Layout : ILayout
        {
            public static readonly string[] Panels =
            {
                nameof(MainViewerVisibility), nameof(MiniViewerVisibility), nameof(RangeEditPanelVisibility), nameof(JobControlVisibility),
                nameof(LiveImagingVisibility), nameof(ManualStitchAlignmentVisibility), nameof(MainControlsVisibility), nameof(MicroscopePanelVisibility),
                nameof(ZStackViewerVisibility), nameof(PluginPanelVisibility), nameof(WorkflowPanelVisibility), nameof(RightPanelVisibility)
            };

            public Layout(bool canChangeProject, params (string Panel, bool Shown)[] panels)
            {
                CanChangeProject = canChangeProject;
                foreach (var (panel, isShown) in panels)
                {
                    Shown[panel] = isShown;
                }
            }

            public bool CanChangeProject { get; }

            public Dictionary<string, bool> Shown { get; } = new Dictionary<string, bool>();

            /// <summary>In the default layout the viewers and panels show; the special views do not.</summary>
            public static bool ShownByDefault(string panel)
            {
                switch (panel)
                {
                    case nameof(RangeEditPanelVisibility):
                    case nameof(LiveImagingVisibility):
                    case nameof(ManualStitchAlignmentVisibility):
                    case nameof(ZStackViewerVisibility):
                        return false;
                    default:
                        return true;
                }
            }
        }
    }
}
