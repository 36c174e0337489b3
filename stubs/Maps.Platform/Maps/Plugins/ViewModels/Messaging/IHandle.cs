// Stand-in for the plug-in framework's message handler interface.
namespace Maps.Plugins.ViewModels.Messaging
{
    public interface IHandle<TMessage>
    {
        void Handle(TMessage message);
    }
}
