/*
 * Shows a modal text prompt whose input box is sized and configured from the
 * SimplePromptDialogViewModel in DataContext, and closes with a true dialog result when the button
 * is clicked. Sizing, keyboard focus and select-all run after loading, queued on the dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Input;
using WpfTranslationLibrary;
using Maps.UI.ViewModels;

namespace Maps.UI.Views
{
    /// <summary>
    /// Interaction logic for SimplePromptDialog.xaml
    /// </summary>
    public partial class SimplePromptDialog : TranslationWindowBase
    {
        /// <summary>
        /// Backing store for PromptText, defaulting to an empty string rather than null.
        /// </summary>
        public static readonly DependencyProperty PromptTextProperty =
            DependencyProperty.Register("PromptText", typeof(string), typeof(SimplePromptDialog), new UIPropertyMetadata(string.Empty));

        public SimplePromptDialog()
        {
            InitializeComponent();
        }

        public void InitializeSizes()
        {
            // DataContext must already hold a SimplePromptDialogViewModel; otherwise the as-cast
            // gives null and reading Width throws.
            SimplePromptDialogViewModel vm = DataContext as SimplePromptDialogViewModel;
            if (vm.Width > 0)
            {
                InputTextBox.Width = vm.Width;
            }
            else
            {
                // A Width of zero or less falls back to 300, so Width 0 gives a 300-wide box,
                // while a non-positive Height leaves the height unchanged.
                InputTextBox.Width = 300;
            }
            if (vm.Height > 0)
            {
                InputTextBox.Height = vm.Height;
            }
            if(vm.Multiline)
            {
                // Multiline lets Return insert line breaks, wraps long lines and shows a vertical
                // scrollbar only when the text overflows.
                InputTextBox.AcceptsReturn = true;
                InputTextBox.TextWrapping = TextWrapping.Wrap;
                InputTextBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            }
        }

        public string PromptText
        {
            get { return (string) GetValue(PromptTextProperty); }
            set { SetValue(PromptTextProperty, value); }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to true closes a window opened with ShowDialog and makes that
            // call return true.
            this.DialogResult = true;
        }

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// Layout must be complete for select all to work
			Dispatcher.Invoke((Action) (() =>
			{
				InitializeSizes();
				Keyboard.Focus(this.InputTextBox);
				this.InputTextBox.SelectAll();
			}), DispatcherPriority.Input);
		}

		/// <summary>
		/// Automatically centers the window once the height and width have been applied
		/// </summary>
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			this.CenterWindow();
		}
	}
}
