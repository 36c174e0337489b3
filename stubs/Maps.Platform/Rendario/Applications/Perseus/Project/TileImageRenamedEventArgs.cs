// Stand-in for the application core's notice that the image file of a tile was renamed.
using System;

namespace Rendario.Applications.Perseus.Project
{
    public class TileImageRenamedEventArgs : EventArgs
    {
        public TileImageRenamedEventArgs(int row, int column, int channel, int plane, string oldFilename, string newFilename)
        {
            Row = row;
            Column = column;
            Channel = channel;
            Plane = plane;
            OldFilename = oldFilename;
            NewFilename = newFilename;
        }

        public int Row { get; }

        public int Column { get; }

        public int Channel { get; }

        public int Plane { get; }

        public string OldFilename { get; }

        public string NewFilename { get; }
    }
}
