// Stand-in for the drag-and-drop library's drop marks: highlight the target item, or an insertion line.
namespace GongSolutions.Wpf.DragDrop
{
    public enum DropTargetAdorners
    {
        Highlight,
        Insert
    }
}
