// Stand-in for the plug-in framework's validation error: its message and whether it blocks applying.
namespace Maps.Plugins.Interfaces
{
    public class MapsValidationError
    {
        public MapsValidationError(string message, bool isNotBlocking)
        {
            Message = message;
            IsNotBlocking = isNotBlocking;
        }

        public string Message { get; }

        public bool IsNotBlocking { get; }

        public override string ToString() => Message;
    }
}
