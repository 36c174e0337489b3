// Stand-in for the plug-in framework's holder service: the current project's holder (told when it changes), the
// connected microscope as the plug-in that acquires it, and where a holder's sample area lies on the stage.
using System;
using Rendario.Applications.Perseus.Base.Interfaces.Extensions;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Imaging.DisplayClient;
using Rendario.Types;
using Angle = Rendario.Applications.Perseus.Base.Types.Angle;

namespace Maps.Plugins.Interfaces.Services
{
    public class HolderService : IHolderServiceInternal
    {
        private readonly IProjectService projectService;
        private readonly IMicroscopeManager microscope;

        public HolderService(IProjectService projectService, IProjectWatcher projectWatcher, IMicroscopeManager microscope)
        {
            this.projectService = projectService;
            this.microscope = microscope;
            projectService.CurrentProjectChanged += (s, e) => CurrentHolderChanged?.Invoke(this, EventArgs.Empty);
            projectWatcher.HolderChanged += (s, e) => CurrentHolderChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler CurrentHolderChanged;

        public HolderLayer CurrentHolderLayer => projectService.CurrentProject?.Holder;

        public IPluginDescriptor CurrentHolderAcquisition => microscope.IsConnected ? (IPluginDescriptor)microscope : null;

        /// <summary>The sample area of the current holder on the stage turned by stageRotation: its centre, size and that angle.</summary>
        public FovRectangle CalculateSampleAreaStageRegion(SampleAreaDefinition sampleArea, Angle stageRotation)
        {
            PointLength center = CurrentHolderLayer.HolderToStageCurrent(sampleArea.GetCenter(), new Rendario.Common.Quantities.Angle(stageRotation.Radians));
            return FovRectangleFactory.Create(center, sampleArea.Shape.ToSizeLength(), Rendario.Types.Angle.FromRadians(stageRotation.Radians));
        }
    }
}
