// Stand-in for the application core's exception of a failed image import, naming the file.
using System;

namespace Rendario.Applications.Perseus.Project
{
    public class ImageImportException : Exception
    {
        public ImageImportException(string message, string fileName, Exception innerException = null)
            : base(message, innerException)
        {
            FileName = fileName;
        }

        public string FileName { get; }
    }
}
