// Stand-in for the plug-in side's control that edits a plug-in's settings of a tile set template.
using System;

namespace Rendario.Applications.Common.Utils
{
    public interface ITileSetTemplateControl
    {
        Guid PluginGuid { get; }

        /// <summary>True while the template is being created rather than edited.</summary>
        bool TemplateIsNew { get; set; }

        System.Windows.Controls.Control Control { get; }

        bool CanServe(ITileSetTemplate template);

        /// <summary>Shows the template's settings in Control.</summary>
        void Serve(ITileSetTemplate template);
    }
}
