// Stand-in for the application core's processing job director.
namespace Maps.Common.PerseusBase
{
    public class ProcessingJobDirector : JobDirector, IProcessingJobDirector
    {
    }
}
