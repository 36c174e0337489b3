// Stand-in for the application core's record of where and with what an annotation was made.
using System;

namespace Rendario.Applications.Perseus.Project
{
    public class AnnotationLayerMicroscopeData
    {
        public string ComputerName { get; set; }

        public Version ApplicationVersion { get; set; }

        public Guid PluginGuid { get; set; }

        public string MicroscopeModel { get; set; }

        public Version MicroscopeVersion { get; set; }

        /// <summary>The microscope's focus when the annotation was made, if recorded.</summary>
        public Rendario.Applications.Perseus.Base.Types.Length? Focus { get; set; }
    }
}
