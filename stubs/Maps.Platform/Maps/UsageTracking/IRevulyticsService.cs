// Stand-in for the usage tracking service interface: gives the usage tracking client.
namespace Maps.UsageTracking
{
    public interface IRevulyticsService
    {
        UsageTrackingClient revulyticsSDK { get; }
    }
}
