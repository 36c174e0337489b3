// Stand-in for the application core's way a position quantity is given; src only names it in an alias, so it has no values here.
namespace Rendario.Common.Quantities
{
    public enum PositionMode
    {
    }
}
