// Stand-in for the stage abstraction layer's range of values.
namespace Rendario.Applications.SAL
{
    public struct Limits<T>
    {
        public Limits(T min, T max)
        {
            Min = min;
            Max = max;
        }

        public T Min { get; }

        public T Max { get; }
    }
}
