// Stand-in for the plug-in framework's command whose work runs as a task.
namespace Maps.Plugins.Interfaces
{
    public interface IMapsAsyncCommand : IMapsCommand
    {
    }
}
