// Stand-in for the plug-in framework's bug report service: packs logs into a report in the user's report folder.
namespace Maps.Plugins.Interfaces.Services
{
    public interface IBugReportService
    {
        string UserBugReportsPath { get; }

        /// <summary>Writes a report and returns its file path.</summary>
        string GenerateBugReport(string comment, bool includeProject);
    }
}
