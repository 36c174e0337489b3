// Stand-in for the application core's exception of an import of files in an unsupported format.
using System;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Project
{
    public class XlefFormatImportException : Exception
    {
        public XlefFormatImportException(IEnumerable<string> unsupportedImportedFiles)
            : base("The files contain an unsupported image format.")
        {
            UnsupportedImportedFiles = new List<string>(unsupportedImportedFiles);
        }

        public IList<string> UnsupportedImportedFiles { get; }
    }
}
