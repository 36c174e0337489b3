// Stand-in for the plug-in framework's holder service: the acquisition that uses the holder and sample areas
// on the stage.
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Imaging.DisplayClient;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IHolderService
    {
        IPluginDescriptor CurrentHolderAcquisition { get; }

        FovRectangle CalculateSampleAreaStageRegion(SampleAreaDefinition sampleArea, Angle stageRotation);
    }
}
