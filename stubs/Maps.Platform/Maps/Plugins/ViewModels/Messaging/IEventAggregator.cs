// Stand-in for the plug-in framework's event aggregator interface.
namespace Maps.Plugins.ViewModels.Messaging
{
    public interface IEventAggregator
    {
        void Subscribe(object subscriber);

        void PublishOnCurrentThread(object message);
    }
}
