// Stand-in for the drag-and-drop library's description of a drag: the dragged data.
namespace GongSolutions.Wpf.DragDrop
{
    public interface IDragInfo
    {
        object Data { get; set; }
    }
}
