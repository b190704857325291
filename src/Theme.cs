/*
 * Holds the shared palette, fonts and text factory that the controls draw from, plus the KeyNav
 * flag that EmButton and EmToggle check before showing a focus ring.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace EmberSetup
{
	internal static class Theme
	{
		public static bool KeyNav;
		public static readonly Brush
			Base = FromHex("#171513"), Hero = FromHex("#110F0D"), Edge = FromHex("#2A2622"),
			Ink0 = FromHex("#F4F0EB"), Ink1 = FromHex("#E8E3DD"), Ink2 = FromHex("#C9C2BA"),
			Ink3 = FromHex("#A9A39C"), Ink4 = FromHex("#7D766E"),
			Well = FromHex("#211E1B"), WellEdge = FromHex("#3D3731"),
			Raise = FromHex("#2D2924"), RaiseHover = FromHex("#36302A"),
			Ember = FromHex("#FF6A1A"), EmberHover = FromHex("#FF8436"), EmberInk = FromHex("#140A04"),
			EmberSoft = FromHex("#59FF6A1A"), Danger = FromHex("#FF7A66");

		/// <summary>
		/// Each family names a fallback after the comma, used when the first font is not installed.
		/// </summary>
		public static readonly FontFamily
			Sans = new FontFamily("Segoe UI Variable Text, Segoe UI"),
			Display = new FontFamily("Segoe UI Variable Display, Segoe UI"),
			Mono = new FontFamily("Cascadia Mono, Consolas"),
			Icons = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");

		/// <summary>
		/// Parses a hex colour string, with or without an alpha pair, and freezes the brush so
		/// every control can share it.
		/// </summary>
		public static SolidColorBrush FromHex(string hex)
		{
			var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
			b.Freeze();
			return b;
		}

		/// <summary>
		/// Text wraps by default, and callers that need a single line, such as EmButton, turn
		/// wrapping off. A null family falls back to Sans.
		/// </summary>
		public static System.Windows.Controls.TextBlock MakeText(string text, double size, Brush fg, FontWeight weight, FontFamily family)
		{
			return new System.Windows.Controls.TextBlock {
				Text = text, FontSize = size, Foreground = fg,
				FontWeight = weight, FontFamily = family ?? Sans,
				TextWrapping = TextWrapping.Wrap
			};
		}

		/// <summary>
		/// Normal weight in the Sans family.
		/// </summary>
		public static System.Windows.Controls.TextBlock MakeText(string text, double size, Brush fg)
		{
			return MakeText(text, size, fg, FontWeights.Normal, null);
		}
	}
}
