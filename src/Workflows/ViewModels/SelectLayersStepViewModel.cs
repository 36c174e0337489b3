/*
 * Builds a checkbox tree of the current project's layers for an alignment workflow step and keeps
 * group and member check states consistent. RefreshLayers builds LayerList from the project and
 * prunes members that cannot align with the step's alignment type. It then turns selection
 * handling on and replays the current selection through the same handler that listens to the layer
 * control's SelectedItemsChanged event. A change spreads from a group down to its valid
 * descendants and up through ancestors found in the project. GetSelectedLayersForAlignment reads
 * the results back, and EndSelection stops further handling.
 */
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services;
using Maps.Plugins.ViewModels;
using Maps.UI.ViewModels;
using Maps.UI.ViewModels.LayerControlViewModels;
using Maps.UI.ViewModels.LayerSelection;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Maps.UI.Workflows.Interfaces;
using ViewModelBase = Maps.UI.ViewModels.ViewModelBase;

namespace Maps.UI.Workflows.ViewModels
{

    public class SelectLayersStepViewModel : ViewModelBase,ISelectionLayerStep
    {
        /// <summary>
        /// Looked up from MapsServices on every access, not from the application's service
        /// container, so it reflects whatever project service is registered at that moment.
        /// </summary>
        private IProjectService projectService => MapsServices.GetService<IProjectService>();
        private readonly IPerseusApplication application;
        /// <summary>
        /// Set by RefreshLayers only when LayerList has items, and cleared by EndSelection; while
        /// false, selection events are ignored.
        /// </summary>
        private bool isSelectionBehaviorEnabled;
        private readonly ILayersManagerService layerManagerService;
        private readonly ISelectionServiceHandler selectionServiceHandler;
        private readonly LayerControlViewModel layerControlViewModel;
        private readonly AlignmentType alignmentType;

        public IMapsCommand SelectAllCommand { get; }

        public IMapsCommand ClearAllCommand { get; }

        public IMapsCommand ItemCheckedCommand { get; }
        public ObservableCollection<LayerViewModelBase> LayerList { get; private set; }
        public string Instruction { get; }
        /// <summary>
        /// Matched by exact runtime type in IsLayerValid, so an instance of a subclass of a listed
        /// type counts only if that subclass is listed too.
        /// </summary>
        readonly List<Type> validLayerTypes = new List<Type>(){typeof(TileLayer),typeof(ImageLayerBase),typeof(HolderOutlineLayer),typeof(AnnotationLayer) , typeof(ImagePyramidLayer)};

        public SelectLayersStepViewModel(LayerControlViewModel layerControlViewModel, IPerseusApplication application, AlignmentType alignmentType, string instruction)
        {
            this.layerControlViewModel = layerControlViewModel;
            this.application = application;
            this.alignmentType = alignmentType;
            Instruction = instruction;
            layerManagerService = application.ServiceContainer.GetService<ILayersManagerService>();
            selectionServiceHandler = application.ServiceContainer.GetService<ISelectionServiceHandler>();
            SelectAllCommand = new MapsCommand(_ => SelectAll(), nameof(SelectAllCommand), false);
            ClearAllCommand = new MapsCommand(_ => ClearAll(), nameof(ClearAllCommand), false);
            // The command parameter goes straight to SetOtherCheckboxes, which handles group and
            // single-layer items differently.
            ItemCheckedCommand = new MapsCommand(SetOtherCheckboxes, nameof(ItemCheckedCommand), false);
            // Runs before the event subscription, so the initial selection reaches the handler
            // through RefreshLayers' direct call rather than through the event.
            RefreshLayers();
            layerControlViewModel.SelectedItemsChanged += LayerControlViewModel_SelectedItemsChanged;
        }

     

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                // Detaches from the layer control so it no longer calls into this step after
                // disposal.
                layerControlViewModel.SelectedItemsChanged -= LayerControlViewModel_SelectedItemsChanged;
            }
            base.OnDispose(disposing);
        }

        private void LayerControlViewModel_SelectedItemsChanged(object sender, ItemSelectArgs e)
        {
            if(!isSelectionBehaviorEnabled || LayerList.Count == 0 || e.SelectedItem == null)
            {
                return;
            }
            switch (e.SelectedItem)
            {
                
                // Multi-item selection: each selected item is checked against the rest of the
                // selection.
                case IEnumerable<object> selectedLayers:
                    foreach (var layerObj in selectedLayers)
                    {
                        switch (layerObj)
                        {
                            // A group counts as consistent when none of its valid members is in
                            // the selection, or all of them are. For example, with valid members A
                            // and B, a selection of the group alone or of the group with A and B
                            // takes this branch, but the group with only A falls to the next case.
                            case LayerGroupViewModel layerGroup when !layerGroup.Layers.Any(layer => IsLayerValid(layer.Layer) && selectedLayers.Contains(layer)) || layerGroup.Layers.All(layer => !IsLayerValid(layer.Layer) || selectedLayers.Contains(layer)):
                            {
                                
                                SetOtherCheckboxes(layerGroup);
                                break;
                            }
                            case LayerGroupViewModel layerGroup:
                            {
                                // A partially covered group is unchecked rather than forced onto
                                // all its members.
                                layerGroup.IsSelected = false;
                                break;
                            }
                            case LayerViewModelBase layerViewModelBase when IsLayerValid(layerViewModelBase.Layer):
                            {
                                SetOtherCheckboxes(layerViewModelBase);
                                
                                break;
                            }
                            case LayerViewModelBase layerViewModelBase:
                            {
                                // An invalid layer stays selected only when it is the sole
                                // selected item.
                                if (selectedLayers.Count() != 1)
                                {
                                    layerViewModelBase.IsSelected = false;
                                }

                                break;
                            }
                        }
                    }
                    break;
                case LayerViewModelBase layerViewModelBase:
                    SetOtherCheckboxes(layerViewModelBase);
                    break;
                
            }
        }

        public void RefreshLayers()
        {
            // A new collection replaces the old one, so the property change below is what tells
            // bindings to rebind.
            LayerList = new ObservableCollection<LayerViewModelBase>();
            if (projectService.CurrentProject != null)
            {
                var layerGroups = projectService.CurrentProject.LayerGroups;
                // Walking backwards puts the project's last group first in LayerList.
                for (int i = layerGroups.Count - 1; i >= 0; i--)
                {
                    if (layerGroups[i] is HolderLayer holderLayer)
                    {
                        // A holder layer appears as one outline item that carries the holder's own
                        // selection state.
                        LayerViewModelBase holderLayerViewModel = new HolderOutlineLayerViewModel(layerControlViewModel, holderLayer.HolderOutline)
                        { IsSelected = holderLayer.IsSelected };
                        LayerList.Add(holderLayerViewModel);
                    }
                    else
                    {
                        var currentLayerGroup = new LayerGroupViewModel(layerControlViewModel, layerGroups[i]);
                        RePopulateChilds(currentLayerGroup);
                        // Groups left empty after pruning are not shown.
                        if (currentLayerGroup.Layers.Count != 0)
                        {
                            LayerList.Add(currentLayerGroup);
                        }

                    }                   
                }
            }

            var selectedLayers = GetSelectedLayers(LayerList);
            OnPropertyChanged(nameof(LayerList));
            if (LayerList.Count > 0)
            {
                isSelectionBehaviorEnabled = true;
            }
            // The List<LayerViewModelBase> matches the IEnumerable<object> case through
            // covariance, so every selected item is run through the multi-selection rules. When
            // LayerList is empty, the guard returns at once.
            LayerControlViewModel_SelectedItemsChanged(this, new ItemSelectArgs(selectedLayers, true, false, false, true, false));
        }

        /// <summary>
        /// Depth-first, with each parent added before its own selected descendants.
        /// </summary>
        private IEnumerable<LayerViewModelBase> GetSelectedLayers(IEnumerable<LayerViewModelBase> layers)
        {
            var arrayList = new List<LayerViewModelBase>();
            foreach (var layer in layers)
            {
                if (layer.IsSelected)
                {
                    arrayList.Add(layer);
                }

                arrayList.AddRange(GetSelectedLayers(layer.Layers));
            }

            return arrayList;

        }
        private void RePopulateChilds(LayerViewModelBase layerViewModel)
        {
            // Iterating from the end lets Remove run without shifting indexes not yet visited.
            // Children whose CanAlign is not true are dropped, and kept children are pruned
            // recursively.
            for (int i = layerViewModel.Layers.Count - 1; i >= 0; i--)
            {
                var layer = layerViewModel.Layers[i];
                if (layer.CanAlign(alignmentType) != true)
                {
                    layerViewModel.Layers.Remove(layer);
                }
                else
                {
                    RePopulateChilds(layer);
                }
            }
        }
        public void EndSelection()
        {
            isSelectionBehaviorEnabled = false;
        }

        /// <summary>
        /// Every group and layer under the layer control's groups is set explicitly, true if it is
        /// in the list and false otherwise. The values are written directly and do not go through
        /// the selection service.
        /// </summary>
        public void SetPreviousSelectedLayers(IList<ILayer> previouslySelectedLayers)
        {
           var allLayers = new List<ILayer>();
           GetAllLayers(GetInitialGroups(), allLayers);
            foreach (var layer in allLayers)
            {
                if (previouslySelectedLayers.Contains(layer))
                {
                    layer.IsSelected = true;
                    continue;
                }

                layer.IsSelected = false;
            }
        }

        /// <summary>
        /// The parameter hides the alignmentType field, so the caller's type is used here. A
        /// selected group of a valid type is included alongside its members.
        /// </summary>
        IList<ILayer> ISelectionLayerStep.GetSelectedLayersForAlignment(AlignmentType alignmentType)
        {

            var allLayers = new List<ILayer>();
            var initialSelectedLayers = new List<ILayer>();
            GetAllLayers(GetInitialGroups(), allLayers);
            foreach (var layer in allLayers)
            {
                if (layer.IsSelected && IsLayerValid(layer))
                {
                    
                    if (layer is TileLayer tileLayer)
                    {
                        // A tile layer qualifies only if its plugin manager exists and accepts
                        // this alignment for the frame registered in the layer manager under the
                        // same Guid.
                        ITileLayer frame=(ITileLayer)layerManagerService.FindLayer(tileLayer.Guid);
                        var tileLayerManager = application.PluginContainer.GetTileLayerManager(tileLayer);
                        if (tileLayerManager!=null && tileLayerManager.CanAlign(alignmentType, frame))
                        {
                            initialSelectedLayers.Add(tileLayer);
                        }
                    }
                    else
                    {
                        initialSelectedLayers.Add(layer);
                    }
                }
                
            }

            return initialSelectedLayers;
        }

        private void SelectAll()
        {
          var allLayers = new List<ILayer>();
          GetAllLayers(GetInitialGroups(), allLayers);
            // Goes through the selection service instead of setting IsSelected, so its resulting
            // selection events can drive the checkbox propagation.
            selectionServiceHandler.Select(allLayers);
        }

        private void ClearAll()
        {
            // Passes null rather than an empty list to the selection service.
            selectionServiceHandler.Select(null);
        }

        private IList<ILayer> GetInitialGroups()
        {
            IList<ILayer> initialLayerGroup = new List<ILayer>();
            // The foreach casts each entry to LayerGroupViewModel, so any other item type there
            // throws.
            foreach (LayerGroupViewModel element in layerControlViewModel.LayerGroups)
            {
                initialLayerGroup.Add(element.LayerGroup);
            }

            return initialLayerGroup;
        }

        private void GetAllLayers(IList<ILayer> layerGroups, List<ILayer> allLayers)
        {
            foreach (var layer in layerGroups)
            {
                // Pre-order: each group is added before its members, recursively.
                if(layer is ILayerGroup layerGroup)
                {
                    allLayers.Add(layerGroup);
                    GetAllLayers(layerGroup.Layers, allLayers);
                }
                else
                {
                    allLayers.Add(layer);
                }
                
            }
        }
        public IEnumerable<Type> ValidLayerTypes => validLayerTypes;

        public void ReplaceValidLayerTypes(IEnumerable<Type> newTypes)
        {
            // Updates the existing list in place, so ValidLayerTypes observers see the new
            // contents.
            validLayerTypes.Clear();
            validLayerTypes.AddRange(newTypes);
        }

        private bool IsLayerValid(ILayer layer)
        {
            return ValidLayerTypes.Contains(layer.GetType());
        }

        private void SetOtherCheckboxes(object param)
        {
            if (param is LayerGroupViewModel layerToCheck)
            {
                SetDescendants(layerToCheck.LayerGroup);
                SetAncestors(layerToCheck.LayerGroup);
            }
            else if (param is LayerViewModelBase layerViewModel)
            {
                SetAncestors(layerViewModel.Layer);
            }
        }

        private void SetAncestors(ILayer layer)
        {
            foreach (var ancestor in GetAllLayerGroupsAncestors(layer))
            {
                // Only valid layers and concrete LayerGroup members are considered. If none
                // remain, All returns true and the ancestor becomes checked. Example: valid
                // members A checked and B unchecked give false.
                bool allChecked = ancestor.Layers.Where(w => IsLayerValid(w) || w is LayerGroup).All(a => a.IsSelected);
                ancestor.IsSelected = allChecked;
            }
        }

        private IEnumerable<ILayerGroup> GetAllLayerGroupsAncestors(ILayer layer)
        {
            ILayerGroup parent;
            // Lazily climbs from the nearest parent to the root through the current project, which
            // must be non-null when enumerated.
            do
            {
                parent = projectService.CurrentProject.FindParentLayer(layer);
                if (parent != null)
                {
                    layer = parent;
                    yield return parent;
                }
            }
            while (parent != null);
        }

        private void SetDescendants(ILayerGroup layer)
        {
            var layers = GetAllDescendants(layer);
            foreach (var sublayer in layers)
            {
                // Only differing descendants are written, which avoids setting a value the
                // descendant already has.
                if (sublayer.IsSelected != layer.IsSelected)
                {
                    sublayer.IsSelected = layer.IsSelected;
                }
            }
        }

        private IEnumerable<ILayer> GetAllDescendants(ILayerGroup layerGroup)
        {
            // Lazy pre-order walk; invalid non-group layers are skipped, and so are their
            // subtrees.
            foreach (var layer in layerGroup.Layers.Where(w => IsLayerValid(w) || w is LayerGroup))
            {
                yield return layer;
                if (layer is ILayerGroup group)
                {
                    foreach (var descendant in GetAllDescendants(group))
                    {
                        yield return descendant;
                    }
                }
            }
        }
    }
}
