/*
 * Supplies the animated controls of the installer window: a shared motion helper, a push button,
 * an on/off switch and a progress bar. Fades and moves go through Motion.Prop, which either eases
 * a double property toward a target or, when animation is off, stops any running animation and
 * sets the value at once. Because of that, all three controls follow the same Still flag and
 * system setting. Each control stacks layers in a Grid, where later children draw on top, and
 * shows a state change by fading or moving those layers rather than by swapping brushes.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace EmberSetup
{
	internal static class Motion
	{
		/// <summary>
		/// When true, On reports false, so every transition through Prop snaps to its end value and
		/// neither sheen animation starts.
		/// </summary>
		public static bool Still;
		/// <summary>
		/// Shared ease-out curve that Prop gives to every animation it starts.
		/// </summary>
		static readonly IEasingFunction Out = new QuadraticEase { EasingMode = EasingMode.EaseOut };

		/// <summary>
		/// False when Still is set; otherwise follows the Windows client-area animation setting,
		/// and falls back to true if reading that setting throws.
		/// </summary>
		public static bool On
		{
			get
			{
				if (Still) return false;
				try { return SystemParameters.ClientAreaAnimation; } catch { return true; }
			}
		}

		/// <summary>
		/// Builds a gradient from stops written as offset:color and split at the first colon, so
		/// each stop must contain one; "0.5:#38FF9B5C" adds a stop at offset 0.5. Offsets parse
		/// with the invariant culture, so a decimal point works under any locale. Vertical
		/// gradients run top to bottom and horizontal ones left to right, in relative coordinates.
		/// </summary>
		public static LinearGradientBrush MakeGradient(bool horizontal, params string[] stops)
		{
			var b = new LinearGradientBrush {
				StartPoint = new Point(0, 0),
				EndPoint = horizontal ? new Point(1, 0) : new Point(0, 1)
			};
			foreach (var s in stops)
			{
				var i = s.IndexOf(':');
				b.GradientStops.Add(new GradientStop(
					(Color)ColorConverter.ConvertFromString(s.Substring(i + 1)),
					double.Parse(s.Substring(0, i), System.Globalization.CultureInfo.InvariantCulture)));
			}
			// Freezing makes the brush read-only, so one instance can be shared by many elements.
			b.Freeze();
			return b;
		}

		public static Color ColorFromHex(string hex)
		{
			return (Color)ColorConverter.ConvertFromString(hex);
		}

		public static void FadeTo(UIElement e, double v, int ms)
		{
			Prop(e, UIElement.OpacityProperty, v, ms);
		}

		/// <summary>
		/// Moves a double dependency property of any animatable object toward v over ms
		/// milliseconds. Only a target is given, so a call that interrupts a running animation
		/// starts from the current on-screen value instead of jumping.
		/// </summary>
		public static void Prop(DependencyObject d, DependencyProperty p, double v, int ms)
		{
			var a = (IAnimatable)d;
			// With motion off or a zero or negative duration, the running animation is removed
			// first, because its held value would otherwise keep overriding the value set next.
			if (!On || ms <= 0)
			{
				a.BeginAnimation(p, null);
				d.SetValue(p, v);
				return;
			}
			a.BeginAnimation(p, new DoubleAnimation(v, TimeSpan.FromMilliseconds(ms)) { EasingFunction = Out });
		}
	}

	/// <summary>
	/// Rounded button whose look depends on a kind chosen from its background brush; Click is
	/// raised through Fire after a mouse release or on Return or Space.
	/// </summary>
	internal class EmButton : System.Windows.Controls.Border
	{
		enum Kind { Primary, Secondary, Ghost }

		readonly Kind kind;
		readonly System.Windows.Controls.Border hoverFace, gloss, shade, rim;
		readonly System.Windows.Controls.Canvas sheenHost;
		readonly Rectangle sheen;
		readonly System.Windows.Media.Effects.DropShadowEffect fx;
		readonly System.Windows.Controls.TextBlock label;
		readonly Brush rimRest;
		readonly TranslateTransform nudge = new TranslateTransform();
		bool sheenBusy;

		public event Action Click;

		public EmButton(string text, Brush bg, Brush hover, Brush fg, double height)
		{
			// Kind is chosen by reference: only the exact Brushes.Transparent instance makes a
			// Ghost and only the Theme.Ember instance makes a Primary; any other brush, even one
			// of the same colour, gives a Secondary.
			kind = bg == Brushes.Transparent ? Kind.Ghost : bg == Theme.Ember ? Kind.Primary : Kind.Secondary;
			CornerRadius = new CornerRadius(10); Height = height;
			MinWidth = 96; Cursor = System.Windows.Input.Cursors.Hand;
			Focusable = true; FocusVisualStyle = null;
			// This transform is what Press shifts down by one pixel, so it is kept in a field.
			RenderTransform = nudge;

			Brush face;
			string glossTop;
			// Primary ignores the bg and hover arguments and draws fixed orange gradients with a
			// warm shadow; the other kinds use bg as the resting fill and hover as the hover face.
			if (kind == Kind.Primary)
			{
				Background = Motion.MakeGradient(false, "0:#FFFF9348", "1:#FFF05A0E");
				face = Motion.MakeGradient(false, "0:#FFFFA762", "1:#FFFF6C1A");
				rimRest = Motion.MakeGradient(false, "0:#B8FFE4CC", "0.5:#38FF9B5C", "1:#FFB23B06");
				glossTop = "#38FFFFFF";
				fx = new System.Windows.Media.Effects.DropShadowEffect { Color = Motion.ColorFromHex("#FF5A0E"), BlurRadius = 14, ShadowDepth = 3, Direction = 270, Opacity = 0.32 };
			}
			else
			{
				Background = kind == Kind.Ghost ? Brushes.Transparent : bg;
				face = hover;
				rimRest = Motion.MakeGradient(false, "0:#3CFFFFFF", "0.5:#14FFFFFF", "1:#D00F0D0B");
				glossTop = "#17FFFFFF";
				// A Ghost starts with a fully transparent shadow, so it shows none until hovered.
				fx = new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.Black, BlurRadius = 6, ShadowDepth = 1.5, Direction = 270, Opacity = kind == Kind.Ghost ? 0 : 0.4 };
			}
			Effect = fx;

			var inner = new System.Windows.Controls.Grid();
			// Rounded clip — child borders do not clip to the parent's corners themselves.
			inner.SizeChanged += delegate { inner.Clip = new RectangleGeometry(new Rect(0, 0, inner.ActualWidth, inner.ActualHeight), 10, 10); };
			// Children are added in drawing order: hover face, gloss, sheen, press shade, label,
			// and the rim on top.
			hoverFace = new System.Windows.Controls.Border { Background = face, Opacity = 0, IsHitTestVisible = false };
			inner.Children.Add(hoverFace);

			// The gloss covers the top 55 percent; for a height of 40 that is Math.Round(22) = 22
			// pixels.
			gloss = new System.Windows.Controls.Border {
				Background = Motion.MakeGradient(false, "0:" + glossTop, "1:#00FFFFFF"),
				Height = Math.Round(height * 0.55), VerticalAlignment = VerticalAlignment.Top,
				IsHitTestVisible = false, Opacity = kind == Kind.Ghost ? 0 : 1
			};
			inner.Children.Add(gloss);

			// At left -70 the 44-pixel sheen starts fully outside the left edge; with top -6 it
			// overhangs the button by 6 pixels above and below.
			sheen = new Rectangle { Width = 44, Height = height + 12, IsHitTestVisible = false, RenderTransform = new SkewTransform(-22, 0), Fill = Motion.MakeGradient(true, "0:#00FFFFFF", "0.5:#5CFFF1E0", "1:#00FFFFFF") };
			sheenHost = new System.Windows.Controls.Canvas { IsHitTestVisible = false, Children = { sheen } };
			System.Windows.Controls.Canvas.SetLeft(sheen, -70);
			System.Windows.Controls.Canvas.SetTop(sheen, -6);
			// Only a Primary button gets the sheen layer, which matches Warm calling Sweep only
			// for that kind.
			if (kind == Kind.Primary) inner.Children.Add(sheenHost);

			shade = new System.Windows.Controls.Border { Background = Motion.MakeGradient(false, "0:#26000000", "1:#14000000"), Opacity = 0, IsHitTestVisible = false };
			inner.Children.Add(shade);

			label = Theme.MakeText(text, 14, fg, FontWeights.SemiBold, null);
			label.TextWrapping = TextWrapping.NoWrap;
			label.VerticalAlignment = VerticalAlignment.Center;
			label.HorizontalAlignment = HorizontalAlignment.Center;
			label.Margin = new Thickness(20, 0, 20, 0);
			inner.Children.Add(label);

			rim = new System.Windows.Controls.Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), BorderBrush = rimRest, IsHitTestVisible = false, Opacity = kind == Kind.Ghost ? 0 : 1 };
			inner.Children.Add(rim);

			Child = inner;

			// Mouse down is marked handled and only starts the press; the release lifts the press
			// and calls Fire, which checks IsEnabled itself.
			MouseEnter += delegate { if (IsEnabled) Warm(true); };
			MouseLeave += delegate { Warm(false); Press(false); };
			MouseLeftButtonDown += delegate(object s, System.Windows.Input.MouseButtonEventArgs e) { e.Handled = true; if (IsEnabled) Press(true); };
			MouseLeftButtonUp += delegate(object s, System.Windows.Input.MouseButtonEventArgs e) { e.Handled = true; Press(false); Fire(); };
			// Return or Space presses and fires at once on key down; the next key up releases the
			// press.
			KeyDown += delegate(object s, System.Windows.Input.KeyEventArgs e) { if (e.Key == System.Windows.Input.Key.Return || e.Key == System.Windows.Input.Key.Space) { e.Handled = true; Press(true); Fire(); } };
			KeyUp += delegate { Press(false); };
			// The ring appears only while Theme.KeyNav is set, so focus gained while it is false
			// shows no ring.
			GotKeyboardFocus += delegate { if (Theme.KeyNav) Ring(true); };
			LostKeyboardFocus += delegate { Ring(false); };
			// Disabling dims the button to 40 percent and drops any hover or press look, so it
			// does not stay lit.
			IsEnabledChanged += delegate { Opacity = IsEnabled ? 1 : 0.4; if (!IsEnabled) { Warm(false); Press(false); } };
		}

		/// <summary>
		/// Click is raised only while enabled and only when a handler is attached.
		/// </summary>
		public void Fire() { if (IsEnabled && Click != null) Click(); }

		/// <summary>
		/// Shows a state without input: "hover", "press" (hover plus press) or "focus"; any other
		/// string, null included, does nothing.
		/// </summary>
		public void Preview(string state)
		{
			if (state == "hover") Warm(true);
			else if (state == "press") { Warm(true); Press(true); }
			else if (state == "focus") Ring(true);
		}

		/// <summary>
		/// Hover fades in over 150 ms and out over 220 ms. Primary also deepens its shadow from
		/// opacity 0.32 and blur 14 to 0.62 and 22 and starts a sweep. The other kinds raise shadow
		/// opacity to 0.5 and return it to 0 for Ghost or 0.4 for Secondary.
		/// </summary>
		void Warm(bool on)
		{
			Motion.FadeTo(hoverFace, on ? 1 : 0, on ? 150 : 220);
			// A Ghost rim that shows the focus ring (any brush but rimRest) stays when the pointer
			// leaves.
			if (kind == Kind.Ghost) { Motion.FadeTo(gloss, on ? 1 : 0, on ? 150 : 220); Motion.FadeTo(rim, on || rim.BorderBrush != rimRest ? 1 : 0, on ? 150 : 220); }
			if (kind == Kind.Primary)
			{
				Motion.Prop(fx, System.Windows.Media.Effects.DropShadowEffect.OpacityProperty, on ? 0.62 : 0.32, 200);
				Motion.Prop(fx, System.Windows.Media.Effects.DropShadowEffect.BlurRadiusProperty, on ? 22 : 14, 200);
				if (on) Sweep();
			}
			else Motion.Prop(fx, System.Windows.Media.Effects.DropShadowEffect.OpacityProperty, on ? 0.5 : (kind == Kind.Ghost ? 0 : 0.4), 200);
		}

		/// <summary>
		/// Runs the sheen once across the button over 900 ms, from -70 to ActualWidth + 30; for a
		/// 120-pixel button that is -70 to 150. sheenBusy stops a new hover from restarting a sweep
		/// in progress and is cleared on Completed. The finished animation holds the sheen past the
		/// right edge until the next sweep starts it from -70 again.
		/// </summary>
		void Sweep()
		{
			if (!Motion.On || sheenBusy) return;
			sheenBusy = true;
			var a = new DoubleAnimation(-70, ActualWidth + 30, TimeSpan.FromMilliseconds(900)) { EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
			a.Completed += delegate { sheenBusy = false; };
			sheen.BeginAnimation(System.Windows.Controls.Canvas.LeftProperty, a);
		}

		/// <summary>
		/// Press takes 50 ms going down and 140 ms coming back. The shade darkens, the button drops
		/// one pixel and the shadow shortens to depth 1, then returns to the constructor's depth of
		/// 3 for Primary or 1.5 otherwise.
		/// </summary>
		void Press(bool down)
		{
			Motion.FadeTo(shade, down ? 1 : 0, down ? 50 : 140);
			Motion.Prop(nudge, TranslateTransform.YProperty, down ? 1 : 0, down ? 50 : 140);
			Motion.Prop(fx, System.Windows.Media.Effects.DropShadowEffect.ShadowDepthProperty, down ? 1 : (kind == Kind.Primary ? 3 : 1.5), down ? 50 : 140);
		}

		/// <summary>
		/// Swaps the rim to a thicker focus brush, light orange on Primary and Ember on the others,
		/// and back to rimRest. Warm compares the brush with rimRest, so restoring that same
		/// instance lets a Ghost rim fade out again on leave.
		/// </summary>
		void Ring(bool on)
		{
			rim.BorderThickness = new Thickness(on ? 1.5 : 1);
			rim.BorderBrush = on ? (kind == Kind.Primary ? Theme.FromHex("#FFFFD9B8") : Theme.Ember) : rimRest;
			if (kind == Kind.Ghost) Motion.FadeTo(rim, on ? 1 : 0, 120);
		}
	}

	/// <summary>
	/// Switch with a label. A click or Space flips On and animates the bead, the orange fill and
	/// the glow.
	/// </summary>
	internal class EmToggle : System.Windows.Controls.StackPanel
	{
		public bool On { get; private set; }
		readonly System.Windows.Controls.Border bead, onFill, onRim, ring, track;
		readonly System.Windows.Media.Effects.DropShadowEffect glow;

		public EmToggle(string text, bool on)
		{
			Orientation = System.Windows.Controls.Orientation.Horizontal;
			Cursor = System.Windows.Input.Cursors.Hand;
			Focusable = true; FocusVisualStyle = null;
			Background = System.Windows.Media.Brushes.Transparent;
			glow = new System.Windows.Media.Effects.DropShadowEffect { Color = Motion.ColorFromHex("#FF6A1A"), BlurRadius = 10, ShadowDepth = 0, Opacity = 0 };

			// The track is 36 by 20; the 14-pixel bead sits at top 3 and moves between left 3 and
			// left 19, leaving a 3-pixel gap at either end.
			var sw = new System.Windows.Controls.Grid { Width = 36, Height = 20, VerticalAlignment = VerticalAlignment.Center };
			track = new System.Windows.Controls.Border { CornerRadius = new CornerRadius(10), Background = Motion.MakeGradient(false, "0:#FF100E0C", "1:#FF1D1A17"), Effect = glow };
			sw.Children.Add(track);
			sw.Children.Add(new System.Windows.Controls.Border { CornerRadius = new CornerRadius(10), Margin = new Thickness(1), Height = 8, VerticalAlignment = VerticalAlignment.Top, Background = Motion.MakeGradient(false, "0:#66000000", "1:#00000000"), IsHitTestVisible = false });
			sw.Children.Add(new System.Windows.Controls.Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), BorderBrush = Motion.MakeGradient(false, "0:#FF080706", "1:#FF4A433B"), IsHitTestVisible = false });
			onFill = new System.Windows.Controls.Border { CornerRadius = new CornerRadius(10), Background = Motion.MakeGradient(false, "0:#FFFF9348", "1:#FFF05A0E"), Opacity = 0, IsHitTestVisible = false,
				Child = new System.Windows.Controls.Border { CornerRadius = new CornerRadius(9, 9, 0, 0), Margin = new Thickness(1, 1, 1, 0), Height = 9, VerticalAlignment = VerticalAlignment.Top, Background = Motion.MakeGradient(false, "0:#40FFFFFF", "1:#00FFFFFF") } };
			sw.Children.Add(onFill);
			onRim = new System.Windows.Controls.Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), BorderBrush = Motion.MakeGradient(false, "0:#B8FFE4CC", "0.5:#40FF9B5C", "1:#FFB23B06"), Opacity = 0, IsHitTestVisible = false };
			sw.Children.Add(onRim);
			// The bead keeps a shadow of its own.
			bead = new System.Windows.Controls.Border {
				Width = 14, Height = 14, CornerRadius = new CornerRadius(7), BorderThickness = new Thickness(1),
				Background = Motion.MakeGradient(false, "0:#FFFFFBF6", "1:#FFD2C8BD"), BorderBrush = Motion.MakeGradient(false, "0:#80FFFFFF", "1:#40000000"),
				Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.Black, BlurRadius = 3, ShadowDepth = 1, Direction = 270, Opacity = 0.5 },
				IsHitTestVisible = false
			};
			var beadHost = new System.Windows.Controls.Canvas { IsHitTestVisible = false, Children = { bead } };
			System.Windows.Controls.Canvas.SetTop(bead, 3);
			sw.Children.Add(beadHost);
			// The focus ring reaches 3 pixels beyond the track on every side, and its radius of 13
			// keeps it parallel to the track's radius of 10.
			ring = new System.Windows.Controls.Border { CornerRadius = new CornerRadius(13), Margin = new Thickness(-3), BorderThickness = new Thickness(1.5), BorderBrush = Theme.Ember, Opacity = 0, IsHitTestVisible = false };
			sw.Children.Add(ring);

			var label = Theme.MakeText(text, 14, Theme.Ink1);
			label.Margin = new Thickness(12, 0, 0, 0);
			label.VerticalAlignment = VerticalAlignment.Center;
			Children.Add(sw);
			Children.Add(label);

			// The starting state is applied without animation, so the switch appears already in
			// place.
			Set(on, false);

			// Down is only marked handled; the flip happens on release.
			MouseLeftButtonDown += delegate(object s, System.Windows.Input.MouseButtonEventArgs e) { e.Handled = true; };
			MouseLeftButtonUp += delegate(object s, System.Windows.Input.MouseButtonEventArgs e) { e.Handled = true; Set(!On, true); };
			KeyDown += delegate(object s, System.Windows.Input.KeyEventArgs e) { if (e.Key == System.Windows.Input.Key.Space) { e.Handled = true; Set(!On, true); } };
			GotKeyboardFocus += delegate { if (Theme.KeyNav) Motion.FadeTo(ring, 1, 120); };
			LostKeyboardFocus += delegate { Motion.FadeTo(ring, 0, 160); };
		}

		/// <summary>
		/// Sets On and moves every layer to match, over 200 ms when animated and 0 otherwise, which
		/// Prop treats as an immediate set. In the off state the bead is at 80 percent opacity and
		/// the glow is hidden.
		/// </summary>
		void Set(bool on, bool animate)
		{
			On = on;
			var ms = animate ? 200 : 0;
			Motion.Prop(bead, System.Windows.Controls.Canvas.LeftProperty, on ? 19 : 3, ms);
			Motion.FadeTo(onFill, on ? 1 : 0, ms); Motion.FadeTo(onRim, on ? 1 : 0, ms);
			Motion.FadeTo(bead, on ? 1 : 0.8, ms);
			Motion.Prop(glow, System.Windows.Media.Effects.DropShadowEffect.OpacityProperty, on ? 0.38 : 0, ms);
		}
	}

	// A ribbon of light moves through the fill while work runs.
	internal class EmProgress : System.Windows.Controls.Grid
	{
		readonly System.Windows.Controls.Border fill;
		readonly System.Windows.Controls.Canvas sheenHost;
		readonly Rectangle sheen;
		/// <summary>
		/// Fraction complete, kept between 0 and 1 by Value.
		/// </summary>
		double current;

		public EmProgress()
		{
			// Layers from back to front are the dark track, a top inner shadow, the rim, and last
			// the fill, which sits 1 pixel inside on every side.
			Height = 10;
			Children.Add(new System.Windows.Controls.Border {
				Background = Motion.MakeGradient(false, "0:#FF0F0D0B", "1:#FF1C1916"), CornerRadius = new CornerRadius(5)
			});
			Children.Add(new System.Windows.Controls.Border {
				CornerRadius = new CornerRadius(5), Margin = new Thickness(1), Height = 5,
				VerticalAlignment = VerticalAlignment.Top,
				Background = Motion.MakeGradient(false, "0:#70000000", "1:#00000000"), IsHitTestVisible = false
			});
			Children.Add(new System.Windows.Controls.Border {
				CornerRadius = new CornerRadius(5), BorderThickness = new Thickness(1),
				BorderBrush = Motion.MakeGradient(false, "0:#FF070605", "1:#FF433C35"), IsHitTestVisible = false
			});

			sheen = new Rectangle { Width = 90, Height = 8, Fill = Motion.MakeGradient(true, "0:#00FFFFFF", "0.5:#6EFFECC8", "1:#00FFFFFF") };
			sheenHost = new System.Windows.Controls.Canvas { Children = { sheen } };

			// Everything that moves lives on the face; the face is clipped to the fill.
			var face = new System.Windows.Controls.Grid { Margin = new Thickness(0) };
			face.Children.Add(new System.Windows.Controls.Border { CornerRadius = new CornerRadius(4), Background = Motion.MakeGradient(false, "0:#FFFF9348", "1:#FFF05A0E") });
			face.Children.Add(new System.Windows.Controls.Border {
				CornerRadius = new CornerRadius(4, 4, 0, 0), Height = 4, VerticalAlignment = VerticalAlignment.Top,
				Background = Motion.MakeGradient(false, "0:#52FFFFFF", "1:#00FFFFFF"), IsHitTestVisible = false
			});
			face.Children.Add(sheenHost);
			face.SizeChanged += delegate { face.Clip = new RectangleGeometry(new Rect(0, 0, face.ActualWidth, face.ActualHeight), 4, 4); };

			// The fill starts at zero width and grows from the left; the face is its child, so the
			// face and its clip follow the fill's width.
			fill = new System.Windows.Controls.Border {
				Margin = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Left, Width = 0,
				Child = face,
				Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Motion.ColorFromHex("#FF6A1A"), BlurRadius = 8, ShadowDepth = 0, Opacity = 0.45 }
			};
			Children.Add(fill);

			// A resize recomputes the width at once without animation, so the fill follows the bar
			// during layout.
			SizeChanged += delegate { Apply(false); };
			Loaded += delegate {
				// With motion off the sheen is parked and hidden. Otherwise it loops every 2.4
				// seconds from -90, just off the left, to the bar width or 200, whichever is
				// larger; that width is read once, when the bar loads.
				if (!Motion.On)
				{
					System.Windows.Controls.Canvas.SetLeft(sheen, 0);
					sheen.Visibility = Visibility.Hidden;
					return;
				}
				var a = new DoubleAnimation(-90, Math.Max(200, ActualWidth), TimeSpan.FromMilliseconds(2400)) { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever };
				sheen.BeginAnimation(System.Windows.Controls.Canvas.LeftProperty, a);
			};
		}

		public double Value
		{
			get { return current; }
			// Out-of-range values are clamped, so 1.3 becomes 1 and -0.2 becomes 0, and the fill
			// then animates to the new width.
			set { current = Math.Max(0, Math.Min(1, value)); Apply(true); }
		}

		/// <summary>
		/// Stops the looping sheen and hides it; the fill keeps its width.
		/// </summary>
		public void Settle()
		{
			sheen.BeginAnimation(System.Windows.Controls.Canvas.LeftProperty, null);
			sheen.Visibility = Visibility.Hidden;
		}

		void Apply(bool animate)
		{
			// The 2 pixels are the fill's two 1-pixel margins; for an ActualWidth of 302 and a
			// value of 0.5 the fill is 150 wide. Before layout, ActualWidth is 0 and Math.Max
			// keeps the width at 0.
			var w = Math.Max(0, (ActualWidth - 2) * current);
			if (animate && Motion.On)
				fill.BeginAnimation(System.Windows.FrameworkElement.WidthProperty, new DoubleAnimation(w, TimeSpan.FromMilliseconds(300)) { EasingFunction = new QuadraticEase() });
			else
			{
				// The held animation is removed first, or it would keep overriding the Width set
				// next.
				fill.BeginAnimation(System.Windows.FrameworkElement.WidthProperty, null);
				fill.Width = w;
			}
		}
	}
}
