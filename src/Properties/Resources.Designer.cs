namespace Maps.UI.Properties
{
    /// <summary>
    /// Strongly typed access to the strings of Resources.resx.
    /// </summary>
    internal static class Resources
    {
        private static global::System.Resources.ResourceManager resourceManager;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceManager == null)
                {
                    resourceManager = new global::System.Resources.ResourceManager("Maps.UI.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceManager;
            }
        }

        internal static global::System.Globalization.CultureInfo Culture { get; set; }

        internal static string CoreWorkflowCreator_CreateLayerAlignmentWorkflow_Select_which_layers_to_perform_alignment_on_by_checking_them_ => ResourceManager.GetString("CoreWorkflowCreator_CreateLayerAlignmentWorkflow_Select_which_layers_to_perform_alignment_on_by_checking_them_", Culture);

        internal static string CoreWorkflowCreator_CreateLayerAlignmentWorkflow_Select_which_layers_to_which_needs_to_be_aligned_by_checking_them_ => ResourceManager.GetString("CoreWorkflowCreator_CreateLayerAlignmentWorkflow_Select_which_layers_to_which_needs_to_be_aligned_by_checking_them_", Culture);

        internal static string LayerAlignmentWorkflow_LayerAlignmentWorkflow_Select_Layers => ResourceManager.GetString("LayerAlignmentWorkflow_LayerAlignmentWorkflow_Select_Layers", Culture);

        internal static string LayerAlignmentWorkflow_LayerAlignmentWorkflow_Select_Layers_to_align_to => ResourceManager.GetString("LayerAlignmentWorkflow_LayerAlignmentWorkflow_Select_Layers_to_align_to", Culture);

        internal static string TileLayerViewModel_MarkAsDone_ConfirmMessage => ResourceManager.GetString("TileLayerViewModel_MarkAsDone_ConfirmMessage", Culture);

        internal static string TileLayerViewModel_MarkAsDone_Title => ResourceManager.GetString("TileLayerViewModel_MarkAsDone_Title", Culture);
    }
}
