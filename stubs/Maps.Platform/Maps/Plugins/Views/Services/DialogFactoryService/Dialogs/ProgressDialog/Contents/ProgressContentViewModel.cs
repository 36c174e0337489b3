// Stand-in for the plug-in framework's progress dialog content: keeps caption, description and percentage;
// it is indeterminate until a first percentage arrives.
using System;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents;
using Maps.Plugins.ViewModels;

namespace Maps.Plugins.Views.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents
{
    public class ProgressContentViewModel : ViewModelBase, IProgressContentViewModel
    {
        public ProgressContentViewModel(string caption)
        {
            Caption = caption;
            IsIndeterminate = true;
        }

        public string Caption
        {
            get => Get<string>();
            set => Set(value);
        }

        public string Description
        {
            get => Get<string>();
            set => Set(value);
        }

        public double Progress
        {
            get => Get<double>();
            set
            {
                Set(Math.Max(0, Math.Min(100, value)));
                IsIndeterminate = false;
            }
        }

        public bool IsIndeterminate
        {
            get => Get<bool>();
            private set => Set(value);
        }

        public bool IsRemainingTimeEstimateVisible
        {
            get => Get<bool>();
            set => Set(value);
        }

        public void UpdateProgress(double progress)
        {
            Progress = progress;
        }
    }
}
