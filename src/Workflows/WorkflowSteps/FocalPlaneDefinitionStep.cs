/*
 * Workflow step that collects three focus reference points, each a stage position paired with a
 * focus height, and hands them to a focal reference plane service. SetPosition and UnSetPosition
 * fill or clear a slot, then recompute whether all three slots are filled and publish the result
 * through CanCreateFocalPlane and its change event. CreateFocalPlane sends the points in slot
 * order and marks the step completed. An optional step starts out completed, and the step is
 * skipped when no focus device is supplied.
 */
using Rendario.Applications.Perseus.Base.Types;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Workflow;
using System;

namespace Maps.UI.Workflows.WorkflowSteps
{
    public class FocalPlaneDefinitionStep : IWorkflowStep
    {
        private IMicroscopeManager microscopeManager;       
        private bool isCompleted;
        private bool canCreateFocalPlane;
        public FocalPlaneDefinitionStep(IFocalReferencePlaneService focalReferencePlanceService, IMicroscopeManager microscopeManager,IMicroscopeFocus microscopeFocus, bool isOptional = false)
        {
            this.focalReferencePlanceService = focalReferencePlanceService;
            this.microscopeManager = microscopeManager;
            this.microscopeFocus = microscopeFocus;

            // Fixed at three slots, all null until captured. The property setter is private, so
            // afterwards only the elements change.
            FocalPoints = new Tuple<Position, Length>[3];

            if(isOptional)
            {
                IsCompleted = true;
            }
        }

        public bool IsCompleted
        {
            get { return isCompleted; }
            set
            {
                if (value!=isCompleted)
                {
                    isCompleted = value;
                    OnCompletedChanged();
                }
            }
        }

        public bool IsLocked
        {
            get;set;
        }

        public string Name
        {
            get { return "Focal Plane Setup"; }
        }

        public bool SkipStep => microscopeFocus == null;

        public bool CanCreateFocalPlane
        {
            get => canCreateFocalPlane;
            // Raises the change event on every assignment, even when the value is unchanged, so
            // listeners are notified after each slot update.
            set
            {
                canCreateFocalPlane = value;
                CanCreateFocalPlaneChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler CanCreateFocalPlaneChanged;
        public Tuple<Position,Length>[] FocalPoints { get; private set; }
        IFocalReferencePlaneService focalReferencePlanceService;
        IMicroscopeFocus microscopeFocus;
       

        public event EventHandler CompletedChanged;

        protected void OnCompletedChanged()
        {
            CompletedChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler LockedChanged;
        public event EventHandler NextStepChanged;

        public bool RequestLeaveStep(WorkflowStepDirection direction)
        {
            return true;
        }

        protected void OnLockedChanged()
        {
            LockedChanged?.Invoke(this, EventArgs.Empty);
        }

        public void CreateFocalPlane()
        {
           // A null slot throws before the service is called and leaves IsCompleted untouched. For
           // example, with points set for slots 0 and 2 only, the loop throws on slot 1.
           if(FocalPoints.Length==3)
            {
                foreach(var point in FocalPoints)
                {
                    if(point==null)
                    {
                        throw new InvalidOperationException("Not all focal reference points set");
                    }
                }
                focalReferencePlanceService.SetReferencePlane(FocalPoints[0], FocalPoints[1], FocalPoints[2]);
                IsCompleted = true;
            }
        }

        public void SetPosition(int i)
        {
            // Pairs the stage's current position with a focus reading taken now. An index outside
            // 0 to 2 throws IndexOutOfRangeException before the array changes.
            Position currentPos = microscopeManager.CurrentStagePosition;
            Length focus = microscopeFocus.GetCurrentFocus();
            FocalPoints[i] = new Tuple<Position, Length>(currentPos, focus);

            UpdateCanCreateFocalPlane();
        }

        /// <summary>
        /// IsCompleted changes only in CreateFocalPlane.
        /// </summary>
        private void UpdateCanCreateFocalPlane()
        {
            bool canCreate = true;

            if(FocalPoints.Length!=3)
            {
                canCreate = false;
            }

            foreach(var point in FocalPoints)
            {
                if(point==null)
                {
                    canCreate = false;
                    break;
                }
            }

            CanCreateFocalPlane = canCreate;
        }

        public void UnSetPosition(int i)
        {
            // Clearing any slot makes the recomputation below report false until that slot is
            // captured again.
            FocalPoints[i] = null;
            UpdateCanCreateFocalPlane();
        }
    }
}
