/*
 * Keeps CheckBoxStrip aligned with the histograms. Each resize of the additional-histograms items
 * control sets the strip to one column and one histogram width when the control is empty,
 * otherwise to two columns wide enough for every histogram.
 */
using System.Windows;
using System.Windows.Controls;

namespace Maps.UI.Views
{
    /// <summary>
    /// Interaction logic for ChannelCorrelationView.xaml
    /// </summary>
    public partial class ChannelCorrelationView : UserControl
    {
        private const int histogramWidth = 128;

        public ChannelCorrelationView()
        {
            InitializeComponent();
        }

        private void ItemsControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (AdditionalHistogramsPanel.Items.Count == 0)
            {
                Grid.SetColumnSpan(CheckBoxStrip, 1);
                CheckBoxWrap.MaxWidth = histogramWidth;
            }
            else
            {
                Grid.SetColumnSpan(CheckBoxStrip, 2);
                // Example: with 3 extra items, MaxWidth = 128 + 128 × 3 = 512.
                CheckBoxWrap.MaxWidth = histogramWidth + histogramWidth * AdditionalHistogramsPanel.Items.Count;
            }
        }
    }
}
