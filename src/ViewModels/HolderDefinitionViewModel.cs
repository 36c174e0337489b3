/*
 * Wraps one holder definition for display, exposing its name, manufacturer, part number and
 * version as text. Each getter reads straight from the wrapped definition on every access, so the
 * values track the definition and nothing is cached.
 */
namespace Maps.UI.ViewModels
{
	public class HolderDefinitionViewModel : ViewModelBase
	{
		private Rendario.Applications.Perseus.HolderManager.HolderDefinition holderDefinition;

		public HolderDefinitionViewModel(Rendario.Applications.Perseus.HolderManager.HolderDefinition holderDefinition)
		{
			this.holderDefinition = holderDefinition;
		}

		public Rendario.Applications.Perseus.HolderManager.HolderDefinition HolderDefinition
		{
			get
			{
				return holderDefinition;
			}
		}

		public string DisplayName
		{
			get
			{
				// A null or empty name is shown as "-" so the view never displays a blank cell.
				// The manufacturer, part number and version getters below follow the same rule.
				if (string.IsNullOrEmpty(holderDefinition.Name))
				{
					return "-";
				}
				return holderDefinition.Name;
			}
		}

		public string Manufacturer
        {
			get
			{
				if (string.IsNullOrEmpty(holderDefinition.Manufacturer))
				{
					return "-";
				}
				return holderDefinition.Manufacturer;
			}               		
        }

		public string MfrPartNumber
        {
			get
			{
				if (string.IsNullOrEmpty(holderDefinition.MfrPartNumber))
				{
					return "-";
				}
				return holderDefinition.MfrPartNumber;
			}
        }

		public string VersionNumber
        {
			get
			{
				if (string.IsNullOrEmpty(holderDefinition.VersionNumber))
				{
					return "-";
				}
				return holderDefinition.VersionNumber;
			}
		}
	}
}
