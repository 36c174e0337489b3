// Stand-in for the plug-in framework's exception thrown when a value fails validation.
using System;

namespace Maps.Plugins.Interfaces
{
    public class ValidationException : Exception
    {
        public ValidationException(string message)
            : base(message)
        {
        }
    }
}
