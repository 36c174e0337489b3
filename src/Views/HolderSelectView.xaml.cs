using System;
using System.Windows;
using System.Windows.Controls;
using Maps.UI.ViewModels;
using Rendario.Applications.Perseus.HolderManager;
using Maps.Common.Extensions;
using Maps.Common.Types;
using Maps.Plugins.DataTypes;

namespace Maps.UI.Views
{
    /// <summary>
    /// Interaction logic for HolderSelectView.xaml
    /// </summary>
    public partial class HolderSelectView
    {
        /// <summary>
        /// Event that is triggered when the user is done selecting a holder.
        /// </summary>
        public event EventHandler ViewDone;

        public HolderSelectView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Selection happens through bindings. This only signals the host that the user has
        /// finished.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            OnViewDone();
        }

        private void OnViewDone()
        {
            if (ViewDone != null)
                ViewDone(this, EventArgs.Empty);
        }
    }
}
