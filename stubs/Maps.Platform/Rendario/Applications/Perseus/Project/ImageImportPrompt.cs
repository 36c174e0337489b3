// Stand-in for the application core's message asking the layer control to import images; OnFinished receives
// the imported layers' GUIDs (null when nothing was imported).
using System;
using System.Collections.Generic;
using Maps.Common.EventAggregatorTypes;

namespace Rendario.Applications.Perseus.Project
{
    public class ImageImportPrompt
    {
        public ImporterType PriorityImporter { get; set; }

        public string InitialDirectory { get; set; }

        public string ImportDialogHeader { get; set; }

        public Action<IList<Guid>> OnFinished { get; set; }
    }
}
