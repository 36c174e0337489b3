// Stand-in for the application core's percentage.
namespace Rendario.Types
{
    public struct Percentage
    {
        public Percentage(double value)
        {
            Value = value;
        }

        public double Value { get; }
    }
}
