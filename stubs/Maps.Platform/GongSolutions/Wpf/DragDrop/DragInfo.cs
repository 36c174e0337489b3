// Stand-in for the drag-and-drop library's drag description: the item grabbed, or what the drop handler puts in its place.
namespace GongSolutions.Wpf.DragDrop
{
    public class DragInfo : IDragInfo
    {
        public object Data { get; set; }
    }
}
