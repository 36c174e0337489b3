// Stand-in for the plug-in framework's message that asks the layer tree to lay itself out again.
namespace Maps.Common.EventAggregatorTypes
{
    public class UpdateLayerTreeLayout
    {
    }
}
