/*
 * Presents the notification pipelines and the entries of the selected pipeline, filtered by info,
 * warning and error toggles. Nothing is cached. Pipelines, Entries and the three counts are
 * rebuilt from the service on every get, and the view model only raises PropertyChanged so
 * bindings re-read them. A pipeline change refreshes the list and command state and picks the
 * first pipeline when none is selected. Entry changes, toggle changes and a new selection refresh
 * the entries and counts.
 */
using System;
using System.Linq;
using Maps.Common.Types;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.NotificationsService;
using Maps.Plugins.Services;
using Maps.Plugins.ViewModels;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services.DataImportService;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;

namespace Maps.UI.ViewModels.JobControlViewModels
{
	public class NotificationsTabViewModel : ViewModelBase
	{
		private readonly INotificationsService notificationsService;
		private INotificationPipeline selectedPipeline;
		private bool showInfos;
		private bool showWarnings;
		private bool showErrors;

		public NotificationsTabViewModel(INotificationsService notificationsService)
		{
			this.notificationsService = notificationsService;
			// All three entry types are shown until the user turns one off.
			this.showInfos = true;
			this.showWarnings = true;
			this.showErrors = true;

			// Clear All is enabled only while the service has at least one pipeline. Its state is
			// re-queried after pipeline changes and after a clear.
			ClearAllCommand = new MapsCommand(_ => ClearAllEntries(), () => CanClearAll);

			notificationsService.PipelinesChanged += OnPipelinesChanged;
			notificationsService.EntriesChanged += OnEntriesChanged;
		}

		protected override void OnDispose(bool disposing)
		{
			if (disposing)
			{
				notificationsService.PipelinesChanged -= OnPipelinesChanged;
				notificationsService.EntriesChanged -= OnEntriesChanged;
			}

			base.OnDispose(disposing);
		}

		#region Public properties

		public IMapsCommand ClearAllCommand { get; }

		public bool ShowNotificationPanel
		{
			get
			{
				return notificationsService.ShowNotificationEntries;
			}
		}

		public bool ShowInfos
		{
			get
			{
				return showInfos;
			}
			set
			{
				// No equality check here: setting the same value still re-raises Entries and the
				// counts.
				this.showInfos = value;
				UpdateEntries();
				OnPropertyChanged("ShowInfos");
			}
		}

		public bool ShowWarnings
		{
			get
			{
				return showWarnings;
			}
			set
			{
				this.showWarnings = value;
				UpdateEntries();
				OnPropertyChanged("ShowWarnings");
			}
		}

		public bool ShowErrors
		{
			get
			{
				return showErrors;
			}
			set
			{
				this.showErrors = value;
				UpdateEntries();
				OnPropertyChanged("ShowErrors");
			}
		}

		/// <summary>
		/// The counts cover every entry in the service, not just the selected pipeline or the
		/// active toggles.
		/// </summary>
		public int InfosCount => notificationsService.Entries.Count(x => x.EntryType == NotificationEntryType.Message);

		public int WarningsCount => notificationsService.Entries.Count(x => x.EntryType == NotificationEntryType.Warning);

		public int ErrorsCount => notificationsService.Entries.Count(x => x.EntryType == NotificationEntryType.Error);

		public RangeObservableCollection<INotificationPipeline> Pipelines
		{
			get
			{
				// Each get returns a new collection, so bindings see changes only when "Pipelines"
				// is raised.
				return new RangeObservableCollection<INotificationPipeline>(notificationsService.Pipelines);
			}
		}

		public RangeObservableCollection<INotificationEntry> Entries
		{
			get
			{
				// Entries are matched to the selected pipeline by Guid, then narrowed by the type
				// toggles.
				return new RangeObservableCollection<INotificationEntry>(notificationsService.Entries
					.Where(x => x.Pipeline.Guid == this.selectedPipeline?.Guid)
					.Where(x => EntryFilter(x)));
			}
		}

		public INotificationPipeline SelectedPipeline
		{
			get
			{
				return this.selectedPipeline;
			}
			set
			{
				if (this.selectedPipeline != value)
				{
					this.selectedPipeline = value;
					this.UpdateEntries();
					this.OnPropertyChanged("SelectedPipeline");
					// Cleared after the switch, because a previously selected entry belongs to the
					// old pipeline's list.
					this.SelectedEntryItem = null;
				}
			}
		}

		public bool CanClearAll => Pipelines.Count > 0;

		public INotificationEntry SelectedEntryItem
		{
			get
			{
				return this.selectedEntryItem;
			}
			set
			{
				this.selectedEntryItem = value;
				this.OnPropertyChanged("SelectedEntryItem");
			}
		}

		#endregion Public properties

		#region Private methods

		private void OnPipelinesChanged(object sender, EventArgs e)
		{
			this.UpdatePipelines();
		}

		private void OnEntriesChanged(object sender, EventArgs e)
		{

			this.UpdateEntries();
		}

		private void UpdatePipelines()
		{
			this.OnPropertyChanged("Pipelines");
			this.RefreshCommands();
			// Selects the first pipeline only when nothing is selected yet; an existing selection
			// is kept.
			if (this.SelectedPipeline == null && this.Pipelines.Count > 0)
			{
				this.SelectedPipeline = this.Pipelines[0];
			}
		}

		private void UpdateEntries()
		{
			// Entries and all three counts are raised together because they are all derived from
			// the same service entries.
			this.OnPropertyChanged("Entries");
			this.OnPropertyChanged("InfosCount");
			this.OnPropertyChanged("WarningsCount");
			this.OnPropertyChanged("ErrorsCount");
		}

		private void RefreshCommands()
		{
			this.ClearAllCommand.RaiseCanExecuteChanged();
		}

		#endregion Private methods

		#region Command handlers

		private void ClearAllEntries()
		{
			// Command state is refreshed directly after clearing, so the button updates without
			// waiting for a service event.
			this.notificationsService.Clear();
			this.RefreshCommands();
		}

		#endregion Command handlers

		private bool EntryFilter(INotificationEntry item)
		{
			// && binds tighter than ||, so each type is shown only while its toggle is on. Entries
			// of any other type are never shown.
			return ShowInfos && item.EntryType == NotificationEntryType.Message
				|| ShowWarnings && item.EntryType == NotificationEntryType.Warning
				|| ShowErrors && item.EntryType == NotificationEntryType.Error;
		}

		private INotificationEntry selectedEntryItem;

	}
}
