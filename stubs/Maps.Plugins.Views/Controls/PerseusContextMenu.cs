// Stand-in for the plug-in framework's context menu: a context menu that says when it opens with its items in place.
using System;
using System.Windows;
using System.Windows.Controls;

namespace Maps.Plugins.Views.Controls
{
    public class PerseusContextMenu : ContextMenu
    {
        /// <summary>Raised as the menu opens (while IsOpen is being set to true), after its items are set.</summary>
        public event EventHandler MenuFullyInitialized;

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == IsOpenProperty && (bool)e.NewValue)
            {
                MenuFullyInitialized?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
