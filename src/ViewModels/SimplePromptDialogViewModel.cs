/*
 * Backs a text prompt dialog whose OK button follows validation through IDataErrorInfo. Any
 * property change other than IsOkEnabled reruns validation via Error, and IsOkEnabled becomes true
 * only when that returns null or whitespace. While ValidateAsFilename is set, validation checks
 * EnteredText as a file name through FileNameHelper, and derived classes may override Validate.
 */
using System.ComponentModel;
using Rendario.Applications.Common.Utils;
using Maps.Common.Types;
using Maps.Plugins.ViewModels;

namespace Maps.UI.ViewModels
{
    public class SimplePromptDialogViewModel : ViewModelBase, IDataErrorInfo
    {
        private string enteredText;
        private bool isOkEnabled;
        private double width;
        private double height;
        private bool multiline;
        /// <summary>
        /// Validation is on by default; turning it off makes any text acceptable.
        /// </summary>
        private bool validateAsFilename = true;

        public SimplePromptDialogViewModel()
        {
            // Listens to its own notifications so that every setter which changes a value also
            // refreshes IsOkEnabled; until the first change, IsOkEnabled stays false.
            PropertyChanged += SimplePromptDialogViewModel_PropertyChanged;
        }

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                PropertyChanged -= SimplePromptDialogViewModel_PropertyChanged;
            }
            base.OnDispose(disposing);
        }

        private void SimplePromptDialogViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Skipping IsOkEnabled keeps its own notification from rerunning validation.
            if (e.PropertyName != nameof(IsOkEnabled))
            {
                IsOkEnabled = string.IsNullOrWhiteSpace(Error);
            }
        }

        /// <summary>
        /// A null column name asks Validate for the whole object, which here covers EnteredText.
        /// </summary>
        public string Error => this[null];

        public bool IsOkEnabled
        {
            get => isOkEnabled;
            set
            {
                if (isOkEnabled == value)
                {
                    return;
                }

                isOkEnabled = value;
                OnPropertyChanged(nameof(IsOkEnabled));
            }
        }

        public string this[string columnName] => Validate(columnName);

        public string EnteredText
        {
            get => enteredText;
            set
            {
                if (enteredText == value)
                {
                    return;
                }

                enteredText = value;
                OnPropertyChanged(nameof(EnteredText));
            }
        }
        public double Width
        {
            get => width;
            set
            {
                // A change within the helper's tolerance counts as no change and raises nothing.
                if (!Decimal.DoubleEqualsWithDelta(width, value))
                {
                    width = value;
                    OnPropertyChanged(nameof(Width));
                }
            }
        }

        public double Height
        {
            get => height;
            set
            {
                if (!Decimal.DoubleEqualsWithDelta(height, value))
                {
                    height = value;
                    OnPropertyChanged(nameof(Height));
                }
            }
        }

        public bool Multiline
        {
            get => multiline;
            set
            {
                if (multiline != value)
                {
                    multiline = value;
                    OnPropertyChanged(nameof(Multiline));
                }
            }
        }
        public bool ValidateAsFilename
        {
            get => validateAsFilename;
            set
            {
                if (validateAsFilename != value)
                {
                    validateAsFilename = value;
                    OnPropertyChanged(nameof(ValidateAsFilename));
                }
            }
        }

        protected virtual string Validate(string propertyName)
        {
            if (ValidateAsFilename)
            {
                // Runs for whole-object checks and for EnteredText; other properties never report
                // an error here.
                if (string.IsNullOrEmpty(propertyName) || propertyName == nameof(EnteredText))
                {
                    // The helper's message becomes the error for both the per-property and the
                    // whole-object check, with "Entered Name" passed as the field label.
                    if (FileNameHelper.IsInvalid(EnteredText, "Entered Name", out string validationErrorMessage))
                    {
                        return validationErrorMessage;
                    }
                }
            }
            return null;
        }
    }
}
