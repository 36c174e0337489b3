// Stand-in for the application core's layer that is drawn on the stage.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Project
{
    public interface IVisibleLayer : ILayer
    {
        Guid PluginGuid { get; }

        Rendario.Applications.SAL.Position StagePosition { get; set; }

        Rendario.Types.Angle LayerRotation { get; set; }

        ObservableCollection<TransformData> TransformHistory { get; }

        double? AdditiveOpacity { get; set; }

        bool IsDotDrawn { get; set; }

        Rendario.Applications.SAL.Position GetTransformedOrigin();

        FovRectangle GetVisibleBounds();
    }
}
