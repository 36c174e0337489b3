/*
 * Lets the user pick one workflow from those the workflow service returns and records how the
 * dialog ended. The start command sets StartWorkflow and keeps the selection, while the exit
 * command clears SelectedWorkflow. Both then go through Close, which raises Closing once until
 * SetClosed resets IsClosing. Choosing a workflow refreshes WorkflowDescriptionUid from it, so the
 * description follows the selection.
 */
using System;
using System.Collections.Generic;
using System.Windows;

using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Base.Interfaces;

using Maps.Plugins.Interfaces.Workflow;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.ViewModels;

namespace Maps.UI.ViewModels
{
    public class WorkflowSelectionDialogViewModel : ViewModelBase, IViewModel, IClosing
    {
        private bool startWorkflow;
        private bool showDescription;
        private IWorkflow selectedWorkflow;
        private string workflowDescription;
        private List<IWorkflow> availableWorkflows = new List<IWorkflow>();
        public IMapsCommand StartWorkflowCommand { get; }

        public IMapsCommand ExitDialogCommand { get; }

        #region prop

        /// <summary>
        /// Read-only; it turns true only through the start command and is never reset, so it stays
        /// false after a cancel.
        /// </summary>
        public bool StartWorkflow
        {
            get
            {
                return startWorkflow;
            }
        }
        public bool ShowDescription
        {
            get
            {
                return showDescription;
            }
            set
            {
                showDescription = value;
                OnPropertyChanged("ShowDescription");
            }
        }

        public IWorkflow SelectedWorkflow
        {
            get
            {
                return selectedWorkflow;
            }
            set
            {
                // The description is refreshed before SelectedWorkflow notifies, so bindings to it
                // are already current when the selection change arrives.
                selectedWorkflow = value;
                UpdateWorkflowDescription();
                OnPropertyChanged("SelectedWorkflow");
            }
        }

        public List<IWorkflow> AvailableWorkflows
        {
            get
            {
                return availableWorkflows;
            }
            set
            {
                availableWorkflows = value;
                OnPropertyChanged("AvailableWorkflows");
            }
        }

        /// <summary>
        /// Holds the DescriptionUid of the selected workflow, or an empty string when none is
        /// selected.
        /// </summary>
        public string WorkflowDescriptionUid
        {
            get
            {
                return workflowDescription;
            }
            set
            {
                workflowDescription = value;
                OnPropertyChanged("WorkflowDescriptionUid");
            }
        }

        #endregion

        public WorkflowSelectionDialogViewModel(IPerseusApplication application)
        {
            // The flag passed to ExitDialog means cancel, so the start command passes false and
            // the exit command passes true.
            this.StartWorkflowCommand = new MapsCommand((_) => ExitDialog(false), "StartWorkflowCommand", false);
            this.ExitDialogCommand = new MapsCommand((_) => ExitDialog(true), "ExitDialogCommand", false);

            IWorkflowService dataService = application.ServiceContainer.GetService<IWorkflowService>();
            // Workflows are added to the list created with the field instead of replacing it, so
            // no AvailableWorkflows change is raised here.
            foreach (IWorkflow w in dataService.GetWorkflows())
            {
                this.AvailableWorkflows.Add(w);
            }
            startWorkflow = false;
            ShowDescription = false;
        }

        private void ExitDialog(bool cancel)
        {
            if (cancel == true)
            {
                // Clearing the selection also empties WorkflowDescriptionUid through the setter.
                SelectedWorkflow = null;
            }
            else
            {
                startWorkflow = true;
            }

            Close();
        }

        private void UpdateWorkflowDescription()
        {
            if (SelectedWorkflow == null)
            {
                WorkflowDescriptionUid = String.Empty;
            }
            else
            {
                WorkflowDescriptionUid = SelectedWorkflow.DescriptionUid;
            }
        }

        #region IClosing Members
        private bool isClosing;

        public bool IsClosing
        {
            get
            {
                return isClosing;
            }
            private set
            {
                if (isClosing != value)
                {
                    isClosing = value;
                    OnPropertyChanged("IsClosing");
                }
            }
        }

        public event EventHandler Closing;

        private void Close()
        {
            // The guard makes repeated commands raise Closing only once; SetClosed must run before
            // the dialog can close again.
            if (!IsClosing)
            {
                IsClosing = true;
                // With no subscriber the dialog only flags IsClosing.
                if (Closing != null)
                {
                    Closing(this, EventArgs.Empty);
                }
            }
        }

        public void SetClosed()
        {
            IsClosing = false;
        }
        #endregion
    }
}
