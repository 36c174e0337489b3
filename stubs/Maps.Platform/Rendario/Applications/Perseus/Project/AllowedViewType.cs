// Stand-in for the application core's choice of the views a vector graphics object is drawn in.
namespace Rendario.Applications.Perseus.Project
{
    public enum AllowedViewType
    {
        All,
        ScalableOnly,
        UnscalableOnly
    }
}
