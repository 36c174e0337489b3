// Stand-in for the application core's kinds of holder alignment.
namespace Rendario.Applications.Perseus.Project
{
    public enum AlignHolderType
    {
        Holder
    }
}
