// Stand-in for the plug-in framework's tile registration service: whether a tile set can be registered, and registering it.
using Rendario.Applications.Perseus.Project;
using Rendario.Stitching.Types;

namespace Maps.Common.Services
{
    public interface IRegistrationService
    {
        bool CanRegister(TileLayer tileLayer);

        /// <summary>Registers the acquired tiles with their neighbours in a channel (the new reference channel) with a stitching profile.</summary>
        void Register(TileLayer tileLayer, int channelIndex, StitchingProfile profile);
    }
}
