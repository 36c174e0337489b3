// Stand-in for the plug-in framework's choice of image importer to try first.
namespace Maps.Common.EventAggregatorTypes
{
    public enum ImporterType
    {
        None,
        FEI,
        XLIF,
        SingleImage,
        TileSet,
    }
}
