/*
 * Keeps an observable list of JobTaskViewModel items in step with one layer's background job
 * tasks, and rolls them up into completed, running and average-progress values. The layer either
 * follows the selection service's current layer (parameterless constructor) or is fixed at
 * construction. Task collection changes and layer changes run UpdateTasks, which reconciles the
 * list and then recomputes the aggregate. Property changes on single items only recompute the
 * aggregate. lockObject guards the list during reconciliation, aggregation and disposal.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using Maps.Common.PerseusBase;
using Maps.Common.Types;
using Maps.Plugins.Services;
using Maps.Common.Services;
using Rendario.Applications.Perseus.Project;

namespace Maps.UI.ViewModels.JobControlViewModels
{
	public class JobTasksViewModel : ViewModelBase
	{
		/// <summary>
		/// Null when the layer was given to the constructor; OnDispose checks for that.
		/// </summary>
		private readonly ISelectionServiceHandler selectionServiceHandler;
		private readonly IJobTaskServiceHandler jobTaskServiceHandler;
		private ILayer layer;
		private bool tasksCompleted;
		private bool tasksRunning;
		private double tasksProgress;
		private readonly ObservableCollection<JobTaskViewModel> jobTasksViewModels = new ObservableCollection<JobTaskViewModel>();
		private object lockObject = new object();


		public JobTasksViewModel()
		{
			selectionServiceHandler = MapsServices.GetService<ISelectionServiceHandler>();
			selectionServiceHandler.CurrentLayerChanged += selectionServiceHandler_CurrentLayerChanged;

			jobTaskServiceHandler = MapsServices.GetService<IJobTaskServiceHandler>();
			jobTaskServiceHandler.JobTaskCollectionChanged += this.jobTaskServiceHandler_JobTaskCollectionChanged;
         }

		/// <summary>
		/// No selection subscription here, so the layer stays the one passed in. Assigning it
		/// through the property already schedules the first UpdateTasks.
		/// </summary>
		public JobTasksViewModel(ILayer layer)
		{
			jobTaskServiceHandler = MapsServices.GetService<IJobTaskServiceHandler>();
			jobTaskServiceHandler.JobTaskCollectionChanged += this.jobTaskServiceHandler_JobTaskCollectionChanged;

			this.Layer = layer;
		}

		protected override void OnDispose(bool disposing)
		{
			if(disposing)
			{
				// Item handlers are removed under the lock so a concurrent reconcile cannot change
				// the list mid-loop.
				lock (lockObject)
				{
					for (int i = 0; i < jobTasksViewModels.Count; i++)
					{
						UnHookFromTask(jobTasksViewModels[i]);
					}
				}
				if (selectionServiceHandler != null)
				{
					selectionServiceHandler.CurrentLayerChanged -= selectionServiceHandler_CurrentLayerChanged;
				}
				jobTaskServiceHandler.JobTaskCollectionChanged -= this.jobTaskServiceHandler_JobTaskCollectionChanged;
			}
			base.OnDispose(disposing);
		}

		private void jobTaskServiceHandler_JobTaskCollectionChanged(object sender, JobTasksChangedEventArgs e)
		{
			// An empty layer Guid is treated as a change that affects every layer. Events for any
			// other layer are ignored.
			if (e.LayerGuid == Guid.Empty || (Layer != null && e.LayerGuid == this.Layer.Guid))
				Asynchronize(this.UpdateTasks);
		}


		private void selectionServiceHandler_CurrentLayerChanged(object sender, EventArgs e)
		{
			this.Layer = selectionServiceHandler.CurrentLayer;
		}


		public ILayer Layer
		{
			get
			{
				return layer;
			}
			private set 
			{
				if (layer != value)
				{
					layer = value;
					// A new layer schedules a full reconcile. Reassigning the same reference does
					// nothing.
					Asynchronize(this.UpdateTasks);
				}
			}
		}

		private void UpdateTasks()
		{
			lock (lockObject)
			{
				//Get all background tasks from the layer, these should be a superset of our viewmodels
				IList<IJobTask> layerTasks = jobTaskServiceHandler.GetBackgroundLayerTasks(Layer);

				//remove all jobTaskViewModels that tasks are not present in the layer
				for (int i = jobTasksViewModels.Count - 1; i >= 0; i--)
				{
					// The list is walked backwards so that RemoveAt does not shift items that have
					// not been visited yet.
					IJobTask jobTask = jobTasksViewModels[i].JobTask;
					// Removed items are unhooked before removal, so their later property changes
					// no longer reach this aggregate.
					if (!layerTasks.Contains(jobTask))
					{
						UnHookFromTask(jobTasksViewModels[i]);
						jobTasksViewModels.RemoveAt(i);
					}
				}

				//add all layer tasks that have no viewmodel yet
				foreach (IJobTask jobTask in layerTasks)
				{
					// Each task gets at most one view model. New ones go to index 0, so tasks A,
					// B, C found in that order appear as C, B, A.
					if (jobTasksViewModels.FirstOrDefault(job => job.JobTask == jobTask) == null)
					{
						JobTaskViewModel vm = new JobTaskViewModel(jobTask);
						jobTasksViewModels.Insert(0, vm);
						HookToTask(vm);
					}
				}
			}
			// Runs after the list is settled. It takes the same lock again, which is allowed
			// because lock is reentrant.
			UpdateTasksState();
		}


		private void UpdateTasksState()
		{
			lock (lockObject)
			{
				double sumProgress = 0;
				// These locals shadow the fields. The properties are set once after the loop, so
				// listeners see one final value each.
				bool tasksCompleted = true;
				int runningTasks = 0;
				bool tasksRunning = false;
				foreach (var task in JobTaskViewModels)
				{
					if (task.JobState != JobState.Completed)
					{
						// Completed tasks are left out of the average and a null progress counts
						// as 0. For example, one running task at 0.4, one other unfinished task
						// with null progress and one completed task give 0.4 / 2 = 0.2,
						// TasksRunning true and TasksCompleted false.
						sumProgress += task.Progress ?? 0;
						runningTasks++;
						tasksCompleted = false;
						// Any running unfinished task sets TasksRunning.
						tasksRunning |= task.JobState == JobState.Running;
					}
				}
				TasksCompleted = tasksCompleted;
				TasksRunning = tasksRunning;
				// An empty list, or a list of only completed tasks, yields TasksCompleted true,
				// TasksRunning false and progress 0, so there is no division by zero.
				if (runningTasks > 0)
				{
					TasksProgress = sumProgress / runningTasks;
				}
				else
				{
					TasksProgress = 0;
				}
			}
		}


		private void HookToTask(JobTaskViewModel jobTaskVM)
		{
			jobTaskVM.PropertyChanged += this.jobTaskVM_PropertyChanged;
		}


		private void UnHookFromTask(JobTaskViewModel jobTaskVM)
		{
			jobTaskVM.PropertyChanged -= this.jobTaskVM_PropertyChanged;
		}


		private void jobTaskVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Only these three properties feed the aggregate; name, activity and time-remaining
			// changes are ignored.
			if (e.PropertyName == "Completed" || e.PropertyName == "Progress" || e.PropertyName == "JobState")
			{
				Asynchronize(this.UpdateTasksState);
			}
		}

		public ObservableCollection<JobTaskViewModel> JobTaskViewModels
		{
			get { return jobTasksViewModels; }
		}

		public bool TasksCompleted
		{
			get
			{
				return this.tasksCompleted;
			}
			set
			{
				if (this.tasksCompleted != value)
				{
					this.tasksCompleted = value;
					this.OnPropertyChanged("TasksCompleted");
				}
			}
		}
        public bool TasksRunning
        {
            get
            {
                return this.tasksRunning;
            }
            set
            {
                if (this.tasksRunning != value)
                {
                    this.tasksRunning = value;
                    this.OnPropertyChanged("TasksRunning");
                }
            }
        }

		public double TasksProgress
		{
			get
			{
				return this.tasksProgress;
			}
			set
			{
				// Compared against the stored value: a change within the 0.0001 delta is neither
				// stored nor announced.
				if (!Maps.Common.Types.Decimal.DoubleEqualsWithDelta(value, TasksProgress, 0.0001))
				{
					tasksProgress = value;
					OnPropertyChanged("TasksProgress");
				}
			}
		}
    }
}
