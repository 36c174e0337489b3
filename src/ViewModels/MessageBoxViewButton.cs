/*
 * Describes one button of the message box: its fixed caption and result, plus flags and a tooltip
 * that can still be changed.
 */
namespace Maps.UI.ViewModels
{
    using Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
    using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;

    /// <summary>
    /// Model of a message box button in the MessageBoxDialog
    /// </summary>
    public class MessageBoxViewButton
    {
        /// <summary>
        /// Title and DialogResult are fixed once built. The button starts enabled with no tooltip,
        /// and IsDefault and IsCancel stay false until the caller sets them.
        /// </summary>
        public MessageBoxViewButton(string title, MessageDialog.Result dialogResult)
        {
            this.Title = title;
            this.DialogResult = dialogResult;
            this.IsEnabled = true;
            this.ToolTip = null;
        }

        public string Title { get; private set; }
        public MessageDialog.Result DialogResult { get; private set; }
        public bool IsCancel { get; set; }
        public bool IsDefault { get; set; }
        public bool IsEnabled { get; set; }
        public string ToolTip { get; set; }
    }
}
