namespace Maps.UI.ViewModels
{
    /// <summary>
    /// Actions to take in the event that the user is attempting to load or import a project 
    /// that is already present in user history
    /// </summary>
    public enum DuplicateProjectSolution
    {
        /// <summary>
        /// None is the default value, so an unset field reads as None instead of one of the real
        /// actions.
        /// </summary>
        None,
        DoNothing,
        LoadNormally,
        ImportCopy,
        UpdateHistory,
        ImportAsNew,
    };
}
