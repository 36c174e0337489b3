// Stand-in for the application core's feature flags.
namespace Rendario.Applications.Perseus.Project
{
    public enum FeatureFlag
    {
        IsMeasureLineEnabled
    }
}
