// Stand-in for the application core's usage tracking setting.
namespace Rendario.Applications.Perseus.Interfaces
{
    public interface IUsageSettings
    {
        bool TrackUsage { get; set; }
    }
}
