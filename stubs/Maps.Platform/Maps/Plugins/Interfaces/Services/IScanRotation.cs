// Stand-in for the plug-in framework's scan rotation of the microscope: its angle and the limits it may take.
using System;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.SAL;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IScanRotation
    {
        bool IsScanRotationSupported { get; }

        bool CanSetScanRotation { get; }

        Angle ScanRotationAngle { get; set; }

        Limits<Angle> ScanRotationLimits { get; }

        event EventHandler ScanRotationAngleChanged;

        event EventHandler CanSetScanRotationChanged;

        event EventHandler ScanRotationLimitsChanged;
    }
}
