// Stand-in for the application core's quantity: a value in its SI base unit.
namespace Rendario.Common.Quantities
{
    public class Quantity
    {
        public Quantity(double value)
        {
            Value = value;
        }

        public double Value { get; }

        public static implicit operator double(Quantity quantity)
        {
            return quantity.Value;
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
