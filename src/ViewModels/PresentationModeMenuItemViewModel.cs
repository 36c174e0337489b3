/*
 * A menu item model that turns presentation mode on and off by opening or closing a full-screen
 * window showing the same viewer, on a monitor other than the one holding the main window.
 * PresentationModeIsActive is the single switch. Setting it true creates and shows the window and
 * listens for its Closing event. Setting it false, either directly or from that event, detaches
 * the handler, closes the window if it is not already closing, and disposes it. Availability
 * depends on the monitor count and is re-announced whenever display settings change.
 */
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Forms;

namespace Maps.UI.ViewModels
{
    public class PresentationModeMenuItemViewModel : ViewModelBase
    {
        public PresentationModeMenuItemViewModel(ViewerControlViewModel viewerControlViewModel)
        {
            this.viewerControlViewModel = viewerControlViewModel;
            // SystemEvents is static, so this subscription keeps the instance referenced until
            // OnDispose removes it.
            SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;
        }

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                SystemEvents.DisplaySettingsChanged -= SystemEvents_DisplaySettingsChanged;
                // Same teardown as turning the mode off, but the presentationMode flag is left as
                // it is.
                if (this.currentVm != null)
                {
                    this.currentVm.Closing -= this.CurrentVm_Closing;
                    if (this.currentVm != null && !this.currentVm.IsClosing)
                    {
                        this.currentVm.Close();
                    }

                    this.currentVm.Dispose();
                    this.currentVm = null;
                }
            }
            base.OnDispose(disposing);
        }

        private PresentationModeViewModel currentVm;
        public ViewerControlViewModel viewerControlViewModel;

        public bool PresentationModeIsActive
        {
            get { return presentationMode; }
            set
            {
                if (presentationMode != value)
                {
                    if (!value)
                    {
                        // The Closing handler is removed first so that closing the window here
                        // does not call back into this setter.
                        currentVm.Closing -= CurrentVm_Closing;
                        // If the window raised Closing itself, it is already closing, so Close is
                        // skipped and the window is only disposed.
                        if (this.currentVm != null && !this.currentVm.IsClosing)
                        {
                            this.currentVm.Close();
                        }
                        this.currentVm.Dispose();
                        this.currentVm = null;
                    }
                    else if (this.currentVm != null && this.currentVm.IsClosing || this.currentVm == null)
                    {
                        // The main window's screen is found from its native handle, and the first
                        // screen that differs from it becomes the target; for example, with the
                        // main window on monitor 1 of 2, monitor 2 is used.
                        System.Windows.Forms.Screen mapsScreen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(System.Windows.Application.Current.MainWindow).Handle);
                        var externalScreen = Screen.AllScreens.First(screen => !screen.Equals(mapsScreen));
                        currentVm = new PresentationModeViewModel(viewerControlViewModel) { Screen = externalScreen };
                        MapsServices.GetService<IDialogService>().ShowCustomDialog(this.currentVm);
                        // Once subscribed, closing the window from its own side sets
                        // PresentationModeIsActive back to false.
                        currentVm.Closing += CurrentVm_Closing;
                    }

                    presentationMode = value;
                    OnPropertyChanged(nameof(this.PresentationModeIsActive));
                }
            }
        }

        void CurrentVm_Closing(object sender, EventArgs e)
        {
            this.PresentationModeIsActive = false;
        }

        void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            // Only re-announces the property; the monitor count is read again on the next get.
            OnPropertyChanged(nameof(this.IsPresentationModeAvailable));
        }

        public bool IsPresentationModeAvailable
        {
            // This test is done to avoid allowing presentation mode for hardware that hasn't a second monitor
            get { return SystemInformation.MonitorCount > 1; }
        }

        private bool presentationMode;
    }
}
