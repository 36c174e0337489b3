namespace Maps.UI.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Media;
    using Maps.Plugins.Services;

    /// <summary>
    /// Represents the view model for legend styler.
    /// </summary>
    public class LegendViewModel : ViewModelBase
    {
        private List<LegendItemViewModel> listLegendItems;

        /// <summary>
        /// Gets or sets the legend list.
        /// </summary>
        public List<LegendItemViewModel> ListLegendItems
        {
            get => listLegendItems;
            set
            {
                if (listLegendItems != value)
                {
                    listLegendItems = value;
                    OnPropertyChanged(nameof(ListLegendItems));
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LegendViewModel"/> class.
        /// </summary>
        /// <param name="list">Legend list.</param>
        public LegendViewModel(List<Tuple<string, Color>> list)
        {
            // Each tuple becomes one item in the same order; a null list throws here.
            ListLegendItems = list.Select(t => new LegendItemViewModel(t)).ToList();
        }
    }

    /// <summary>
    /// Represents the view model for legend item.
    /// </summary>
    public class LegendItemViewModel : ViewModelBase
    {
        private Tuple<string, Color> legendItem;

        /// <summary>
        /// Gets the legend color.
        /// </summary>
        public Brush Color => new SolidColorBrush(legendItem.Item2);

        /// <summary>
        /// Gets the legend name.
        /// </summary>
        public string Name => legendItem.Item1;

        /// <summary>
        /// Initializes a new instance of the <see cref="LegendItemViewModel"/> class.
        /// </summary>
        /// <param name="legendItem">Legend item.</param>
        public LegendItemViewModel(Tuple<string, Color> legendItem)
        {
            this.legendItem = legendItem;
        }
    }
}
