// Stand-in for the licensing library's licensed features; each carries the description shown in the settings.
using System.ComponentModel;

namespace Maps.Licensing.Interfaces
{
    public enum LicenseOptionName
    {
        [Description("Annotation")]
        Annotation,
        [Description("Annotation creation")]
        AnnotationCreation,
        [Description("Clone from microscopy tile set")]
        CloneFromMicroscopyTileSet,
        [Description("Color correlation")]
        ColorCorrelation,
        [Description("Feature license")]
        FeatureLicense,
        [Description("Full option")]
        FullOption,
        [Description("Hardware")]
        Hardware,
        [Description("Holder manager")]
        HolderManager,
        [Description("Import license")]
        ImportLicense,
        [Description("Internal extension")]
        InternalExtension,
        [Description("Layer alignment")]
        LayerAlignment,
        [Description("Layer areas of interest")]
        LayerAreaOfInterests,
        [Description("Measurement tools")]
        MeasureMentTools,
        [Description("Measuring tool")]
        MeasuringTool,
        [Description("Multi-layer stitching")]
        MultiLayerStitching,
        [Description("Navigation camera")]
        Navcam,
        [Description("Offline analysis")]
        OfflineAnalysis,
        [Description("Montage validation")]
        ProMontageValidation,
        [Description("Registration")]
        Registration,
        [Description("Save to project")]
        SaveToProject,
        [Description("Scan extract")]
        ScanExtract,
        [Description("Semi-automated home image capture")]
        SemiAutomatedHomeImageCapture,
        [Description("Single tile option")]
        SingleTileOption,
        [Description("Stitch export")]
        StitchExport,
        [Description("Stitching")]
        Stitching,
        [Description("Stitching alignment")]
        StitchingAlignment,
        [Description("Stitching quantification")]
        StitchingQuantification,
        [Description("UI edit")]
        UiEdit,
        [Description("Viewer drawing")]
        ViewerDrawing,
        [Description("Viewer image save")]
        ViewerImageSave
    }
}
