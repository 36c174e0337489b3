// Stand-in for the application core's application: its services, plug-ins, managers, job directors and life cycle.
using System;
using Maps.Common.PerseusBase;
using Maps.Common.Services.ServiceContainer;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Interfaces
{
    public interface IPerseusApplication
    {
        event EventHandler<RestartRequestEventArgs> RestartRequested;

        IServiceContainer ServiceContainer { get; }

        IPluginContainer PluginContainer { get; }

        IPerseusApplicationInfo PerseusApplicationInfo { get; }

        IProjectWatcher ProjectWatcher { get; }

        IMicroscopeManager ActiveMicroscopeManager { get; }

        IAcquisitionJobDirector AcquisitionJobDirector { get; }

        IProcessingJobDirector ProcessingJobDirector { get; }

        IImagePyramidManager ImagePyramidManager { get; }

        IImageAnalysisManager ImageAnalysisManager { get; }

        IStitchManager StitchManager { get; }

        /// <summary>True while a microscope is connected.</summary>
        bool IsOnline { get; }

        void Initialize();

        void SetApplicationStarted();

        void Quit();
    }
}
