// Stand-in for the unified UI WinForms cursors: the nearest standard cursor for each tool.
using System.Windows.Forms;

namespace UnifiedUI.Forms.Assets
{
    public static class UUICursors
    {
        public static Cursor ActionRotateClockwise => Cursors.Hand;

        public static Cursor HandPan => Cursors.SizeAll;

        public static Cursor SelectGrid => Cursors.Cross;

        public static Cursor SelectRectangle => Cursors.Cross;

        public static Cursor ToolMagnify => Cursors.Cross;

        public static Cursor SelectImage => Cursors.Cross;
    }
}
