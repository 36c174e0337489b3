/*
 * Mirrors whether a focal reference plane is set by listening to the service's change event, and
 * exposes a command that asks the service to clear the plane. The status starts as false and
 * changes only when the service raises its event; disposing removes the subscription.
 */
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.ViewModels;
using System;
using System.Windows.Input;

namespace Maps.UI.ViewModels
{
    /// <summary>
    /// Used to determine if we show the "Clear Focal Plane" menu item and its applicability.
    /// </summary>
    public class GlobalFocalReferencePlaneStatusViewModel : ViewModelBase
    {
        private IFocalReferencePlaneService service;
        private bool isFocalPlaneSet;

        /// <summary>
        /// The service must be non-null; it is subscribed to at once and kept until disposal.
        /// </summary>
        public GlobalFocalReferencePlaneStatusViewModel(IFocalReferencePlaneService service)
        {
            this.service = service;
            this.service.IsReferencePlaneSetChanged +=
                this.Service_IsReferencePlaneSetChanged;

            this.ClearFocalPlaneCommand = new MapsCommand(_ => this.ClearFocalPlane(), "ClearFocalPlaneCommand", false);
        }

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                service.IsReferencePlaneSetChanged -=
                    this.Service_IsReferencePlaneSetChanged;
            }

            base.OnDispose(disposing);
        }

        private void Service_IsReferencePlaneSetChanged(object sender, EventArgs e)
        {
            // Provide the new status up to the ViewModel
            this.IsFocalPlaneSet = service.IsReferencePlaneSet;
        }

        public bool IsFocalPlaneSet
        {
            get { return this.isFocalPlaneSet; }
            set
            {
                // Raises a notification only on an actual change.
                if (this.isFocalPlaneSet != value)
                {
                    this.isFocalPlaneSet = value;
                    this.OnPropertyChanged("IsFocalPlaneSet");
                }
            }
        }

        public ICommand ClearFocalPlaneCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Only forwards to the service; IsFocalPlaneSet follows only if the service then raises
        /// its change event.
        /// </summary>
        private void ClearFocalPlane()
        {
            this.service.ClearReferencePlane();
        }
    }
}
