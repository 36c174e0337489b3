/*
 * Exposes one post-processing setting to the UI through a delegate that reads the state when given
 * null and writes it when given a value. Whether the option can be used and whether it is shown
 * are fixed at construction. Unlike the post-acquisition counterpart, there is no method to
 * re-raise the enabled state.
 */
using System;

namespace Maps.UI.ViewModels.JobControlViewModels
{
    /// <summary>
    /// Class to keep the State of the PostProcessing setting modified in the UI
    /// </summary>
    public class PostProcessingViewModel : ViewModelBase
	{
        private readonly Func<bool?, bool> postProcessingAction;

        public PostProcessingViewModel(string postProcessingName
            ,Func<bool?, bool> postProcessingAction
            ,bool postProcessingPossible
            ,bool postProcessingVisible)
		{
            this.PostProcessingName = postProcessingName;
            this.postProcessingAction = postProcessingAction;
            this.PostProcessingPossible = postProcessingPossible;
            this.PostProcessingVisible = postProcessingVisible;
        }

		public string PostProcessingName { get; private set; }
        public bool PostProcessingEnabled
		{
			get
			{
				// Without a delegate the setting reads as false and writes are ignored.
				return this.postProcessingAction?.Invoke(null) ?? false;
			}
			set
			{
				this.postProcessingAction?.Invoke(value);
			}
   		}
        public bool PostProcessingPossible { get; private set; }
        public bool PostProcessingVisible { get; private set; }
    }
}
