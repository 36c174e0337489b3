/*
 * Menu entry tied to one tile layer. With a null template it reads "New Template..." and its
 * command builds a template from the layer and hands it to OnCreateTemplate. With a template it
 * shows the template's display name, follows renames, and its command copies the layer into that
 * template. Dispose or Reset unhooks the rename handler.
 */
using System;
using System.ComponentModel;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Services;
using Maps.Plugins.ViewModels;
using Maps.Plugins.Interfaces;

namespace Maps.UI.ViewModels.LayerControlViewModels
{
	public class TemplateMenuItem : ViewModelBase
	{
		private readonly ITileLayerService tileLayerService;
		private readonly TileLayer tileLayer;
		private TileSetTemplate template;
		private string text;
		private string automationId;
		/// <summary>
		/// Trim strips these only from the ends, so "New Template..." becomes "New Template" while
		/// inner spaces stay.
		/// </summary>
		private static readonly char[] CharsToTrimAutomationId = { '.', ' ' };

		public TemplateMenuItem(TileLayer tileLayer, TileSetTemplate template)
		{
			tileLayerService = MapsServices.GetService<ITileLayerService>();
			this.tileLayer = tileLayer;
			this.template = template;

			if (template == null)
			{
				Text = "New Template...";
				Command = new MapsCommand(_ =>
				{
					CreateNewTemplate();
				}, "CreateNewTemplateCommand", false);
			}
			else
			{
				template.PropertyChanged += template_PropertyChanged;
				Text = template.DisplayName;
				Command = new MapsCommand(_ =>
				{
					SaveToTemplate();
				}, "SaveToTemplateCommand", false);
			}

			// Computed once from the initial text.
			AutomationId = Text.Trim(CharsToTrimAutomationId);
		}

		protected override void OnDispose(bool disposing)
		{
			if (disposing && template != null)
			{
				template.PropertyChanged -= template_PropertyChanged;
			}

			base.OnDispose(disposing);
		}

		/// <summary>
		/// Drops the template and its handler so renames no longer reach Text; Text and Command are
		/// left as they are.
		/// </summary>
		public void Reset()
		{
			if (template != null)
			{
				template.PropertyChanged -= template_PropertyChanged;
				template = null;
			}
		}

		private void template_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "DisplayName")
			{
				// Only Text follows a rename; AutomationId keeps its constructor value.
				Text = template.DisplayName;
			}
		}

		public string Text
		{
			get
			{
				return text;
			}

			private set
			{
				// Skips the notification when the value is unchanged.
				if (text != value)
				{
					text = value;
					OnPropertyChanged("Text");
				}
			}
		}

		public string AutomationId
		{
			get
			{
				return automationId;
			}

			private set
			{
				if (automationId != value)
				{
					automationId = value;
					OnPropertyChanged("AutomationId");
				}
			}
		}

		public IMapsCommand Command { get; }

		private void CreateNewTemplate()
		{
			// The local shadows the field; the new template is passed on rather than stored in
			// this item.
			TileSetTemplate template = tileLayerService.CreateTemplateFromTileLayer(tileLayer);
			OnCreateTemplate(template);
		}

		private void SaveToTemplate()
		{
			tileLayerService.CopyTileLayerToTemplate(tileLayer, template);
		}
	}
}
