/*
 * Backs a dialog that creates an annotation from the current microscope state. Focus and the stage
 * Z, AT and BT positions are read from the active microscope manager once, at construction, and
 * each is shown only when the manager supplies it. The user enters a name and ticks the values to
 * include. The Name setter validates through FileNameHelper and keeps an error dictionary, which
 * feeds the IDataErrorInfo indexer, the OK command's enabled state and CanValidate. OK sets the
 * dialog result and closes.
 */
using Rendario.Applications.Common;
using Rendario.Applications.Common.Utils;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Extensions;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.ViewModels;
using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs;
using System.Collections.Specialized;
using System.ComponentModel;
using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;

namespace Maps.UI.ViewModels
{
    /// <summary>
    /// IDataErrorInfo lets bindings show the Name error through the indexer below.
    /// </summary>
    public class CreateAnnotationViewModel : DialogViewModel, IDataErrorInfo
    {
        public IMapsCommand OKCommand { get; private set; }

        #region Constructors
        /// <summary>
        /// activeMicroscopeManager may be null, in which case every value is hidden and set to
        /// Empty. UpdateState runs only here, so the values are a snapshot and later stage moves
        /// are not reflected.
        /// </summary>
        public CreateAnnotationViewModel(IMicroscopeManager activeMicroscopeManager)
        {
            // OK is enabled while the error dictionary is empty; the Name setter raises
            // CanExecuteChanged after each edit so the button follows validation.
            this.OKCommand = new MapsCommand(parameter => this.OkPressed(), () => IsOkEnabled, "OKCommand");
            this.activeMicroscopeManager = activeMicroscopeManager;
            this.UpdateState();

            // Keeps CanValidate in step with the error count; detached again in OnDispose.
            this.errors.CollectionChanged += this.Errors_CollectionChanged;
        }

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
                this.errors.CollectionChanged -= this.Errors_CollectionChanged;

            base.OnDispose(disposing);
        }
        #endregion // Constructors

        #region Event Handlers
        /// <summary>
        /// Result is set before closing so the code that opened the dialog sees OK.
        /// </summary>
        private void OkPressed()
        {
            this.Result = MessageDialog.Result.OK;
            this.Close();
        }
        #endregion // Event Handlers

        #region Methods
        /// <summary>
        /// Each value is shown only when the manager exists and supplies it: focus needs the
        /// manager to implement IMicroscopeFocus, and each stage axis needs a non-null value.
        /// Otherwise the value is hidden and reset to Empty so no earlier reading remains.
        /// </summary>
        private void UpdateState()
        {
            //Focus
            if (this.activeMicroscopeManager != null && this.activeMicroscopeManager is IMicroscopeFocus)
            {
                this.FocusVisible = true;
                // ToRendarioType converts the manager's values into the Length and Angle types
                // these properties hold.
                this.Focus = ((IMicroscopeFocus)this.activeMicroscopeManager).GetCurrentFocus().ToRendarioType();
            }
            else
            {
                this.FocusVisible = false;
                this.Focus = Rendario.Types.Length.Empty;
            }

            //OriginZ
            if (this.activeMicroscopeManager != null && this.activeMicroscopeManager.CurrentStagePosition.Z != null)
            {
                this.OriginZ = this.activeMicroscopeManager.CurrentStagePosition.Z.Value.ToRendarioType();
                this.OriginZVisible = true;
            }
            else
            {
                this.OriginZVisible = false;
                this.OriginZ = Rendario.Types.Length.Empty;
            }

            //OriginAT
            if (this.activeMicroscopeManager != null && this.activeMicroscopeManager.CurrentStagePosition.AT != null)
            {
                this.OriginAT = this.activeMicroscopeManager.CurrentStagePosition.AT.Value.ToRendarioType();
                this.OriginATVisible = true;
            }
            else
            {
                this.OriginATVisible = false;
                this.OriginAT = Rendario.Types.Angle.Empty;
            }

            //OriginBT
            if (this.activeMicroscopeManager != null && this.activeMicroscopeManager.CurrentStagePosition.BT != null)
            {
                this.OriginBT = this.activeMicroscopeManager.CurrentStagePosition.BT.Value.ToRendarioType();
                this.OriginBTVisible = true;
            }
            else
            {
                this.OriginBTVisible = false;
                this.OriginBT = Rendario.Types.Angle.Empty;
            }
        }
        #endregion // Methods

        #region Observable Properties
        private string dialogTitle = string.Empty;
        public string DialogTitle
        {
            get { return this.dialogTitle; }
            set
            {
                if (dialogTitle != value)
                {
                    this.dialogTitle = value;
                    this.OnPropertyChanged("DialogTitle");
                }
            }
        }

        /// <summary>
        /// Each edit drops any earlier Name error and revalidates, so errors holds at most one
        /// entry for Name. The error is stored before OnPropertyChanged so a binding that reads the
        /// indexer on the notification sees the new state.
        /// </summary>
        private string name = string.Empty;
        public string Name
        {
            get { return this.name; }
            set
            {
                if (name != value)
                {
                    this.name = value;

                    if (this.errors.ContainsKey("Name"))
                        this.errors.Remove("Name");

                    string error;
                    if (FileNameHelper.IsInvalid(this.name, "Name", out error))
                        this.errors.Add("Name", error);

                    this.OnPropertyChanged("Name");
                    this.OKCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// True when at least one visible value is ticked; a value that is ticked but hidden does
        /// not count.
        /// </summary>
        public bool SomethingChecked
        {
            get
            {
                return (this.FocusVisible && this.FocusChecked)
                || (this.OriginZVisible && this.OriginZChecked)
                || (this.OriginATVisible && this.OriginATChecked)
                || (this.OriginBTVisible && this.OriginBTChecked);
            }
        }

        private bool focusVisible;
        public bool FocusVisible
        {
            get { return this.focusVisible; }
            set
            {
                if (focusVisible != value)
                {
                    this.focusVisible = value;
                    this.OnPropertyChanged("FocusVisible");
                }
            }
        }

        private Rendario.Types.Length focus;
        public Rendario.Types.Length Focus
        {
            get { return this.focus; }
            set
            {
                if (focus != value)
                {
                    this.focus = value;
                    this.OnPropertyChanged("Focus");
                }
            }
        }

        /// <summary>
        /// Each Checked flag starts false, so nothing is included until the user ticks it.
        /// </summary>
        private bool focusChecked = false;
        public bool FocusChecked
        {
            get { return this.focusChecked; }
            set
            {
                if (this.focusChecked != value)
                {
                    this.focusChecked = value;
                    this.OnPropertyChanged("FocusChecked");
                }
            }
        }

        private bool originZVisible;
        public bool OriginZVisible
        {
            get { return this.originZVisible; }
            set
            {
                if (originZVisible != value)
                {
                    this.originZVisible = value;
                    this.OnPropertyChanged("OriginZVisible");
                }
            }
        }

        private Rendario.Types.Length originZ;
        public Rendario.Types.Length OriginZ
        {
            get { return this.originZ; }
            set
            {
                if (this.originZ != value)
                {
                    this.originZ = value;
                    this.OnPropertyChanged("OriginZ");
                }
            }
        }

        private bool originZChecked = false;
        public bool OriginZChecked
        {
            get { return this.originZChecked; }
            set
            {
                if (this.originZChecked != value)
                {
                    this.originZChecked = value;
                    this.OnPropertyChanged("OriginZChecked");
                }
            }
        }

        private bool originATVisible;
        public bool OriginATVisible
        {
            get { return this.originATVisible; }
            set
            {
                if (originATVisible != value)
                {
                    this.originATVisible = value;
                    this.OnPropertyChanged("OriginATVisible");
                }
            }
        }

        private Rendario.Types.Angle originAT;
        public Rendario.Types.Angle OriginAT
        {
            get { return this.originAT; }
            set
            {
                if (originAT != value)
                {
                    this.originAT = value;
                    this.OnPropertyChanged("OriginAT");
                }
            }
        }

        private bool originATChecked = false;
        public bool OriginATChecked
        {
            get { return this.originATChecked; }
            set
            {
                if (this.originATChecked != value)
                {
                    this.originATChecked = value;
                    this.OnPropertyChanged("OriginATChecked");
                }
            }
        }

        private bool originBTVisible;
        public bool OriginBTVisible
        {
            get { return this.originBTVisible; }
            set
            {
                if (originBTVisible != value)
                {
                    this.originBTVisible = value;
                    this.OnPropertyChanged("OriginBTVisible");
                }
            }
        }

        private Rendario.Types.Angle originBT;
        public Rendario.Types.Angle OriginBT
        {
            get { return this.originBT; }
            set
            {
                if (originBT != value)
                {
                    this.originBT = value;
                    this.OnPropertyChanged("OriginBT");
                }
            }
        }

        private bool originBTChecked = false;
        public bool OriginBTChecked
        {
            get { return this.originBTChecked; }
            set
            {
                if (this.originBTChecked != value)
                {
                    this.originBTChecked = value;
                    this.OnPropertyChanged("OriginBTChecked");
                }
            }
        }

        /// <summary>
        /// Observable mirror of the error state, updated from the errors collection's change events
        /// rather than computed on demand.
        /// </summary>
        private bool canValidate = true;
        public bool CanValidate
        {
            get { return this.canValidate; }
            set
            {
                if (this.canValidate != value)
                {
                    this.canValidate = value;
                    this.OnPropertyChanged("CanValidate");
                }
            }
        }

        /// <summary>
        /// Only the Name setter adds errors, so this reflects whether the current name passed
        /// FileNameHelper's check.
        /// </summary>
        private bool IsOkEnabled
        {
            get
            {
                return this.errors.Count == 0;
            }
        }
        #endregion // Observable Properties

        #region Fields
        private IMicroscopeManager activeMicroscopeManager;
        /// <summary>
        /// Keyed by property name with the error text as value; readonly so the constructor's
        /// subscription stays on the same instance.
        /// </summary>
        private readonly ObservableDictionary<string, string> errors = new ObservableDictionary<string, string>();
        #endregion // Fields

        #region IDataErrorInfo Members

        /// <summary>
        /// Get-only and never assigned, so it stays null; per-property messages come from the
        /// indexer.
        /// </summary>
        public string Error { get; }

        /// <summary>
        /// Returns null for a property without an error, which IDataErrorInfo treats as valid.
        /// </summary>
        public string this[string propertyName]
        {
            get
            {
                if (!this.errors.ContainsKey(propertyName))
                    return null;

                return this.errors[propertyName];
            }
        }
        #endregion // IDataErrorInfo Members

        #region Private Methods
        private void Errors_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.CanValidate = this.errors.Count == 0;
        }
        #endregion // Private Methods
    }
}
