// Stand-in for the application core's kinds of measurement drawn by the user.
namespace Rendario.Applications.Perseus.Project
{
    public enum MeasurementType
    {
        Ruler,
        Linear,
        Line,
        Angle
    }
}
