// Stand-in for the application core's kinds of layer alignment.
namespace Rendario.Applications.Perseus.Project
{
    public enum AlignmentType
    {
        Default,
        Automatic,
        Single,
        Multiple,
        OnePoint,
        Pair,
        RigidBody,
        Stitch,
        Annotation,
        LiveViewGridSquares,
        MagnificationFine
    }
}
