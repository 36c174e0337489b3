// Stand-in for the application core's register of image analysers (such as histogram calculators) by the channel or layer they analyse.
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Interfaces;

namespace Rendario.Applications.Perseus.Project
{
    public interface IImageAnalysisManager
    {
        event EventHandler<AnalyzersChangedEventArgs> AnalyzersChanged;

        /// <summary>The analysers of the given type kept for the Guid.</summary>
        IEnumerable<object> GetAnalyzers(Guid guid, Type analyzerType);
    }
}
