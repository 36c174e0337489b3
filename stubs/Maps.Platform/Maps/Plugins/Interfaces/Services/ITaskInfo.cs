// Stand-in for the plug-in framework's background task.
namespace Maps.Plugins.Interfaces.Services
{
    public interface ITaskInfo
    {
    }
}
