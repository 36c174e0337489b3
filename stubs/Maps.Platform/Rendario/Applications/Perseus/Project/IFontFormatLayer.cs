// Stand-in for the application core's layer that draws text in its own font.
using Maps.Common.Types;

namespace Rendario.Applications.Perseus.Project
{
    public interface IFontFormatLayer
    {
        FontFormat FontFormat { get; set; }
    }
}
