// Stand-in for the application core's job that acquires images with the microscope.
namespace Maps.Common.PerseusBase
{
    public interface IAcquisitionJob : IJob
    {
    }
}
