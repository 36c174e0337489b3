// Stand-in for the application core's settings of the job queue panel.
using System.ComponentModel;

namespace Rendario.Applications.Perseus.Interfaces
{
    public interface IJobControlSettings : INotifyPropertyChanged
    {
        bool ShowCompletedJobs { get; set; }
    }
}
