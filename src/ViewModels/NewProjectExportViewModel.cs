namespace Maps.UI.ViewModels
{
    /// <summary>
    /// Used by the Layer Export dialog to create a new project.
    /// </summary>
    public class NewProjectExportViewModel : NewProjectViewModel
    {

        /// <summary>
        /// Stored as OpenProjectViewModel so it can be handed back to OnRequestShowOpenProject on
        /// cancel.
        /// </summary>
        private OpenProjectViewModel parentViewModel;

        /// <summary>
        /// Construct the instance
        /// </summary>
        /// <param name="parentViewModel">The worklfow view model that controls the dialogs.</param>
        public NewProjectExportViewModel(LayerExportViewModel parentViewModel)
        {
            this.parentViewModel = parentViewModel;
        }

        /// <summary>
        /// Used to determine if a new project has been created
        /// </summary>
        public bool IsNewProjectCreated { get; set; }

        /// <summary>
        /// Override the base NewProject so we don't call FinishNewProject().
        /// </summary>
        protected override void NewProject()
        {
            // Only marks creation and closes the view; the export dialog reads IsNewProjectCreated
            // afterwards and creates the project itself.
            IsNewProjectCreated = true;
            CloseView();
        }

        /// <summary>
        /// Don't even look at the history when canceling a new project.  Return to this view's parent.
        /// </summary>
        public override void CancelNewProject()
        {
            // IMPORTANT NOTE: Order here very important!
            CloseView();
            // Returns to the parent dialog instead of opening project history as the base cancel
            // does.
            OnRequestShowOpenProject(parentViewModel);
        }
    }
}
