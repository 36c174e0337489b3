// Stand-in for the plug-in side's template control of one plug-in that adds settings to another plug-in's templates.
using System;

namespace Rendario.Applications.Common.Utils
{
    public interface IExternalTemplateControl : ITileSetTemplateControl
    {
        /// <summary>The plug-in whose templates this control extends.</summary>
        Guid AsociatedPluginGuid { get; }
    }
}
