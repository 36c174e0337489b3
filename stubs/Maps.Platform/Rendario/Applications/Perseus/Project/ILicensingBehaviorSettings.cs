// Stand-in for the application core's settings of the licensing prompts.
namespace Rendario.Applications.Perseus.Project
{
    public interface ILicensingBehaviorSettings
    {
        bool TrialActivationPostponed { get; set; }

        bool IsTrialStatusDialogHidden { get; set; }

        bool IsTrialExpirationDialogHidden { get; set; }
    }
}
