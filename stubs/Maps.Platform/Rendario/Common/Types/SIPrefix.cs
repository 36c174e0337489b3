// Stand-in for the application core's SI prefixes; each value is its power of ten.
namespace Rendario.Common.Types
{
    public enum SIPrefix
    {
        Nano = -9,
        Micro = -6,
        Milli = -3,
        None = 0,
        Kilo = 3
    }
}
