/*
 * Holds a settable description of a custom dialog: the caption, the WPF control to show, a
 * modeless flag, a Window, a nullable position and size, and whether the dialog can be resized.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Maps.UI.ViewModels
{
    public class ShowCustomDialogEventArgs : EventArgs
    {
        #region Fields and Properties

        public string Caption { get; set; }
        public Control View { get; set; }
        public bool Modeless { get; set; }
        public Window Window { get; set; }
        public Point? Position { get; set; }
        public Size? Size { get; set; }
        public bool IsResizable { get; set; }

        #endregion
    }
}
