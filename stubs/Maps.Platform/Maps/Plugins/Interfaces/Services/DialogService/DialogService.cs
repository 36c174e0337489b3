// Stand-in for the plug-in framework's dialog service: shows a view model that the application has a view for (a
// DataTemplate of its type in the application's resources) in that WPF view, in a window on the application's
// dispatcher that follows the view model until it closes; message boxes, progress, prompts and view models without
// a view are plain WinForms dialogs. It returns the user's answers. Modal dialogs wait for the answer; WinForms
// progress dialogs and other view models without a view get a window on a thread of their own.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Contents;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents;
using Maps.Plugins.Services;
using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs.Buttons;
using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs.MessageDialog.Contents;
using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs.ProgressDialog;
using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents;
using Rendario.Applications.Perseus.Base.Interfaces;
using DirectoryPromptResults = Rendario.Applications.Perseus.Project.DirectoryPromptResults;
using MultipleFilesPromptResults = Rendario.Applications.Perseus.Project.MultipleFilesPromptResults;
using Wpf = System.Windows;
using WpfControls = System.Windows.Controls;

namespace Maps.Plugins.Interfaces.Services.DialogService
{
    public class DialogService : IDialogService
    {
        public Result ShowMessage(string caption, string message, ButtonPreset buttons = ButtonPreset.OK, DialogIcon icon = DialogIcon.None)
        {
            var dialog = new MessageDialogViewModel<ISimpleMessageContentViewModel>(caption, new SimpleMessageContentViewModel(message, icon),
                buttons == ButtonPreset.None ? ButtonPreset.OK : buttons);
            ShowCustomDialog(dialog);
            return dialog.Result;
        }

        public void ShowUnexpectedError(string message, Exception exception, bool eventLog = false)
        {
            if (eventLog)
            {
                Log.Error(message, exception);
            }
            MessageBox.Show(exception == null ? message : message + Environment.NewLine + Environment.NewLine + exception.Message,
                "Unexpected error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public void ShowCustomDialog(object viewModel)
        {
            switch (viewModel)
            {
                case IProgressDialogViewModel<IProgressContentViewModel> progress:
                    RunOnOwnThread(() => new ProgressForm(progress));
                    break;
                case IMessageBoxDialogViewModel<object> messageBox:
                    if (messageBox.Content is ISimpleMessageContentViewModel || !ShowInView(messageBox.Title, messageBox.Content, messageBox, true))
                    {
                        using (var form = new MessageForm(messageBox))
                        {
                            form.ShowDialog();
                        }
                    }
                    break;
                case IDialogViewModel dialog when dialog.IsModal:
                    if (!ShowInView(dialog.Title, dialog, null, true))
                    {
                        using (var form = new ViewModelForm(dialog.Title, dialog))
                        {
                            form.ShowDialog();
                        }
                    }
                    break;
                default:
                    string title = (viewModel as IDialogViewModel)?.Title ?? (viewModel as WindowViewModelBase)?.Title ?? viewModel.GetType().Name;
                    if (!ShowInView(title, viewModel, null, (viewModel as WindowViewModelBase)?.IsModal ?? false))
                    {
                        RunOnOwnThread(() => new ViewModelForm(title, viewModel));
                    }
                    break;
            }
        }

        public void ShowCustomContentDialog(string title, object viewModel, bool translate)
        {
            string text = translate ? Translate(title) : title;
            if (!ShowInView(text, viewModel, null, true))
            {
                using (var form = new ViewModelForm(text, viewModel))
                {
                    form.ShowDialog();
                }
            }
        }

        public IWaitingDialog ShowWaitingDialog(string title, string message)
        {
            var dialog = new ProgressDialogViewModel(title, message) { IsCancelVisible = false };
            dialog.ShowDialog();
            return dialog;
        }

        public StringPromptResults PromptForString(string title, string prompt, string defaultValue = "", bool translate = false)
        {
            using (var form = new Form { Text = translate ? Translate(title) : title, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, StartPosition = FormStartPosition.CenterScreen, ClientSize = new Size(360, 110) })
            {
                var label = new Label { Text = translate ? Translate(prompt) : prompt, Location = new Point(12, 12), AutoSize = true };
                var textBox = new TextBox { Text = defaultValue, Location = new Point(12, 36), Width = 336 };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(192, 72) };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(273, 72) };
                form.Controls.AddRange(new Control[] { label, textBox, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                return form.ShowDialog() == DialogResult.OK
                    ? new StringPromptResults(Result.OK, textBox.Text)
                    : new StringPromptResults(Result.Cancel, defaultValue);
            }
        }

        public ColorPromptResults PromptForColor(object initialColor)
        {
            var initial = (System.Windows.Media.Color)initialColor;
            using (var dialog = new ColorDialog { Color = Color.FromArgb(initial.A, initial.R, initial.G, initial.B), FullOpen = true })
            {
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return new ColorPromptResults(Result.Cancel, initial);
                }
                // The colour dialog has no alpha: the initial one is kept.
                return new ColorPromptResults(Result.OK, System.Windows.Media.Color.FromArgb(initial.A, dialog.Color.R, dialog.Color.G, dialog.Color.B));
            }
        }

        public DirectoryPromptResults PromptForDirectory(string initialPath, string description, bool showNewFolderButton, Environment.SpecialFolder rootFolder)
        {
            using (var dialog = new FolderBrowserDialog { RootFolder = rootFolder, SelectedPath = initialPath, Description = description, ShowNewFolderButton = showNewFolderButton })
            {
                bool ok = dialog.ShowDialog() == DialogResult.OK;
                return new DirectoryPromptResults(ok ? Result.OK : Result.Cancel, ok ? dialog.SelectedPath : initialPath);
            }
        }

        public FilePromptResults PromptForOpenFile(string title = null, string initialDirectory = null, string defaultFileName = null, string filter = null, string defaultExtension = null)
        {
            using (var dialog = new OpenFileDialog { Title = title, InitialDirectory = initialDirectory, FileName = defaultFileName, Filter = filter, DefaultExt = defaultExtension })
            {
                return dialog.ShowDialog() == DialogResult.OK
                    ? new FilePromptResults(Result.OK, dialog.FileName, dialog.FilterIndex)
                    : new FilePromptResults(Result.Cancel, null, 0);
            }
        }

        public MultipleFilesPromptResults PromptForOpenMultipleFiles(string title, string initialDirectory, string defaultFileName, string filter, string defaultExtension)
        {
            using (var dialog = new OpenFileDialog { Title = title, InitialDirectory = initialDirectory, FileName = defaultFileName, Filter = filter, DefaultExt = defaultExtension, Multiselect = true })
            {
                bool ok = dialog.ShowDialog() == DialogResult.OK;
                return new MultipleFilesPromptResults(ok ? Result.OK : Result.Cancel, ok ? dialog.FileNames : new string[0]);
            }
        }

        public FilePromptResults PromptForSaveFile(string title = null, string initialDirectory = null, string defaultFileName = null, string filter = null, string defaultExtension = null, bool overwritePromt = true, int? filterIndex = null)
        {
            using (var dialog = new SaveFileDialog { Title = title, InitialDirectory = initialDirectory, FileName = defaultFileName, Filter = filter, DefaultExt = defaultExtension, OverwritePrompt = overwritePromt })
            {
                if (filterIndex.HasValue)
                {
                    dialog.FilterIndex = filterIndex.Value;
                }
                return dialog.ShowDialog() == DialogResult.OK
                    ? new FilePromptResults(Result.OK, dialog.FileName, dialog.FilterIndex)
                    : new FilePromptResults(Result.Cancel, null, 0);
            }
        }

        private static string Translate(string key)
        {
            return MapsServices.GetService<ITranslationService>()?.Translate(key) ?? key;
        }

        /// <summary>
        /// Shows the view model in the view of the first DataTemplate in the application's resources for its type or a
        /// base type, on the application's dispatcher. A view that is a window is shown with the view model as its
        /// DataContext and follows it itself; any other view goes in a window of its own, above the buttons of the
        /// message box dialog around it. False when there is no application or no template.
        /// </summary>
        private static bool ShowInView(string title, object viewModel, IMessageBoxDialogViewModel<object> messageBox, bool modal)
        {
            Wpf.Application application = Wpf.Application.Current;
            return application != null && application.Dispatcher.Invoke(() => ShowInWindow(application, title, viewModel, messageBox, modal));
        }

        private static bool ShowInWindow(Wpf.Application application, string title, object viewModel, IMessageBoxDialogViewModel<object> messageBox, bool modal)
        {
            object view = null;
            for (Type type = viewModel?.GetType(); type != null && view == null; type = type.BaseType)
            {
                view = (application.TryFindResource(new Wpf.DataTemplateKey(type)) as Wpf.DataTemplate)?.LoadContent();
            }
            if (!(view is Wpf.FrameworkElement element))
            {
                return false;
            }
            element.DataContext = viewModel;
            if (!(view is Wpf.Window window))
            {
                var content = new WpfControls.DockPanel();
                if (messageBox != null)
                {
                    var buttonRow = new WpfControls.StackPanel { Orientation = WpfControls.Orientation.Horizontal, HorizontalAlignment = Wpf.HorizontalAlignment.Right };
                    foreach (ButtonViewModel buttonViewModel in messageBox.Buttons)
                    {
                        var button = new WpfControls.Button { Content = buttonViewModel.Text, Command = buttonViewModel.Command, IsDefault = buttonViewModel.IsDefault, IsCancel = buttonViewModel.IsCancel, ToolTip = buttonViewModel.ToolTip, MinWidth = 75, Margin = new Wpf.Thickness(5) };
                        button.SetBinding(Wpf.UIElement.IsEnabledProperty, new Wpf.Data.Binding(nameof(ButtonViewModel.IsEnabled)) { Source = buttonViewModel });
                        buttonRow.Children.Add(button);
                    }
                    WpfControls.DockPanel.SetDock(buttonRow, WpfControls.Dock.Bottom);
                    content.Children.Add(buttonRow);
                }
                content.Children.Add(element);
                window = new Wpf.Window { Title = title, Content = content, SizeToContent = Wpf.SizeToContent.WidthAndHeight, WindowStartupLocation = Wpf.WindowStartupLocation.CenterScreen };
                FollowViewModel(window, messageBox ?? viewModel);
            }
            if (application.MainWindow != null && application.MainWindow != window && application.MainWindow.IsVisible)
            {
                window.Owner = application.MainWindow;
            }
            if (viewModel is FullscreenWindowViewModel fullscreen && fullscreen.Screen != null)
            {
                window.WindowStyle = Wpf.WindowStyle.None;
                window.WindowStartupLocation = Wpf.WindowStartupLocation.Manual;
                window.Left = fullscreen.Screen.Bounds.Left;
                window.Top = fullscreen.Screen.Bounds.Top;
                window.WindowState = Wpf.WindowState.Maximized;
            }
            if (modal)
            {
                window.ShowDialog();
            }
            else
            {
                window.Show();
            }
            return true;
        }

        /// <summary>
        /// The window closes when its view model closes (a dialog's Closed, a window view model's or another
        /// IClosing's Closing). Closing the window closes the view model: a dialog answers Cancel, a window view model
        /// closes unless it does not allow it, and is told it is closed once the window is.
        /// </summary>
        private static void FollowViewModel(Wpf.Window window, object viewModel)
        {
            var dialog = viewModel as IDialogViewModel;
            var windowViewModel = viewModel as WindowViewModelBase;
            var closing = viewModel as IClosing;
            bool windowClosing = false;
            EventHandler viewModelClosed = (s, e) => window.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!windowClosing)
                {
                    window.Close();
                }
            }));
            if (dialog != null)
            {
                dialog.Closed += viewModelClosed;
            }
            else if (windowViewModel != null)
            {
                windowViewModel.Closing += viewModelClosed;
            }
            else if (closing != null)
            {
                closing.Closing += viewModelClosed;
            }
            window.Closing += (s, e) =>
            {
                if (dialog != null && !dialog.IsClosed)
                {
                    dialog.Result = Result.Cancel;
                    dialog.Close();
                    e.Cancel = !dialog.IsClosed;
                }
                else if (windowViewModel != null && !windowViewModel.IsClosing)
                {
                    e.Cancel = !windowViewModel.AllowClosing;
                    if (!e.Cancel)
                    {
                        windowViewModel.Close();
                    }
                }
                windowClosing = !e.Cancel;
            };
            window.Closed += (s, e) =>
            {
                if (dialog != null)
                {
                    dialog.Closed -= viewModelClosed;
                }
                else if (windowViewModel != null)
                {
                    windowViewModel.Closing -= viewModelClosed;
                    windowViewModel.SetClosed();
                }
                else if (closing != null)
                {
                    closing.Closing -= viewModelClosed;
                }
            };
        }

        private static void RunOnOwnThread(Func<Form> createForm)
        {
            var thread = new Thread(() => Application.Run(createForm())) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        private static Icon ToSystemIcon(DialogIcon icon)
        {
            switch (icon)
            {
                case DialogIcon.Information: return SystemIcons.Information;
                case DialogIcon.Question: return SystemIcons.Question;
                case DialogIcon.Warning: return SystemIcons.Warning;
                case DialogIcon.Error: return SystemIcons.Error;
                default: return null;
            }
        }

        /// <summary>
        /// A message box, or a custom content dialog whose content has no view: its text (or content) above a row of
        /// its buttons.
        /// </summary>
        private class MessageForm : Form
        {
            private readonly IMessageBoxDialogViewModel<object> dialog;

            public MessageForm(IMessageBoxDialogViewModel<object> dialog)
            {
                this.dialog = dialog;
                Text = dialog.Title;
                StartPosition = FormStartPosition.CenterScreen;
                MinimizeBox = false;
                MaximizeBox = false;
                AutoSize = true;
                AutoSizeMode = AutoSizeMode.GrowAndShrink;
                var layout = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(12) };
                if (dialog.Content is ISimpleMessageContentViewModel message)
                {
                    var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
                    Icon icon = ToSystemIcon(message.Icon);
                    if (icon != null)
                    {
                        row.Controls.Add(new PictureBox { Image = icon.ToBitmap(), Size = icon.Size });
                    }
                    row.Controls.Add(new Label { Text = message.Message, AutoSize = true, MaximumSize = new Size(520, 0) });
                    layout.Controls.Add(row);
                }
                else if (dialog.Content != null)
                {
                    layout.Controls.Add(new PropertyGrid { SelectedObject = dialog.Content, Size = new Size(460, 320) });
                }
                var buttonRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Right, FlowDirection = FlowDirection.RightToLeft };
                var toolTip = new ToolTip();
                foreach (ButtonViewModel buttonViewModel in dialog.Buttons.Reverse())
                {
                    var button = new Button { Text = buttonViewModel.Text, AutoSize = true };
                    toolTip.SetToolTip(button, buttonViewModel.ToolTip);
                    button.Enabled = buttonViewModel.IsEnabled && buttonViewModel.Command.CanExecute(null);
                    buttonViewModel.Command.CanExecuteChanged += (s, e) => OnUiThread(() => button.Enabled = buttonViewModel.IsEnabled && buttonViewModel.Command.CanExecute(null));
                    button.Click += (s, e) => buttonViewModel.Press();
                    buttonRow.Controls.Add(button);
                    if (buttonViewModel.IsDefault && AcceptButton == null)
                    {
                        AcceptButton = button;
                    }
                }
                layout.Controls.Add(buttonRow);
                Controls.Add(layout);
                dialog.Closed += Dialog_Closed;
            }

            protected override void OnFormClosing(FormClosingEventArgs e)
            {
                if (!dialog.IsClosed)
                {
                    dialog.Result = Result.Cancel;
                    dialog.Close();
                    e.Cancel = !dialog.IsClosed;
                }
                base.OnFormClosing(e);
            }

            protected override void OnFormClosed(FormClosedEventArgs e)
            {
                dialog.Closed -= Dialog_Closed;
                base.OnFormClosed(e);
            }

            private void Dialog_Closed(object sender, EventArgs e)
            {
                OnUiThread(Close);
            }

            private void OnUiThread(Action action)
            {
                if (IsHandleCreated && InvokeRequired)
                {
                    BeginInvoke(action);
                }
                else if (!IsDisposed)
                {
                    action();
                }
            }
        }

        /// <summary>A progress dialog: it reads its view model a few times a second until the view model closes.</summary>
        private class ProgressForm : Form
        {
            private readonly IProgressDialogViewModel<IProgressContentViewModel> dialog;
            private readonly Label caption = new Label { AutoSize = true, Location = new Point(12, 12) };
            private readonly Label description = new Label { AutoSize = true, Location = new Point(12, 36) };
            private readonly ProgressBar bar = new ProgressBar { Location = new Point(12, 62), Size = new Size(396, 20), MarqueeAnimationSpeed = 30 };
            private readonly Button cancel = new Button { Text = "Cancel", Location = new Point(333, 92) };
            private readonly Button background = new Button { Text = "Send to background", AutoSize = true, Location = new Point(12, 92) };
            private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };

            public ProgressForm(IProgressDialogViewModel<IProgressContentViewModel> dialog)
            {
                this.dialog = dialog;
                ClientSize = new Size(420, 126);
                FormBorderStyle = FormBorderStyle.FixedDialog;
                StartPosition = FormStartPosition.CenterScreen;
                MinimizeBox = false;
                MaximizeBox = false;
                ControlBox = false;
                Controls.AddRange(new Control[] { caption, description, bar, cancel, background });
                var viewModel = dialog as ProgressDialogViewModel;
                cancel.Click += (s, e) => viewModel?.Cancel();
                background.Click += (s, e) => viewModel?.RequestSendToBackground();
                timer.Tick += (s, e) => Follow();
                Follow();
                timer.Start();
            }

            protected override void OnFormClosed(FormClosedEventArgs e)
            {
                timer.Dispose();
                base.OnFormClosed(e);
            }

            private void Follow()
            {
                if (dialog.IsClosed)
                {
                    timer.Stop();
                    Close();
                    return;
                }
                Visible = dialog.IsVisible;
                Text = dialog.Title;
                caption.Text = dialog.Content.Caption;
                description.Text = dialog.Content.Description;
                bool indeterminate = (dialog.Content as ProgressContentViewModel)?.IsIndeterminate ?? false;
                bar.Style = indeterminate ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
                bar.Value = (int)Math.Max(0, Math.Min(100, dialog.Content.Progress));
                cancel.Visible = dialog.IsCancelVisible && dialog is ProgressDialogViewModel;
                background.Visible = dialog.IsSendToBackgroundVisible && dialog is ProgressDialogViewModel;
            }
        }

        /// <summary>
        /// Any other view model without a view: its properties in a property grid and a button for each of its
        /// commands. It closes with a dialog view model that closes.
        /// </summary>
        private class ViewModelForm : Form
        {
            private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };

            public ViewModelForm(string title, object viewModel)
            {
                Text = title;
                StartPosition = FormStartPosition.CenterScreen;
                ClientSize = new Size(480, 400);
                var grid = new PropertyGrid { SelectedObject = viewModel, Dock = DockStyle.Fill };
                var buttonRow = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
                foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(viewModel))
                {
                    if (typeof(System.Windows.Input.ICommand).IsAssignableFrom(property.PropertyType) && property.GetValue(viewModel) is System.Windows.Input.ICommand command)
                    {
                        var button = new Button { Text = property.Name, AutoSize = true };
                        button.Click += (s, e) =>
                        {
                            if (command.CanExecute(null))
                            {
                                command.Execute(null);
                                grid.Refresh();
                            }
                        };
                        buttonRow.Controls.Add(button);
                    }
                }
                Controls.Add(grid);
                Controls.Add(buttonRow);
                if (viewModel is IDialogViewModel dialog)
                {
                    timer.Tick += (s, e) =>
                    {
                        if (dialog.IsClosed)
                        {
                            timer.Stop();
                            Close();
                        }
                    };
                    FormClosing += (s, e) => dialog.Close();
                    timer.Start();
                }
            }

            protected override void OnFormClosed(FormClosedEventArgs e)
            {
                timer.Dispose();
                base.OnFormClosed(e);
            }
        }
    }
}
