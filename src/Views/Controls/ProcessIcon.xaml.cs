/*
 * Options for a process icon: animation order, cell shape and number of loading cells.
 */
namespace Maps.UI.Views.Controls
{
    public enum ProcessIconAnimationOrder
    {
        Default,
        Serpentine,
        Clockwise,
    }

    public enum ProcessIconCellShape
    {
        Rectangle,
        Ellipse,
    }

    /// <summary>
    /// Each value equals its cell count, and each count is a perfect square.
    /// </summary>
    public enum ProcessIconLoadingCells
    {
        One = 1,
        Four = 4,
        Nine = 9,
        Sixteen = 16,
    }
}
