// Stand-in for the application core's provider of configuration values to plug-ins.
namespace Rendario.Applications.Perseus.Project
{
    public interface IConfigurationProvider
    {
    }
}
