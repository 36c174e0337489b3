/*
 * Holds a settable description of a message dialog: text, caption, icon or custom image source, a
 * button preset or custom buttons, and a time span. DialogResult and NotAgain are settable as
 * well, so the user's answer can travel back in the same instance.
 */
using System;
using System.Collections.Generic;

namespace Maps.UI.ViewModels
{
    public class ShowMessageEventArgs : EventArgs
    {
        #region Fields and Properties

        public string Message { get; set; }
        public string Caption { get; set; }
        public Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.DialogIcon Image { get; set; }
        public string CustomImageSource { get; set; }
        public Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.ButtonPreset Buttons { get; set; }
        public Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Result DialogResult { get; set; }
        public TimeSpan TimeSpan { get; set; }
        public bool ShowNotAgain { get; set; }
        public bool NotAgain { get; set; }
        public IList<MessageBoxViewButton> CustomButtons { get; set; }

        #endregion

        #region c' and d'

        /// <summary>
        /// Leaves every property at its default: null references, a zero TimeSpan and false flags.
        /// </summary>
        public ShowMessageEventArgs()
        {
        }

        #endregion
    }
}
