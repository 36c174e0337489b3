// Stand-in for the drag-and-drop library's drop handler: told while items are dragged over it and when dropped.
namespace GongSolutions.Wpf.DragDrop
{
    public interface IDropTarget
    {
        void DragOver(IDropInfo dropInfo);

        void Drop(IDropInfo dropInfo);
    }
}
