// Stand-in for the plug-in framework's message box dialog view model: a content with a row of buttons. Its
// Ok/Yes/No/Cancel commands record that answer and close the dialog; a dialog closed otherwise answers Cancel.
// A button added with the command of a preset button takes that button's place.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Contents;
using Maps.Plugins.ViewModels;
using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs.Buttons;

namespace Maps.Plugins.Views.Services.DialogFactoryService.Dialogs.MessageDialog
{
    public class MessageDialogViewModel<T> : DialogViewModel, IMessageBoxDialogViewModel<T>
    {
        protected readonly ITranslationService translationService = MapsServices.GetService<ITranslationService>();

        private readonly ButtonCollection buttons = new ButtonCollection();
        private readonly List<IMapsCommand> commandsToRefresh = new List<IMapsCommand>();
        private readonly IMapsCommand button1Command;
        private T content;

        public MessageDialogViewModel()
        {
            OkCommand = new MapsCommand(_ => Answer(Result.OK), "OkCommand", false);
            YesCommand = new MapsCommand(_ => Answer(Result.Yes), "YesCommand", false);
            NoCommand = new MapsCommand(_ => Answer(Result.No), "NoCommand", false);
            CancelCommand = new MapsCommand(_ => Answer(Result.Cancel), "CancelCommand", false);
            button1Command = new MapsCommand(_ => Answer(Result.Button1), "Button1Command", false);
        }

        public MessageDialogViewModel(string title, T content, ButtonPreset buttons)
            : this()
        {
            Title = title;
            Content = content;
            SetButtonPreset(buttons);
        }

        /// <summary>The content; a content that is itself a dialog closes this dialog when it closes.</summary>
        public T Content
        {
            get => content;
            protected set
            {
                if (content is INotifyPropertyChanged oldContent)
                {
                    oldContent.PropertyChanged -= Content_PropertyChanged;
                }
                if (content is IDialogViewModel oldDialog)
                {
                    oldDialog.Closed -= Content_Closed;
                }
                content = value;
                if (content is INotifyPropertyChanged newContent)
                {
                    newContent.PropertyChanged += Content_PropertyChanged;
                }
                if (content is IDialogViewModel newDialog)
                {
                    newDialog.Closed += Content_Closed;
                }
                OnPropertyChanged(nameof(Content));
            }
        }

        public ObservableCollection<ButtonViewModel> Buttons => buttons;

        public IMapsCommand OkCommand { get; }

        public IMapsCommand YesCommand { get; }

        public IMapsCommand NoCommand { get; }

        public IMapsCommand CancelCommand { get; }

        /// <summary>Replaces the buttons by those of the preset.</summary>
        public void SetButtonPreset(ButtonPreset preset)
        {
            buttons.Clear();
            switch (preset)
            {
                case ButtonPreset.OK:
                    AddPresetButton("OK", OkCommand, true, false);
                    break;
                case ButtonPreset.OKCancel:
                case ButtonPreset.Cancel:
                    AddPresetButton("OK", OkCommand, true, false);
                    AddPresetButton("Cancel", CancelCommand, false, true);
                    break;
                case ButtonPreset.CancelAndOk:
                    AddPresetButton("Cancel", CancelCommand, false, true);
                    AddPresetButton("OK", OkCommand, true, false);
                    break;
                case ButtonPreset.YesNo:
                    AddPresetButton("Yes", YesCommand, true, false);
                    AddPresetButton("No", NoCommand, false, true);
                    break;
                case ButtonPreset.YesNoCancel:
                case ButtonPreset.YesNoOpenInViewerCancel:
                    AddPresetButton("Yes", YesCommand, true, false);
                    AddPresetButton("No", NoCommand, false, false);
                    AddPresetButton("Cancel", CancelCommand, false, true);
                    break;
                case ButtonPreset.Close:
                    AddPresetButton("Close", CancelCommand, true, true);
                    break;
                case ButtonPreset.Cancel0Button2:
                    AddPresetButton("Button1", button1Command, true, false);
                    AddPresetButton("Cancel", CancelCommand, false, true);
                    break;
            }
        }

        public void AddCustomButton(string text, ICommand command, bool isDefault = false, bool isCancel = false, bool updateCanExecuteOnParentChange = true, string tooltip = null, string identifier = null)
        {
            if (updateCanExecuteOnParentChange && command is IMapsCommand mapsCommand)
            {
                commandsToRefresh.Add(mapsCommand);
            }
            Buttons.Add(new ButtonViewModel(command) { Text = text, IsDefault = isDefault, IsCancel = isCancel, ToolTip = tooltip, AutomationId = identifier });
        }

        public void AddCustomButton(string text, ICommand command, string tooltip, string identificationSuffix, bool synchronousExecution = false, bool escapePressAction = false, bool isAccentedButton = false)
        {
            // Commands always run synchronously here.
            AddCustomButton(text, command, isAccentedButton, escapePressAction, true, tooltip, identificationSuffix);
        }

        private void AddPresetButton(string text, ICommand command, bool isDefault, bool isCancel)
        {
            buttons.AddPreset(new ButtonViewModel(command) { Text = text, IsDefault = isDefault, IsCancel = isCancel });
        }

        private void Answer(Result result)
        {
            Result = result;
            Close();
        }

        private void Content_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            foreach (IMapsCommand command in commandsToRefresh)
            {
                command.RaiseCanExecuteChanged();
            }
        }

        private void Content_Closed(object sender, EventArgs e)
        {
            Close();
        }

        protected override void OnDispose(bool disposing)
        {
            Content = default(T);
            base.OnDispose(disposing);
        }

        private class ButtonCollection : ObservableCollection<ButtonViewModel>
        {
            private readonly List<ButtonViewModel> presetButtons = new List<ButtonViewModel>();

            public void AddPreset(ButtonViewModel button)
            {
                Add(button);
                presetButtons.Add(button);
            }

            protected override void InsertItem(int index, ButtonViewModel item)
            {
                ButtonViewModel preset = presetButtons.Find(b => b.Command == item.Command);
                if (preset != null)
                {
                    presetButtons.Remove(preset);
                    SetItem(IndexOf(preset), item);
                    return;
                }
                base.InsertItem(index, item);
            }

            protected override void ClearItems()
            {
                presetButtons.Clear();
                base.ClearItems();
            }
        }
    }
}
