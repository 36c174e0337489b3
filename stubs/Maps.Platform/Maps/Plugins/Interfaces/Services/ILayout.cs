// Stand-in for the plug-in framework's screen layout (which panels a state of the program shows).
namespace Maps.Plugins.Interfaces.Services
{
    public interface ILayout
    {
    }
}
