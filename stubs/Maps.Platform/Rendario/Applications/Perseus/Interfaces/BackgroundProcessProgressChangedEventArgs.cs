// Stand-in for the application core's event arguments reporting the progress of a background process.
using System;

namespace Rendario.Applications.Perseus.Interfaces
{
    public class BackgroundProcessProgressChangedEventArgs : EventArgs
    {
        public BackgroundProcessProgressChangedEventArgs(int progressPercentage)
        {
            ProgressPercentage = progressPercentage;
        }

        public int ProgressPercentage { get; }
    }
}
