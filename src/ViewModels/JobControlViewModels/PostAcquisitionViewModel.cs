/*
 * Exposes one plugin's post-acquisition setting to the UI through a single delegate. Calling it
 * with null reads the current state; calling it with a value writes it. The setter raises nothing,
 * so the owner calls NotifyPostAcquisitionActivationChanged to make bindings re-read the state.
 */
using System;

namespace Maps.UI.ViewModels.JobControlViewModels
{
    /// <summary>
    /// Class to keep the State of the PostAcquisition setting modified in the UI
    /// </summary>
    public class PostAcquisitionViewModel : ViewModelBase
    {
        private Func<bool?, bool> postAcquisitionAction;

        public PostAcquisitionViewModel(string postAcquisitionName
            ,Guid pluginGuid
            ,Func<bool?,bool> postAcquisitionAction)
        {
            this.PostAcquisitionName = postAcquisitionName;
            this.PluginGuid = pluginGuid;
            this.postAcquisitionAction = postAcquisitionAction;
        }

		public string PostAcquisitionName { get; private set; }
        public Guid PluginGuid { get; private set; }
        public bool PostAcquisitionEnabled
		{
			get
			{
				// Without a delegate the setting reads as false and writes are ignored.
				return this.postAcquisitionAction?.Invoke(null) ?? false;
			}
			set
			{
				this.postAcquisitionAction?.Invoke(value);
			}
		}

        public void NotifyPostAcquisitionActivationChanged()
        {
            this.OnPropertyChanged("PostAcquisitionEnabled");
        }
    }
}
