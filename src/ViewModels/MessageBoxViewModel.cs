namespace Maps.UI.ViewModels
{
    using System.Collections.ObjectModel;
    using Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
    using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;

    /// <summary>
    /// Model of a message box in UI
    /// </summary>
    public class MessageBoxViewModel: ViewModelBase
    {
        /// <summary>
        /// Only one icon opacity is 1 at a time. Custom also requires a non-empty
        /// CustomImageSource.
        /// </summary>
        private MessageDialog.ButtonPreset buttons;

        /// <summary>
        /// Create an instance of MessageBoxViewModel
        /// </summary>
        public MessageBoxViewModel()
        {
            this.NotAgain = false;
            this.ShowNotAgain = false;
            this.Image = MessageDialog.DialogIcon.None;
            this.CustomImageSource = null;
            this.ButtonsCollection = new ObservableCollection<MessageBoxViewButton>();
            // Closing without a click reports Cancel with an empty title.
            this.DialogResult = MessageDialog.Result.Cancel;
            this.ResultTitle = string.Empty;

            //This must be last.
            this.Buttons = MessageDialog.ButtonPreset.None;
        }

        public string Text { get; set; }
        public bool ShowNotAgain { get; set; }
        public bool NotAgain { get; set; }
        public MessageDialog.Result DialogResult { get; private set; }
        public string ResultTitle { get; private set; }

        public bool IsInfo()
        {
            return this.Image == MessageDialog.DialogIcon.Information;
        }

        private bool IsQuestion()
        {
            return this.Image == MessageDialog.DialogIcon.Question;
        }

        public bool IsWarning()
        {
            return this.Image == MessageDialog.DialogIcon.Warning;
        }

        public bool IsError()
        {
            return this.Image == MessageDialog.DialogIcon.Error;
        }

        /// <summary>
        /// A Custom icon without a source shows nothing, because every opacity is 0.
        /// </summary>
        public bool IsCustom()
        {
            return this.Image == MessageDialog.DialogIcon.Custom && !string.IsNullOrEmpty(this.CustomImageSource);
        }

        public MessageDialog.DialogIcon Image { get; set; }

        public string CustomImageSource { get; set; }

        public double InfoIconOpacity
        {
            get
            {
                return this.IsInfo() ? 1.0 : 0.0;
            }
        }

        public double QuestionIconOpacity
        {
            get
            {
                return this.IsQuestion() ? 1.0 : 0.0;
            }
        }

        public double WarningIconOpacity
        {
            get
            {
                return this.IsWarning() ? 1.0 : 0.0;
            }
        }

        public double ErrorIconOpacity
        {
            get
            {
                return this.IsError() ? 1.0 : 0.0;
            }
        }

        public double CustomIconOpacity
        {
            get
            {
                return this.IsCustom() ? 1.0 : 0.0;
            }
        }

        public MessageDialog.ButtonPreset Buttons
        {
            get
            {
                return this.buttons;
            }

            set
            {
                // Setting a preset discards every existing button, including ones added with
                // AddCustomButton, so custom buttons must be added after this.
                this.ButtonsCollection.Clear();

                // Presets without buttons of their own fall back to a single OK button
                switch (value)
                {
                    // The Cancel preset shows OK and Cancel, not Cancel alone.
                    case MessageDialog.ButtonPreset.Cancel:
                        this.ButtonsCollection.Add(new MessageBoxViewButton("OK", MessageDialog.Result.OK) { IsDefault = true });
                        this.ButtonsCollection.Add(new MessageBoxViewButton("Cancel", MessageDialog.Result.Cancel) { IsCancel = true });
                        break;
                    case MessageDialog.ButtonPreset.YesNo:
                        this.ButtonsCollection.Add(new MessageBoxViewButton("Yes", MessageDialog.Result.Yes) { IsDefault = true });
                        this.ButtonsCollection.Add(new MessageBoxViewButton("No", MessageDialog.Result.No) { IsCancel = true });
                        break;
                    case MessageDialog.ButtonPreset.YesNoCancel:
                        this.ButtonsCollection.Add(new MessageBoxViewButton("Yes", MessageDialog.Result.Yes) { IsDefault = true });
                        // In YesNoCancel, Escape maps to Cancel.
                        this.ButtonsCollection.Add(new MessageBoxViewButton("No", MessageDialog.Result.No));
                        this.ButtonsCollection.Add(new MessageBoxViewButton("Cancel", MessageDialog.Result.Cancel) { IsCancel = true });
                        break;
                    // Custom and NoButtons leave the list empty for AddCustomButton to fill.
                    case MessageDialog.ButtonPreset.Custom:
                    case MessageDialog.ButtonPreset.NoButtons:
                        break;
                    default:
                        this.ButtonsCollection.Add(new MessageBoxViewButton("OK", MessageDialog.Result.OK) { IsDefault = true });
                        break;
                }

                this.buttons = value;
            }
        }

        /// <summary>
        /// Add a custom button to the dialog to return a extra user defined reason for the how the message box closed
        /// </summary>
        /// <param name="buttonTitle">Title text to display on the button</param>
        /// <param name="buttonDialogResult">returned result as LoadedIn Result if the user clicks this button</param>
        /// <param name="isDefault">Is this the default button</param>
        /// <param name="isCancel">Is this a cancel button for the user</param>
        public void AddCustomButton(string buttonTitle, MessageDialog.Result buttonDialogResult, bool isDefault, bool isCancel)
        {
            this.AddCustomButton(new MessageBoxViewButton(buttonTitle, buttonDialogResult) { IsDefault = isDefault, IsCancel = isCancel });
        }

        /// <summary>
        /// Add a custom button directly from a message box button object
        /// </summary>
        /// <param name="customButton">Custom message box button with all initialisation already done</param>
        public void AddCustomButton(MessageBoxViewButton customButton)
        {
            this.ButtonsCollection.Add(customButton);
        }

        public ObservableCollection<MessageBoxViewButton> ButtonsCollection { get; private set; }

        /// <summary>
        /// Buttons are matched by title and the first match wins, so duplicate titles cannot give
        /// different results. An unknown title leaves the result unchanged.
        /// </summary>
        public void ButtonClicked(string buttonTitle)
        {
            foreach (var button in this.ButtonsCollection)
            {
                if (button.Title == buttonTitle)
                {
                    this.DialogResult = button.DialogResult;
                    this.ResultTitle = button.Title;
                    return;
                }
            }
        }
    }
}
