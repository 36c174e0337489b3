/*
 * Wraps one tab's content view model and reports the validation errors of that content as errors
 * on its own ContentViewModel property. When ContentViewModel is set, the setter unsubscribes from
 * the previous validation body and subscribes to the new content's one, if it has one. Each
 * ErrorsChanged event from that body is re-raised as a ContentViewModel property change, the name
 * both validation rules are keyed on. Disposing the object removes the subscription.
 */
using System.ComponentModel;
using System.Linq;
using Maps.Plugins.Interfaces;
using Maps.Plugins.ViewModels.Validation.Base;

namespace Maps.UI.ViewModels
{
    public class MainTabControlTabItemViewModel : ValidationViewModelBase
    {
        private object contentViewModel;
        /// <summary>
        /// Holds the content control's DataContext only while this object is subscribed to its
        /// ErrorsChanged. While it is null, both rules pass.
        /// </summary>
        private IMapsValidationBody mapsValidationBody;
        private string automationId;

        public string Header { get; set; }

        public string AutomationID
        {
            get => automationId;
            set
            {
                // Setting the same id again raises no change notification.
                if (value == automationId) return;
                automationId = value;
                OnPropertyChanged("AutomationID");
            }
        }

        public object ContentViewModel
        {
            get => contentViewModel;
            set
            {
                // Remove subscription from old
                if (mapsValidationBody != null)
                {
                    // The old body is detached before being replaced, so its events no longer
                    // reach this tab and its handler list no longer holds a reference to this
                    // object.
                    mapsValidationBody.ErrorsChanged -= ValidationContentViewModel_ErrorsChanged;
                    mapsValidationBody = null;
                }

                contentViewModel = value;

                // Check for new validation interfaces
                if (contentViewModel is PluginLayerEditControlViewModel viewModel && viewModel.Control.DataContext is INotifyDataErrorInfo && viewModel.Control.DataContext is IMapsValidationBody)
                {
                    // Subscribe
                    mapsValidationBody = viewModel.Control.DataContext as IMapsValidationBody;
                    // This is only reached when the DataContext implements both interfaces. For
                    // any other content the field stays null.
                    mapsValidationBody.ErrorsChanged += ValidationContentViewModel_ErrorsChanged;
                }

                OnPropertyChanged("ContentViewModel");
            }
        }

        public MainTabControlTabItemViewModel()
        {
            // The two rules split on severity. The first, blocking (registered with false for
            // not blocking), fails while at least one error is blocking. The second, not blocking,
            // fails while all errors are non-blocking. Both give the body's joined error text as
            // the message.
            this.Rules.Add("ContentViewModel", () => string.Join(System.Environment.NewLine, mapsValidationBody?.GetAllErrors()), () => mapsValidationBody == null
                                                                                                                                           || !mapsValidationBody.HasErrors
                                                                                                                                           || mapsValidationBody.GetAllErrors().All(error => error.IsNotBlocking), false);
            // With one blocking and one non-blocking error, the first rule fails and this one
            // passes. With only non-blocking errors, the first passes and this one fails.
            this.Rules.Add("ContentViewModel", () => string.Join(System.Environment.NewLine, mapsValidationBody?.GetAllErrors()), () => mapsValidationBody == null
                                                                                                                                           || !mapsValidationBody.HasErrors
                                                                                                                                           || mapsValidationBody.GetAllErrors().Any(error => !error.IsNotBlocking), true);
        }
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                // dispose managed state (managed objects).
                if (mapsValidationBody != null)
                {
                    // The field is left set here. Only the handler is removed.
                    mapsValidationBody.ErrorsChanged -= ValidationContentViewModel_ErrorsChanged;
                }
            }

            // call dispose on base class
            base.OnDispose(disposing);
        }

        private void ValidationContentViewModel_ErrorsChanged(object sender, DataErrorsChangedEventArgs e)
        {
            // The change is reported under ContentViewModel rather than under the body's own
            // property names.
            OnPropertyChanged("ContentViewModel");
        }
    }
}
