/*
 * View model for a prompt asking whether to align with two or three points. Each command stores
 * its choice in Result and then requests closing by raising Closing. Result stays Cancel if the
 * prompt closes any other way. The tile layers to list are supplied through the clear, add and set
 * methods.
 */
using System;
using System.Collections.Generic;

using System.Collections.ObjectModel;
using System.Windows.Input;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Project;

using Maps.Plugins.Interfaces;
using Maps.Plugins.ViewModels;

namespace Maps.UI.ViewModels
{
    public class AlignmentQuestionViewModel : ViewModelBase, IViewModel, IClosing
    {
        private bool isClosing;

        public AlignmentQuestionViewModel()
        {
            TileLayers = new ObservableCollection<TileLayer>();
            // Cancel is the default, so a prompt dismissed without either command reports Cancel.
            Result = AlignmentQuestionResult.Cancel;

            TwoPointCommand = new MapsCommand((_) =>
            {
                Result = AlignmentQuestionResult.TwoPoint;
                Close(); 
            },"TwoPointCommand");             
            ThreePointCommand = new MapsCommand((_) => 
            {
                Result = AlignmentQuestionResult.ThreePoint;
            Close(); 
            },"ThreePointCommand");       
        }

        public event EventHandler Closing;

        public void ClearTileLayers()
        {
            TileLayers.Clear();
        }

        public void AddTileLayer(TileLayer tileLayer)
        {
            TileLayers.Add(tileLayer);
        }

        /// <summary>
        /// Replaces the contents of the existing collection rather than the collection itself,
        /// since the property has no setter. Bindings see a reset followed by one add per item.
        /// </summary>
        public void SetTileLayers(IEnumerable<TileLayer> tileLayers)
        {
            TileLayers.Clear();
            foreach (TileLayer item in tileLayers)
            {
                TileLayers.Add(item);
            }
        }

        public ObservableCollection<TileLayer> TileLayers { get; }

        public ICommand ThreePointCommand { get; }

        public ICommand TwoPointCommand { get; }

        public AlignmentQuestionResult Result { get; set; }

        public bool IsClosing
        {
            get
            {
                return isClosing;
            }
            set
            {
                if (isClosing != value)
                {
                    isClosing = value;
                    OnPropertyChanged("IsClosing");
                }
            }
        }

        /// <summary>
        /// IsClosing stops Closing from being raised twice. It stays true until SetClosed is
        /// called, so a second command before then only changes Result.
        /// </summary>
        private void Close()
        {
            if(!IsClosing)
            {
                IsClosing = true;
                this.Closing?.Invoke(this, EventArgs.Empty);
            }            
        }

        /// <summary>
        /// Clears the guard so a later command can raise Closing again.
        /// </summary>
        public void SetClosed()
        {
            IsClosing = false;
        }
    }
}
