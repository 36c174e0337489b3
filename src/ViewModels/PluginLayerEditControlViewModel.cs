/*
 * Describes one layer edit panel supplied by a plugin: the plugin id, header text, optional header
 * image resource, hosted WPF control and position are all fixed at construction. The status icon
 * is the only mutable property, and it raises change notification only when the value actually
 * changes. Visibility refreshes the control's binding on the dispatcher and then reads the
 * control's own Visibility, so it reports the value the binding currently yields.
 */
using System;
using Maps.Plugins.Interfaces.Services;
using System.Windows.Controls;
using System.Windows;
using Maps.Common.Services;

namespace Maps.UI.ViewModels
{
    public class PluginLayerEditControlViewModel : ViewModelBase
    {
        #region MEMBERS

        /// <summary>
        /// Looked up from the service locator on every access.
        /// </summary>
        protected IDispatcherService dispatcherService => MapsServices.GetService<IDispatcherService>();

        #endregion

        #region PROPERTIES

        public PluginLayerEditControlViewModel(Guid pluginGuidOfLayer, string header, Control control, int position, string headerImageResourceString = null)
        {
            this.pluginGuid = pluginGuidOfLayer;
            this.Header = header;
            this.HeaderImageResourceString = headerImageResourceString;
            this.Position = position;
            this.Control = control;
        }

        public string Header { get; }
        public string HeaderImageResourceString { get; }

        public object StatusIconControl
        {
            get
            {
                return this.statusIconControl;
            }
            set
            {
                // The values are typed object, so != compares references: an equal but distinct
                // instance still raises the notification.
                if (this.statusIconControl != value)
                {
                    this.statusIconControl = value;
                    this.OnPropertyChanged(nameof(this.StatusIconControl));
                }
            }
        }

        public System.Windows.Controls.Control Control { get; }

        private readonly System.Guid pluginGuid;
        object statusIconControl;

        public int Position { get; }

        public Visibility Visibility
        {
            get
            {
                var control = this.Control;
                // Controls that are not a UserControl always report Visible.
                if (control is UserControl uc)
                {
                    Visibility visibility = Visibility.Visible;
                    // The binding refresh and the read go through the dispatcher service because
                    // WPF elements may only be touched on their owning thread. Returning right
                    // after Invoke relies on Invoke having run the action by then; otherwise the
                    // initial Visible would be returned.
                    dispatcherService.Invoke(new Action(() => { uc.GetBindingExpression(UserControl.VisibilityProperty)?.UpdateTarget(); visibility = uc.Visibility; }));
                    return visibility;
                }
                else
                    return Visibility.Visible;
            }
        }

        #endregion
    }
}
