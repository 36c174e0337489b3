// Stand-in for the application core's base units of quantities; src only names it in an alias, so it has no values here.
namespace Rendario.Common.Quantities
{
    public enum QuantityUnits
    {
    }
}
