// Stand-in for the application core's mouse functions of object handling; the values are the drawing layer's function numbers.
namespace Rendario.Applications.Perseus.Project
{
    public enum ObjectHandlingMouseFunctions
    {
        MoveResize = 1,
        SelectRegion = 7,
        MoveResize_SelectRegion = 8
    }
}
