/*
 * Connects the focal plane workflow step to the UI. The page view model builds three point view
 * models for slots 0, 1 and 2 of the same step. Each point view model toggles its slot between a
 * captured stage position and empty. The step reports readiness through an event, which the page
 * view model relays as a CanCreateFocalPlane property change; it detaches that handler when
 * disposed. Creating the plane is delegated to the step, and any failure is logged and shown in a
 * dialog.
 */
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Services;
using Maps.Plugins.ViewModels;
using Maps.UI.Workflows.WorkflowSteps;
using System;

namespace Maps.UI.Workflows.ViewModels
{
    public class FocusPointViewModel : ViewModelBase
    {
        private readonly FocalPlaneDefinitionStep step;
        /// <summary>
        /// Slot in the step's point array that this view model fills and clears; the page view
        /// model passes 0, 1 or 2.
        /// </summary>
        private readonly int index;
        private bool isSet;
        private bool setFocusEnabled = true;

        public FocusPointViewModel(FocalPlaneDefinitionStep step, int index)
        {
            this.step = step;
            this.index = index;

            SetFocusCommand = new MapsCommand(_ => { SetFocus(); }, "SetFocusCommand");
        }

        public bool SetFocusEnabled
        {
            get => setFocusEnabled;
            set
            {
                if (value != setFocusEnabled)
                {
                    setFocusEnabled = value;
                    OnPropertyChanged(nameof(SetFocusEnabled));
                }
            }
        }

        public IMapsCommand SetFocusCommand { get; }

        /// <summary>
        /// The first call captures the current position into the slot and marks it set, and the
        /// next call clears the slot again. IsSet is this object's own record, so assigning it
        /// directly does not change the step's slot.
        /// </summary>
        private void SetFocus()
        {
            if (!IsSet)
            {
                step.SetPosition(index);
                IsSet = true;
            }
            else
            {
                step.UnSetPosition(index);
                IsSet = false;
            }

        }

        public bool IsSet
        {
            get => isSet;
            set
            {
                if (value != isSet)
                {
                    isSet = value;
                    OnPropertyChanged(nameof(IsSet));
                }
            }
        }
    }

    public class FocalPlaneDefinitionStepViewModel : ViewModelBase
    {
        FocalPlaneDefinitionStep step;
        private readonly IDialogService dialogService;
        public IMapsCommand CreateFocalPlaneCommand { get; }
        public FocusPointViewModel FocusPoint1 { get; private set; }
        public FocusPointViewModel FocusPoint2 { get; private set; }
        public FocusPointViewModel FocusPoint3 { get; private set; }
        public bool CanCreateFocalPlane => step.CanCreateFocalPlane;

        public FocalPlaneDefinitionStepViewModel(FocalPlaneDefinitionStep step, IDialogService dialogService)
        {
            this.step = step;
            this.step.CanCreateFocalPlaneChanged += Step_CanCreateFocalPlaneChanged;
            this.dialogService = dialogService;

            FocusPoint1 = new FocusPointViewModel(step, 0);
            FocusPoint2 = new FocusPointViewModel(step, 1);
            FocusPoint3 = new FocusPointViewModel(step, 2);

            CreateFocalPlaneCommand = new MapsCommand(_ => { CreateFocalPlane(); }, nameof(CreateFocalPlaneCommand));           
        }

        protected override void OnDispose(bool disposing)
        {
            if(disposing)
            {
                step.CanCreateFocalPlaneChanged -= Step_CanCreateFocalPlaneChanged;
            }
            base.OnDispose(disposing);
        }

        /// <summary>
        /// Re-raises the step's readiness change as a property change, so bindings reread
        /// CanCreateFocalPlane from the step.
        /// </summary>
        private void Step_CanCreateFocalPlaneChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(nameof(CanCreateFocalPlane));
        }

        private void CreateFocalPlane()
        {
            try
            {
                // Throws InvalidOperationException while any of the three points is still empty;
                // the catch turns that into a logged error and a dialog instead of an unhandled
                // exception.
                step.CreateFocalPlane();
            }
            catch (Exception e)
            {
                string message = "Failed to create focal plane.";
                Log.Error(message, e);
                dialogService.ShowUnexpectedError(message, e);
            }
        }
    }
}
