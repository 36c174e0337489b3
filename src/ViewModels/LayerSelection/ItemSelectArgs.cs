using System;

namespace Maps.UI.ViewModels.LayerSelection
{
    /// <summary>
    /// Class for saving arguments for the item select event
    /// </summary>
    public class ItemSelectArgs : EventArgs
    {
        /// <summary>
        /// selected item
        /// </summary>
        public object SelectedItem { get; private set; }

        /// <summary>
        /// Is multiple selection allowed
        /// </summary>
        public bool AllowMultiselect { get; private set; }

        /// <summary>
        /// Constructs a new ItemSelectArgs instance
        /// </summary>
        /// <param name="selectedItem"></param>
        /// <param name="allowMultiselect"></param>
        public ItemSelectArgs(object selectedItem, bool allowMultiselect = true, bool addMode = false, bool rangeMode = false, bool removeDuplicate = true, bool contextMenu = false)
        {
            // By default, multiselect is allowed and duplicates are removed. Add, range and
            // context-menu modes are off.
            this.SelectedItem = selectedItem;
            this.AllowMultiselect = allowMultiselect;
            this.AddMode = addMode;
            this.RangeMode = rangeMode;
            this.RemoveDuplicate = removeDuplicate;
            // These values are fixed at construction, since every setter is private.
            this.ContextMenu = contextMenu;
        }

        /// <summary>
        /// Add mode
        /// </summary>
        public bool AddMode { get; private set; }

        /// <summary>
        /// Range mode
        /// </summary>
        public bool RangeMode { get; private set; }

        /// <summary>
        /// Remove duplicates
        /// </summary>
        public bool RemoveDuplicate { get; private set; }

        /// <summary>
        /// Context menu
        /// </summary>
        public bool ContextMenu { get; private set; }
    }
}
