// Stand-in for the application core's description of a viewer font.
namespace Rendario.Applications.Perseus.Interfaces
{
    public class FontDescriptor
    {
    }
}
