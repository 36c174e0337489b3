// Stand-in for the plug-in framework's tile registration service.
using Rendario.Applications.Perseus.Project;

namespace Maps.Common.Services
{
    public interface IRegistrationService
    {
        bool CanRegister(TileLayer tileLayer);
    }
}
