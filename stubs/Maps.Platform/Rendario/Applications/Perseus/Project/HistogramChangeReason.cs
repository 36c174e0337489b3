// Stand-in for the application core's reasons a histogram calculation reports a change.
namespace Rendario.Applications.Perseus.Project
{
    public enum HistogramChangeReason
    {
        ModelBlockReadComplete
    }
}
