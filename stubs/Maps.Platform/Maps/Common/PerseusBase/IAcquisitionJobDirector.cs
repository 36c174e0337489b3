// Stand-in for the application core's director of the microscope's acquisition jobs.
using System;
using Rendario.Applications.Perseus.Project;

namespace Maps.Common.PerseusBase
{
    public interface IAcquisitionJobDirector : IJobDirector
    {
        /// <summary>Runs the job before the waiting ones; an idle director runs it alone.</summary>
        void PreemptJob(IJob job);

        /// <summary>Ends the acquisition of a partly acquired layer: its waiting jobs leave the queue.</summary>
        void MarkAsDone(Maps.Plugins.Interfaces.ITileLayer tileLayer);

        bool IsLayerInRunningJob<T>(Guid layerGuid, Func<T, bool> filter) where T : class, IJob;
    }
}
