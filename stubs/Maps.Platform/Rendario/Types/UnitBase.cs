// Stand-in for the application core's base of unit values: a raw value in the base unit (meters, radians).
using System;

namespace Rendario.Types
{
    public abstract class UnitBase<TUnit, TSelf> : IComparable<TSelf>, IEquatable<TSelf>
        where TSelf : UnitBase<TUnit, TSelf>
    {
        protected UnitBase(double rawValue)
        {
            RawValue = rawValue;
        }

        public double RawValue { get; }

        public abstract double GetValue(TUnit unit);

        public int CompareTo(TSelf other) => RawValue.CompareTo(other.RawValue);

        public bool Equals(TSelf other) => !ReferenceEquals(other, null) && RawValue == other.RawValue;

        public override bool Equals(object obj) => obj is TSelf other && Equals(other);

        public override int GetHashCode() => RawValue.GetHashCode();

        public static bool operator ==(UnitBase<TUnit, TSelf> a, UnitBase<TUnit, TSelf> b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : !ReferenceEquals(b, null) && a.RawValue == b.RawValue;

        public static bool operator !=(UnitBase<TUnit, TSelf> a, UnitBase<TUnit, TSelf> b) => !(a == b);

        public static bool operator <(UnitBase<TUnit, TSelf> a, UnitBase<TUnit, TSelf> b) => a.RawValue < b.RawValue;

        public static bool operator >(UnitBase<TUnit, TSelf> a, UnitBase<TUnit, TSelf> b) => a.RawValue > b.RawValue;

        public static bool operator <=(UnitBase<TUnit, TSelf> a, UnitBase<TUnit, TSelf> b) => a.RawValue <= b.RawValue;

        public static bool operator >=(UnitBase<TUnit, TSelf> a, UnitBase<TUnit, TSelf> b) => a.RawValue >= b.RawValue;
    }
}
