// Stand-in for the application core's answers to a prompt while a holder fiducial is adjusted by hand.
namespace Rendario.Applications.Perseus.Project
{
    public enum AdjustResponse
    {
        Continue,
        ReAcquire,
        SkipFiducial,
        Abort
    }
}
