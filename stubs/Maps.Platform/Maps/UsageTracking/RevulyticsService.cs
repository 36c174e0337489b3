// Stand-in for the usage tracking service: holds one local usage tracking client.
namespace Maps.UsageTracking
{
    public class RevulyticsService : IRevulyticsService
    {
        public UsageTrackingClient revulyticsSDK { get; } = new UsageTrackingClient();
    }
}
