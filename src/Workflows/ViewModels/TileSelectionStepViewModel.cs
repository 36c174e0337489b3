/*
 * Runs one tile selection step for a named autofunction. StartSelection binds a tile layer and a
 * selected tile list and pushes the list's stored tiles into the shared selection service. It then
 * subscribes to the service's change event, which mirrors later selections back into the list.
 * SelectNthTileCommand can replace the selection with every Nth queued tile. FinishSelection warns
 * when nothing is selected, unsubscribes, and clears both the selection and the mode.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Input;
using Maps.Licensing.Interfaces;
using Maps.Plugins.DataTypes.Utilities;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.ViewModels;

namespace Maps.UI.Workflows.ViewModels
{
	public class TileSelectionStepViewModel : Maps.UI.ViewModels.ViewModelBase
	{
		private ISelectionService selectionService;
		private readonly ISelectionModeToggle selectionModeToggle;
		private ITileLayer tileLayer;
		private ISelectedTileList selectedTileList;
		/// <summary>
		/// The tile layer, tile list and this validator are set only by StartSelection, so the name
		/// setter, the command and the change handler all rely on it having run.
		/// </summary>
		private Func<string, bool> validateName;

		public string SelectedTileListName
		{
			get => Get<string>();
			// A rejected name throws ArgumentException and leaves both the list's name and this
			// property unchanged.
			set
			{
				if (IsNameValid(value))
				{
					selectedTileList.Name = value;
					Set(value);
				}
				else
				{
					throw new ArgumentException("List name must be unique.  Please choose a different name.");
				}
			}
		}

		public string AutofunctionName
		{
			get => Get<string>();
			set => Set(value);
		}

		public bool CanEdit
		{
			get => Get<bool>();
			private set => Set(value);
		}

		public int ValueNthTile
		{
			get => Get<int>();
			set
			{
				// The valid range is 1 to MaximumNthTile, which is the layer's tile count.
				if (value > MaximumNthTile || value < MinimumNthTile)
				{
					throw new ValidationException($"Value must be between {MinimumNthTile} and {MaximumNthTile}");
				}
				if (value != ValueNthTile) Set(value);
			}
		}

		public int MaximumNthTile
		{
			get => Get<int>();
			private set => Set(value);
		}

		public int MinimumNthTile => 1;

		public ICommand SelectNthTileCommand { get; private set; }

		public TileSelectionStepViewModel(ISelectionService selectionService, ISelectionModeToggle selectionModeToggle,
			ILicenseService licenseService)
		{
			this.selectionService = selectionService;
			this.selectionModeToggle = selectionModeToggle;
			CanEdit = licenseService.GetLicense(LicenseOptionName.SingleTileOption).IsActivated;

			SelectNthTileCommand = new MapsCommand(_ => SelectNthTile(), () => true, nameof(SelectNthTileCommand), false);

		}

		/// <summary>
		/// Walks the tiles in acquisition order and counts only queued ones. With N = 3 it picks
		/// the 3rd, 6th, 9th and later queued tiles. The selection is published with events, so the
		/// change handler rewrites the list.
		/// </summary>
		private void SelectNthTile()
		{
			List<ITile> selectedTiles = new List<ITile>();
			List<Point> totalTiles = TileAcquisitionOrderCalculator.OrderTiles((int)tileLayer.Columns, (int)tileLayer.Rows, tileLayer.TileAcquisitionOrder);
			var counter = 1;
			foreach (var totalTile in totalTiles)
			{
				var tile = tileLayer.Tiles[totalTile.X, totalTile.Y];
				if (tile.Queued)
				{
					if (counter == ValueNthTile)
					{
						selectedTiles.Add(tile);
						counter = 1;
					}
					else
					{
						counter++;
					}
				}
			}
			selectionService.SelectTiles(selectedTiles, suppressEvents: false);
		}

		public void StartSelection(string autofunctionName, ITileLayer tileLayer,
			ISelectedTileList selectedTileList, Func<string, bool> validateName)
		{
			this.tileLayer = tileLayer;
			// A null validator is replaced with one that accepts every name.
			this.validateName = validateName ?? (x => true);
			this.selectedTileList = selectedTileList;
			AutofunctionName = autofunctionName;

			// The stored name goes through the validator, so a name the validator rejects makes
			// StartSelection throw.
			SelectedTileListName = selectedTileList.Name;

			var selectedTilesForTileLayer = new List<ITile>();

			foreach (var coord in selectedTileList.SelectedTiles)
			{
				// Stored coordinates that fall outside the layer's current size are dropped.
				if (coord.Column < tileLayer.Columns && coord.Row < tileLayer.Rows)
				{
					var tile = tileLayer.Tiles[coord.Column, coord.Row];
					selectedTilesForTileLayer.Add(tile);
				}
			}

			MaximumNthTile = tileLayer.Tiles.Count();
			// N defaults to the column count. It is set after MaximumNthTile because the setter
			// checks against that maximum.
			ValueNthTile = (int)tileLayer.Columns;

			// Unsubscribing before the initial SelectTiles keeps the load from rewriting the list.
			// It also prevents a double subscription if StartSelection runs again.
			selectionService.SelectedTilesChanged -= SelectionService_SelectedTilesChanged;
			selectionModeToggle.SelectionMode = CanEdit ? SelectionMode.MultiTileSelection : SelectionMode.ViewingTileSelection;
			selectionService.SelectTiles(selectedTilesForTileLayer, suppressEvents: false);
			selectionService.SelectedTilesChanged += SelectionService_SelectedTilesChanged;
		}

		public void FinishSelection()
		{
			// The check runs before the selection is cleared, because clearing would always make
			// it report nothing selected.
			CheckIfTilesSelected();
			selectionService.SelectedTilesChanged -= SelectionService_SelectedTilesChanged;
			selectionModeToggle.SelectionMode = SelectionMode.NoSelection;
			selectionService.ClearSelectedTiles();
		}

		private void SelectionService_SelectedTilesChanged(object sender, EventArgs e)
		{
			selectedTileList.ClearTiles();
			// The list is rebuilt in full on every change and keeps only tiles from this step's
			// layer.
			selectedTileList.AddTiles(selectionService.SelectedTiles.Where(tile => tile.TileLayerGuid == tileLayer.Guid));
		}

		private bool IsNameValid(string value)
		{
			return validateName(value);
		}

		private void CheckIfTilesSelected()
		{
			if (selectionService.SelectedTiles.Count == 0)
			{
				DialogService.ShowMessage("Tile selection not confirmed", "No tiles were selected. This autofunction won't run. If you wish to select any tiles, please press Select button");
			}
		}

		protected override void OnDispose(bool disposing)
		{
			if (disposing)
			{
				// Detaching the handler stops the service from calling into this view model after
				// it is disposed.
				selectionService.SelectedTilesChanged -= SelectionService_SelectedTilesChanged;
			}

			base.OnDispose(disposing);
		}
	}
}
