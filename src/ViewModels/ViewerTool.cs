namespace Maps.UI.ViewModels
{
    /// <summary>
    /// The enum values are declared without explicit numbers, so their order sets their values; add
    /// new tools at the end if values are stored or compared.
    /// </summary>
    public enum ViewerTool
    {
        /// <summary>
        /// Reset all tool states to their default and clear selection.
        /// </summary>
        MoveResize,

        Ruler,

        AngleMeasurement,

        AddTileSet,

        StampTileSet,

        ZoomToSelection,

        AddAoi,

        SaveImage,

        StitchSelection,

        FreeHandAreaSelect,

        FreeHandSelect,

        LineSelect,

        AddCircularTileSet,

        AlignWorkflowLayer,

        GetImage,

        GetStageRegion,

        SelectPoint,

        Line,

        None,
    }
}
