// Stand-in for the application core's ways planes of a z-stack are projected into one image.
namespace Rendario.Applications.Perseus.Project
{
    public enum ProjectionTechnique
    {
        MaximumIntensityProjection,
        MaxIntensityProjection = MaximumIntensityProjection,
        AverageIntensityProjection
    }
}
