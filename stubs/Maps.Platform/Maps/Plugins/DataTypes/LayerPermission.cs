// Stand-in for the plug-in framework's layer permissions: what the user may do with a layer.
using System;

namespace Maps.Plugins.DataTypes
{
    [Flags]
    public enum LayerPermission
    {
        None = 0,
        Viewable = 1,
        Read = 1 << 1,
        Write = 1 << 2,
        ReadWrite = Read | Write,
        Writable = 1 << 3,
        Renameable = 1 << 4,
        Edit = 1 << 5,
        Move = 1 << 6,
        Delete = 1 << 7,
        Remove = 1 << 8,
        Copy = 1 << 9,
        Save = 1 << 10,
        Export = 1 << 11,
        Align = 1 << 12,
        Alignment = 1 << 13,
        ChannelSplit = 1 << 14,
        ChildLayerAdd = 1 << 15,
        LayerReordering = 1 << 16,
        All = ~0
    }
}
