// Stand-in for the drag-and-drop library's description of a drop: what is dropped where, and the handler's
// answer (allowed effects and the adorner to show).
namespace GongSolutions.Wpf.DragDrop
{
    public interface IDropInfo
    {
        object Data { get; }

        IDragInfo DragInfo { get; }

        object TargetItem { get; }

        int InsertIndex { get; }

        RelativeInsertPosition InsertPosition { get; }

        System.Windows.DragDropEffects Effects { get; set; }

        DropTargetAdorners DropTargetAdorner { get; set; }
    }
}
