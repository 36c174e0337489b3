// Stand-in for the drag-and-drop library's drop description: the drag, the item under the mouse and where on it.
namespace GongSolutions.Wpf.DragDrop
{
    public class DropInfo : IDropInfo
    {
        public DropInfo(IDragInfo dragInfo, object targetItem, int insertIndex, RelativeInsertPosition insertPosition)
        {
            DragInfo = dragInfo;
            TargetItem = targetItem;
            InsertIndex = insertIndex;
            InsertPosition = insertPosition;
        }

        public object Data => DragInfo.Data;

        public IDragInfo DragInfo { get; }

        public object TargetItem { get; }

        public int InsertIndex { get; }

        public RelativeInsertPosition InsertPosition { get; }

        public System.Windows.DragDropEffects Effects { get; set; }

        public DropTargetAdorners DropTargetAdorner { get; set; }
    }
}
