using System;
using System.Drawing;

namespace Maps.UI.Views {
	/// <summary>
	/// Describes how to represent a Field of View, for purposes such as drawing a band of selectable Tiles at low zoom.
	/// </summary>
	public struct FovDescriptor {

		/// <summary>
		/// Label of the band.
		/// </summary>
		public string Label { get; private set; }

		/// <summary>
		/// Color of the text label for the band
		/// </summary>
		public Color? LabelTextColor { get; private set; }

		/// <summary>
		/// Color of the background of the text label for the band
		/// </summary>
		public Color? LabelBackgroundColor { get; private set; }

		/// <summary>
		/// ctor
		/// </summary>
		/// <param name="label">Label of the band</param>
		/// <param name="labelColor">Color of the text label for the band.</param>
        /// <param name="BackgroundSubLevel1Color">Color of the background of the text label for the band</param>
		public FovDescriptor(string label = null, Color? labelColor = null, Color? BackgroundSubLevel1Color = null) : this() {
			Label = label;
			LabelTextColor = labelColor;
			LabelBackgroundColor = BackgroundSubLevel1Color;
		}

		/// <summary>
		/// Two descriptors are equal only when label, text color and background color all match; a
		/// boxed value of any other type is never equal.
		/// </summary>
		public override bool Equals(object obj) {
			if (obj is FovDescriptor) {
				var other = (FovDescriptor)obj;
				return
					(other.Label == this.Label) &&
					(other.LabelTextColor == LabelTextColor) &&
					(other.LabelBackgroundColor == LabelBackgroundColor);
			}else{
				return false;
			}
		}

		/// <summary>
		/// Falls back to the default struct hash rather than combining the three compared
		/// properties.
		/// </summary>
		public override int GetHashCode() {
			return base.GetHashCode();
		}

		/// <summary>
		/// Value comparison through Equals, so two separately built descriptors with the same label
		/// and colors compare equal.
		/// </summary>
		public static bool operator ==(FovDescriptor left, FovDescriptor right) {
			return left.Equals(right);
		}

		public static bool operator !=(FovDescriptor left, FovDescriptor right) {
			return !left.Equals(right);
		}
	}
}
