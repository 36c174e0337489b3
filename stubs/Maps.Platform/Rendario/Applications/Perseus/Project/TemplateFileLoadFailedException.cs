// Stand-in for the application core's exception of a tile set template file that could not be read.
using System;

namespace Rendario.Applications.Perseus.Project
{
    public class TemplateFileLoadFailedException : Exception
    {
        public TemplateFileLoadFailedException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
