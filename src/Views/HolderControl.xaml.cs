/*
 * Shows a holder definition and turns a double-click on a list item into a call to a bindable
 * command. The handler reads the clicked ListViewItem's Content and passes it as the command
 * parameter when a command is set.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Configuration;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.GraphicsInterface.WPF;
using Rendario.Types;
using Maps.Common.Extensions;
using Microsoft.Practices.ServiceLocation;
using Maps.Common.Types;
using Maps.Plugins.Services;
using Maps.UI.ViewModels;

namespace Maps.UI.Views
{
    using System.Windows.Controls.Primitives;

    /// <summary>
    /// Interaction logic for HolderControl.xaml
    /// </summary>
    public partial class HolderControl
    {
        #region " HolderDefinitionProperty "

        /// <summary>
        /// The holder being displayed; it defaults to null.
        /// </summary>
        public static readonly DependencyProperty HolderDefinitionProperty = DependencyProperty.Register(
            "HolderDefinition",
            typeof(HolderDefinition),
            typeof(HolderControl),
            new UIPropertyMetadata(null)
        );

        public HolderDefinition HolderDefinition
        {
            get { return (HolderDefinition)GetValue(HolderDefinitionProperty); }
            set { SetValue(HolderDefinitionProperty, value); }
        }

        #endregion
        #region " SampleAreaDoubleClickedCommand "

        /// <summary>
        /// Backing field for SampleAreaClickedCommand, registered under the name
        /// "SampleAreaClickedCommand"; the command receives the clicked item's content.
        /// </summary>
        public static readonly DependencyProperty SampleAreaClickedCommandProppery = DependencyProperty.Register(
            "SampleAreaClickedCommand",
            typeof(ICommand),
            typeof(HolderControl),
            new UIPropertyMetadata(null)
        );

        public ICommand SampleAreaClickedCommand
        {
            get { return (ICommand)GetValue(SampleAreaClickedCommandProppery); }
            set { SetValue(SampleAreaClickedCommandProppery, value); }
        }

        #endregion

        public HolderControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The cast throws if the handler is attached to anything other than a ListViewItem.
        /// CanExecute is never checked, and the event is not marked handled, so it keeps routing
        /// after Execute.
        /// </summary>
        protected void HandleDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var value = ((ListViewItem)sender).Content;

            if (SampleAreaClickedCommand != null)
                SampleAreaClickedCommand.Execute(value);
        }
    }
}
