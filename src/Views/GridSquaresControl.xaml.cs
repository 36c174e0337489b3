/*
 * Code-behind for the grid squares view, derived from UserControlBase; it only loads the content
 * defined in its XAML.
 */
using System.Collections.Immutable;
using System.Windows;
using System.Windows.Controls;
using Maps.Common.Extensions;
using Maps.Plugins.Views;
using Microsoft.Practices.Unity;

namespace Maps.UI.Views
{
    using ViewModels;

    /// <summary>
    /// Interaction logic for GridSquaresControl.xaml
    /// </summary>
    public partial class GridSquaresControl : UserControlBase
    {
        public GridSquaresControl()
        {
            InitializeComponent();
        }
    }
}
