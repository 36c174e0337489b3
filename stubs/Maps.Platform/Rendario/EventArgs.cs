// Stand-in for the application core's event arguments that carry one value.
namespace Rendario
{
    public class EventArgs<T> : System.EventArgs
    {
        public EventArgs(T data)
        {
            Data = data;
        }

        public T Data { get; }
    }
}
