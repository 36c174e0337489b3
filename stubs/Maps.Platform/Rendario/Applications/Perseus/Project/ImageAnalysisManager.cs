// Stand-in for the application core's image analysis manager: image analysis is the core's heavy work, which the stand-in does not do, so it keeps no analysers.
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Perseus.Interfaces;

namespace Rendario.Applications.Perseus.Project
{
    public class ImageAnalysisManager : IImageAnalysisManager
    {
        public event EventHandler<AnalyzersChangedEventArgs> AnalyzersChanged
        {
            add { }
            remove { }
        }

        public IEnumerable<object> GetAnalyzers(Guid guid, Type analyzerType)
        {
            return Enumerable.Empty<object>();
        }
    }
}
