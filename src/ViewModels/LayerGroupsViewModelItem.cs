namespace Maps.UI.ViewModels
{
    using System.Collections.ObjectModel;
    using Rendario.Applications.Perseus.Project;
    using Maps.Plugins.DataTypes;

    /// <summary>
    /// Encapsulates data related to a layer group divider (<see cref="LayerGroupsViewModel"/>)
    /// </summary>
    public class LayerGroupsViewModelItem
    {
        private LayerGroupsViewModel mainParent;
        private LayerGroup layerGroup;

        /// <summary>
        /// Constructor for LayerGroupsViewModelItem
        /// </summary>
        /// <param name="mainParent"><see cref="LayerGroupsViewModel"/> which contains this LayerGroupsViewModelItem</param>
        /// <param name="layerGroup"><see cref="LayerGroup"/> represented by this LayerGroupsViewModelItem</param>
        public LayerGroupsViewModelItem(LayerGroupsViewModel mainParent, LayerGroup layerGroup)
        {
            this.mainParent = mainParent;
            this.layerGroup = layerGroup;

            Children = new ObservableCollection<LayerGroupsViewModelItem>();

            // Children are listed in reverse order, the same as the root list. Only child layer
            // groups with Read permission appear, each built recursively with its own nested
            // groups.
            for (var i = layerGroup.Layers.Count - 1; i >= 0; i--)
            {
                if (layerGroup.Layers[i] is LayerGroup childLayerGroup && childLayerGroup.Permissions.HasFlag(LayerPermission.Read))
                {
                    // Every item keeps the same top-level view model as its parent, however deep
                    // the nesting.
                    var childItem = new LayerGroupsViewModelItem(mainParent, childLayerGroup);
                    if (childItem != null)
                    {
                        Children.Add(childItem);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the layer group represented by this LayerGroupsViewModelItem
        /// </summary>
        public LayerGroup LayerGroup => layerGroup;

        /// <summary>
        /// Gets the header of the LayerGroupsViewModelItem
        /// </summary>
        public string Header => layerGroup.DisplayName;

        /// <summary>
        /// Gets the children of the LayerGroupsViewModelItem
        /// </summary>
        public ObservableCollection<LayerGroupsViewModelItem> Children { get; private set; }
    }
}
