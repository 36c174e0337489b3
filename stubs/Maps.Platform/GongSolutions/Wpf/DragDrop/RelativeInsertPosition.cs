// Stand-in for the drag-and-drop library's drop position relative to the target item (flags: the centre can
// combine with before or after).
using System;

namespace GongSolutions.Wpf.DragDrop
{
    [Flags]
    public enum RelativeInsertPosition
    {
        BeforeTargetItem = 0,
        AfterTargetItem = 1,
        TargetItemCenter = 2
    }
}
