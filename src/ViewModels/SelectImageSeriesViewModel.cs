/*
 * Backs a dialog that lists the image series of an ImageFileHelper as checkable
 * ImageSerieViewModel rows under a tri-state select-all box. Each row's Selected change recomputes
 * AllSelected as true, false or null for a mix, while setting AllSelected to true or false pushes
 * that value to every row with the per-row recomputation suspended. MixSelected mirrors the null
 * state for bindings that need a plain bool.
 */
using System;
using Maps.Common.Utils;
using Maps.Common.Extensions;
using Maps.Plugins.ViewModels;
using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Maps.UI.ViewModels
{
    public class SelectImageSeriesViewModel : DialogViewModel
    {
        private bool suspendSelectedWatch;
        private ReadOnlyCollection<ImageSerieViewModel> series;
        private bool? allSelected = false; //null => mixed state
        private bool mixSelected;
        private bool okayClicked = false;
        private bool groupByPixelSize;

        public SelectImageSeriesViewModel(ImageFileHelper imageFileHelper)
        {
            // Set through the property, which raises nothing here because false equals the field's
            // default.
            GroupByPixelSize = false;
            var itemList = new List<ImageSerieViewModel>(imageFileHelper.SeriesNames.Count);
            for (int i = 0; i < imageFileHelper.SeriesNames.Count; i++)
            {
                // Each row's Id is its index in SeriesNames, so ids run from 0 to Count - 1 in
                // list order.
                var imageVM = new ImageSerieViewModel(i, imageFileHelper.SeriesNames[i]);
                imageVM.PropertyChanged += ImageVM_PropertyChanged;
                itemList.Add(imageVM);
            }
            series = itemList.AsReadOnly();

            Title = "Select Image Series";
        }

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                // Unhooks and disposes each row before dropping the collection; Series returns
                // null afterwards.
                foreach(var image in series)
                {
                    image.PropertyChanged -= ImageVM_PropertyChanged;
                    image.Dispose();
                }
                series = null;
            }
            base.OnDispose(disposing);
        }

        private void ImageVM_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Set while AllSelected writes every row, so those Selected changes do not each rescan
            // the list.
            if (suspendSelectedWatch)
                return;

            if (e.PropertyName == "Selected")
            {
                // Starts undecided, takes the first row's value and falls to null at the first row
                // that differs; rows true, true, false give null, and all false gives false.
                bool? allSelected = null;
                foreach(var imageSelected in series)
                {
                    if (!allSelected.HasValue)
                    {
                        allSelected = imageSelected.Selected;
                    }
                    else if (imageSelected.Selected != allSelected.Value)
                    {
                        allSelected = null;
                        break;
                    }
                }
                SetAllSelected(allSelected);
            }
        }

        public ReadOnlyCollection<ImageSerieViewModel> Series
        {
            get { return series; }
        }

        public bool? AllSelected
        {
            get { return allSelected; }
            set
            {
                if (value != allSelected)
                {
                    // A null written from the UI changes no rows and only records the mixed state.
                    if (value.HasValue)
                    {
                        suspendSelectedWatch = true;
                        try
                        {
                            foreach (var imageSelected in series)
                            {
                                imageSelected.Selected = value.Value;
                            }
                        }
                        finally
                        {
                            suspendSelectedWatch = false;
                        }
                    }
                    // Also runs after a null write, so MixSelected and the AllSelected
                    // notification follow every accepted change.
                    SetAllSelected(value);
                }
            }
        }

        public bool MixSelected
        {
            get { return mixSelected; }
            private set
            {
                if (value != mixSelected)
                {
                    mixSelected = value;
                    OnPropertyChanged("MixSelected");
                }
            }
        }

        private void SetAllSelected(bool? value)
        {
            allSelected = value;
            // The AllSelected notification is raised even when the value is unchanged, since the
            // row handler calls this after every Selected change.
            MixSelected = !allSelected.HasValue;

            OnPropertyChanged("AllSelected");
        }

        public bool OkayClicked
        {
            get { return okayClicked; }
            set
            {
                if (okayClicked != value)
                {
                    okayClicked = true;
                    OnPropertyChanged("OkayClicked");
                }
            }
        }

        public bool GroupByPixelSize
        {
            get { return groupByPixelSize; }
            set
            {
                if (groupByPixelSize != value)
                {
                    groupByPixelSize = value;
                    OnPropertyChanged("GroupByPixelSize");
                }
            }
        }
    }

    public class ImageSerieViewModel : ViewModelBase
    {
        private bool selected;
        private readonly int id;
        private string name;
        /// <summary>
        /// Rows start unselected, matching the initial AllSelected of false.
        /// </summary>
        public ImageSerieViewModel(int id, string name)
        {
            this.id = id;
            this.name = name;
            selected = false;
        }

        public bool Selected
        {
            get { return selected; }
            set
            {
                if (selected != value)
                {
                    selected = value;
                    OnPropertyChanged("Selected");
                }
            }
        }

        public int Id
        {
            get { return id; }
        }

        public string Name
        {
            get { return name; }
            set
            {
                if (name != value)
                {
                    name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

    }
}
