/*
 * A circular progress gauge defined in XAML: a SkiaSharp canvas draws a grey 270-degree track and
 * overlays a coloured arc proportional to TopNumber over BottomNumber, while labels show the top
 * value, the bottom value, a rounded percentage and an upper-cased caption. Each setting is a
 * bindable property whose static change handler casts the bindable to FillMeter and pushes the new
 * value into the named child elements. Handlers that affect the arc call InvalidateSurface, so
 * DrawMeter repaints by reading the current property values. The top value can come in as an int
 * or a float, and drawing and percentage use the larger of the two.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using Forms9Patch;
using Galnovik.XamarinForms.Themes;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
	public partial class FillMeter : AbsoluteLayout, INotifyPropertyChanged
	{
		/// <summary>
		/// TopNumberInt and TopNumberFloat feed one displayed value. The int handler formats with
		/// no decimals and the float handler with one, and whichever changed last sets the top
		/// label's text.
		/// </summary>
		public static readonly BindableProperty TopNumberIntProperty =
			BindableProperty.Create(propertyName: nameof(TopNumberInt),
									returnType: typeof(int),
									declaringType: typeof(FillMeter),
									defaultValue: 0,
									defaultBindingMode: BindingMode.OneWay,
									propertyChanged: TopNumberIntPropertyChanged);

		public static readonly BindableProperty TopNumberFloatProperty =
			BindableProperty.Create(propertyName: nameof(TopNumberFloat),
									returnType: typeof(float),
									declaringType: typeof(FillMeter),
									defaultValue: 0f,
									defaultBindingMode: BindingMode.OneWay,
									propertyChanged: TopNumberFloatPropertyChanged);

		/// <summary>
		/// Font-size handlers run only when the value changes from the 1000.0 default, so until a
		/// size is set the label keeps whatever AutoFit it already has.
		/// </summary>
		public static readonly BindableProperty TopNumberFontSizeProperty =
			BindableProperty.Create(propertyName: nameof(TopNumberFontSize),
									returnType: typeof(double),
									declaringType: typeof(FillMeter),
									defaultValue: 1000.0,
									defaultBindingMode: BindingMode.OneWay,
									propertyChanged: TopNumberFontSizePropertyChanged);

		public static readonly BindableProperty BottomNumberProperty =
			BindableProperty.Create(propertyName: nameof(BottomNumber),
									returnType: typeof(int),
									declaringType: typeof(FillMeter),
									defaultValue: 0,
									defaultBindingMode: BindingMode.OneWay,
									propertyChanged: BottomNumberPropertyChanged);

		public static readonly BindableProperty BottomNumberFontSizeProperty =
			BindableProperty.Create(propertyName: nameof(BottomNumberFontSize),
									returnType: typeof(double),
									declaringType: typeof(FillMeter),
									defaultValue: 1000.0,
									defaultBindingMode: BindingMode.OneWay,
									propertyChanged: BottomNumberFontSizePropertyChanged);

		public static readonly BindableProperty TextProperty =
			BindableProperty.Create(propertyName: nameof(Text),
								 returnType: typeof(string),
								 declaringType: typeof(FillMeter),
								 defaultValue: string.Empty,
								 defaultBindingMode: BindingMode.OneWay,
								 propertyChanged: TextPropertyChanged);

		public static readonly BindableProperty TextFontSizeProperty =
			BindableProperty.Create(propertyName: nameof(TextFontSize),
									returnType: typeof(double),
									declaringType: typeof(FillMeter),
									defaultValue: 1000.0,
									defaultBindingMode: BindingMode.OneWay,
									propertyChanged: TextFontSizePropertyChanged);

		/// <summary>
		/// Declared as object so a binding can supply either an SKColor or a Xamarin.Forms Color;
		/// the FillColor getter converts the latter.
		/// </summary>
		public static readonly BindableProperty FillColorProperty =
			BindableProperty.Create(propertyName: nameof(FillColor),
									returnType: typeof(object),
									declaringType: typeof(FillMeter),
									defaultValue: new SKColor(252, 97, 50),
									defaultBindingMode: BindingMode.OneWay,
									propertyChanged: FillColorPropertyChanged);

		public static readonly BindableProperty GradientFillColorProperty =
			BindableProperty.Create(propertyName: nameof(GradientFillColor),
									returnType: typeof(object),
									declaringType: typeof(FillMeter),
									defaultValue: new SKColor(252, 97, 50),
									defaultBindingMode: BindingMode.OneWay,
									propertyChanged: GradientFillColorPropertyChanged);

		public static readonly BindableProperty HasGradientProperty =
            BindableProperty.Create(propertyName: nameof(HasGradient),
                                    returnType: typeof(bool),
                                    declaringType: typeof(FillMeter),
                                    defaultValue: false,
                                    defaultBindingMode: BindingMode.OneWay,
                                    propertyChanged: HasGradientPropertyChanged);

		public static readonly BindableProperty TopNumberColorProperty =
			BindableProperty.Create(propertyName: nameof(TopNumberColor),
									returnType: typeof(object),
									declaringType: typeof(FillMeter),
									defaultValue: Color.White,
									defaultBindingMode: BindingMode.OneWay);

		public static readonly BindableProperty OversizedTextProperty =
			BindableProperty.Create(propertyName: nameof(OversizedText),
									returnType: typeof(bool),
									declaringType: typeof(FillMeter),
									defaultValue: false,
									defaultBindingMode: BindingMode.OneWay,
									propertyChanged: OversizedTextPropertyChanged);

		public static readonly BindableProperty IsFakeMeterProperty =
			BindableProperty.Create(propertyName: nameof(IsFakeMeter),
									returnType: typeof(bool),
									declaringType: typeof(FillMeter),
									defaultValue: false,
									defaultBindingMode: BindingMode.OneWay,
									propertyChanged: IsFakeMeterPropertyChanged);

		/// <summary>
		/// Defaults to true, but the arrow colours are applied only when Fraction or Tappable
		/// actually changes.
		/// </summary>
		public static readonly BindableProperty FractionProperty =
			BindableProperty.Create(propertyName: nameof(Fraction),
									returnType: typeof(bool),
									declaringType: typeof(FillMeter),
									defaultValue: true,
									defaultBindingMode: BindingMode.OneWay,
									propertyChanged: FractionPropertyChanged);

		public static readonly BindableProperty TappableProperty =
			BindableProperty.Create(propertyName: nameof(Tappable),
									returnType: typeof(bool),
									declaringType: typeof(FillMeter),
									defaultValue: false,
									defaultBindingMode: BindingMode.OneWay,
									propertyChanged: TappablePropertyChanged);

		public static readonly BindableProperty ToggleCommandProperty =
			BindableProperty.Create(propertyName: nameof(ToggleCommand),
									returnType: typeof(ICommand),
									declaringType: typeof(FillMeter),
									defaultValue: default(ICommand),
									defaultBindingMode: BindingMode.OneWay,
									propertyChanged: ToggleCommandPropertyChanged);

		public static readonly BindableProperty TextFontAttributesProperty =
			BindableProperty.Create(propertyName: nameof(TextFontAttributes),
									returnType: typeof(FontAttributes),
									declaringType: typeof(FillMeter),
									defaultValue: default(FontAttributes),
									defaultBindingMode: BindingMode.OneWay,
									propertyChanged: TextFontAttributesPropertyChanged);

		public static readonly BindableProperty TextColorProperty =
			BindableProperty.Create(propertyName: nameof(TextColor),
									returnType: typeof(Color),
									declaringType: typeof(FillMeter),
									defaultValue: Color.FromHex("#B6B6B6"),
									defaultBindingMode: BindingMode.OneWay,
									propertyChanged: TextColorPropertyChanged);

		public static readonly BindableProperty MPHProperty =
			BindableProperty.Create(propertyName: nameof(MPH),
									returnType: typeof(int),
									declaringType: typeof(FillMeter),
									defaultValue: 0,
									defaultBindingMode: BindingMode.OneWay,
									propertyChanged: MPHPropertyChanged);

		public FillMeter()
		{
			// InitializeComponent builds the named children (meter, labels, arrows) from the XAML.
			// It must run before the PaintSurface subscription, which dereferences meter.
			InitializeComponent();

			meter.PaintSurface += DrawMeter;
		}

		public float TopNumber
		{
			// Both backing values default to 0, so the input that is actually bound usually wins:
			// int 0 with float 12.5 gives 12.5. A negative value loses to the other input's 0, for
			// example float -3 gives 0.
			get { return Math.Max(TopNumberInt, TopNumberFloat); }
		}

		public int TopNumberInt
		{
			get => (int)GetValue(TopNumberIntProperty);
			set => SetValue(TopNumberIntProperty, value);
		}

		private static void TopNumberIntPropertyChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var fillMeter = (FillMeter)bindable;

			fillMeter.topNumber.Text = ((int)newValue).ToString("n0");
			// The int is widened to float for PercentString, and the current BottomNumber is read
			// back, so a change on either side refreshes the percent.
			fillMeter.percentNumber.Text = fillMeter.PercentString((int)newValue, fillMeter.BottomNumber);
			fillMeter.meter.InvalidateSurface();
		}

		public float TopNumberFloat
		{
			get => (float)GetValue(TopNumberFloatProperty);
			set => SetValue(TopNumberFloatProperty, value);
		}

		private static void TopNumberFloatPropertyChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var fillMeter = (FillMeter)bindable;

			// "n1" keeps one decimal, so 12.34f shows as 12.3, using the current culture's
			// separators.
			fillMeter.topNumber.Text = ((float)newValue).ToString("n1");
			fillMeter.percentNumber.Text = fillMeter.PercentString((float)newValue, fillMeter.BottomNumber);
			fillMeter.meter.InvalidateSurface();
		}

		public double TopNumberFontSize
		{
			get => (double)GetValue(TopNumberFontSizeProperty);
			set => SetValue(TopNumberFontSizeProperty, value);
		}

		private static void TopNumberFontSizePropertyChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var fillMeter = (FillMeter)bindable;
			// Auto-fit is switched off so it cannot resize the text away from the fixed size. The
			// percent label shares the top number's size.
			fillMeter.topNumber.AutoFit = AutoFit.None;
			fillMeter.topNumber.FontSize = (double)newValue;
			fillMeter.percentNumber.AutoFit = AutoFit.None;
			fillMeter.percentNumber.FontSize = (double)newValue;
		}

		public int BottomNumber
		{
			get => (int)GetValue(BottomNumberProperty);
			set => SetValue(BottomNumberProperty, value);
		}

		private static void BottomNumberPropertyChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var fillMeter = (FillMeter)bindable;

			fillMeter.bottomNumber.Text = ((int)newValue).ToString("n0");
			// Uses TopNumber, the larger of the int and float inputs, rather than either one
			// alone.
			fillMeter.percentNumber.Text = fillMeter.PercentString(fillMeter.TopNumber, (int)newValue);
			fillMeter.meter.InvalidateSurface();
		}

		private string PercentString(float topNum, int botNum)
		{
			// A zero denominator returns "0%" instead of dividing; DrawMeter also draws an empty
			// arc in this case.
			if (botNum == 0)
			{
				return "0%";
			}
			var fraction = topNum / botNum;
			fraction *= 100.0f;
			// Small non-zero progress never reads 0% and near-complete progress never reads 100%.
			// For example, 1 of 200 is 0.5 and shows "1%", and 199 of 200 is 99.5 and shows "99%"
			// instead of rounding up to 100.
			if (fraction > 0 && fraction < 1)
			{
				return "1%";
			}
			else if (fraction > 99 && fraction < 100)
			{
				return "99%";
			}
			// Other values round half away from zero: 50 of 200 gives "25%" and 5 of 8 (62.5)
			// gives "63%". Values are not capped, so 300 of 200 gives "150%".
			return $"{Math.Round(fraction, MidpointRounding.AwayFromZero):n0}%";
		}

		public double BottomNumberFontSize
		{
			get => (double)GetValue(BottomNumberFontSizeProperty);
			set => SetValue(BottomNumberFontSizeProperty, value);
		}

		/// <summary>
		/// As with the other size handlers, setting an explicit size turns off auto-fit on the
		/// bottom label.
		/// </summary>
		private static void BottomNumberFontSizePropertyChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var fillMeter = (FillMeter)bindable;
			fillMeter.bottomNumber.AutoFit = AutoFit.None;
			fillMeter.bottomNumber.FontSize = (double)newValue;
		}

		/// <summary>
		/// The text displayed in the smallest, bottommost label
		/// </summary>
		public string Text
		{
			get => (string)GetValue(TextProperty);
			set => SetValue(TextProperty, value);
		}

		private static void TextPropertyChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var fillMeter = (FillMeter)bindable;
			// Caption is always shown in upper case; a null Text clears the caption.
			fillMeter.text.Text = ((string)newValue)?.ToUpper();
		}

		public double TextFontSize
		{
			get => (double)GetValue(TextFontSizeProperty);
			set => SetValue(TextFontSizeProperty, value);
		}

		private static void TextFontSizePropertyChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var fillMeter = (FillMeter)bindable;
			fillMeter.text.AutoFit = AutoFit.None;
			fillMeter.text.FontSize = (double)newValue;
		}

		public SKColor FillColor
		{
			get
			{
				var objectColor = GetValue(FillColorProperty);
				// A stored Xamarin.Forms Color is converted with ToSKColor. A value that is
				// neither an SKColor nor a Color fails the cast.
				return objectColor is SKColor sKColor ? sKColor : ((Color)GetValue(FillColorProperty)).ToSKColor();
			}
			set => SetValue(FillColorProperty, value);
		}

		private static void FillColorPropertyChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var fillMeter = (FillMeter)bindable;
			// Only triggers a repaint; DrawMeter reads the colour from the property.
			fillMeter.meter.InvalidateSurface();
		}

		public SKColor GradientFillColor
		{
			get
			{
				var objectColor = GetValue(GradientFillColorProperty);
				return objectColor is SKColor sKColor ? sKColor : ((Color)GetValue(GradientFillColorProperty)).ToSKColor();
			}
			set => SetValue(GradientFillColorProperty, value);
		}

		private static void GradientFillColorPropertyChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var fillMeter = (FillMeter)bindable;
			fillMeter.meter.InvalidateSurface();
		}

		public bool HasGradient
		{
			get => (bool)GetValue(HasGradientProperty);
			set => SetValue(HasGradientProperty, value);
		}

		private static void HasGradientPropertyChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var fillMeter = (FillMeter)bindable;
			fillMeter.meter.InvalidateSurface();
		}

		public Color TopNumberColor
		{
			get => (Color)GetValue(TopNumberColorProperty);
			set => SetValue(TopNumberColorProperty, value);
		}

		public bool OversizedText
		{
			get => (bool)GetValue(OversizedTextProperty);
			set => SetValue(OversizedTextProperty, value);
		}

		private static void OversizedTextPropertyChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var fillMeter = (FillMeter)bindable;
			// When true, the caption shrinks to fit the label width; otherwise it is fitted by
			// line count.
			fillMeter.text.AutoFit = ((bool)newValue) ? AutoFit.Width : AutoFit.Lines;
		}

		public bool IsFakeMeter
		{
			get => (bool)GetValue(IsFakeMeterProperty);
			set => SetValue(IsFakeMeterProperty, value);
		}

		private static void IsFakeMeterPropertyChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var fillMeter = (FillMeter)bindable;
			// A fake meter hides the canvas, the divider and the bottom number, leaving the top
			// number, percent and caption labels visible.
			var active = !(bool)newValue;
			fillMeter.meter.IsVisible = active;
			fillMeter.divider.IsVisible = active;
			fillMeter.bottomNumber.IsVisible = active;
		}

		private void DrawMeter(object sender, SKPaintSurfaceEventArgs args)
		{
			var info = args.Info;
			var canvas = args.Surface.Canvas;

			// Clearing on every paint stops the previous, possibly longer, arc from showing under
			// a shorter one.
			canvas.Clear();

			// Stroke width scales with the canvas using integer division: a 500-pixel-wide surface
			// gets a 20-pixel stroke. The arc's bounding rect is inset by that amount on every
			// side.
			var strokeWidth = info.Width / 25;

			var circlePath = new SKRect(strokeWidth,				// left
										strokeWidth,				// top
										(info.Width - strokeWidth),  // right
										(info.Height - strokeWidth)); // bottom

			// start at 7:30 and and travel clockwise 270 deg
			var startAngle = 135;
			var sweepAngle = 270;

			// The grey track and the fill share the same width and round caps, so the fill lies
			// exactly over the track.
			var bgPaint = new SKPaint
			{
				Style = SKPaintStyle.Stroke,
				StrokeWidth = strokeWidth,
				Color = new SKColor(94, 94, 94),
				StrokeCap = SKStrokeCap.Round,
				IsAntialias = true,
			};

			// When HasGradient adds a shader below, the shader's colours replace this solid
			// colour.
			var fgPaint = new SKPaint
			{
				Style = SKPaintStyle.Stroke,
				StrokeWidth = strokeWidth,
				Color = FillColor,
				StrokeCap = SKStrokeCap.Round,
				IsAntialias = true,
			};

			if (HasGradient)
			{
				// The fraction is capped at 1 when the top exceeds the bottom, matching the
				// full-arc branch further down.
				var fraction = TopNumber > BottomNumber ? 1f : TopNumber / BottomNumber;
				// The local matrix rotates the gradient's angles by 90 degrees, so the range 43 to
				// 47+f×270 lands at 133 to 137+f×270 and brackets an arc starting at 135 by about
				// two degrees. With f = 0.5 it blends from GradientFillColor at 133 to FillColor
				// near 272. Decal leaves angles outside the range transparent.
				fgPaint.Shader = SKShader.CreateSweepGradient(center: new SKPoint(info.Rect.MidX, info.Rect.MidY),
															  colors: new[] { GradientFillColor, FillColor, },
															  colorPos: null,
															  tileMode: SKShaderTileMode.Decal,
															  startAngle: startAngle - 92,
															  endAngle: startAngle - 88 + (fraction * sweepAngle),
															  localMatrix: SKMatrix.CreateRotationDegrees(90, info.Rect.MidX, info.Rect.MidY));
			}

			using (var path = new SKPath())
			{
				// The full 270-degree track is drawn first. The path is then reset and reused for
				// the fill, so the fill paints over the track.
				path.AddArc(circlePath, startAngle, sweepAngle);
				canvas.DrawPath(path, bgPaint);
				path.Reset();
				if (BottomNumber == 0)
				{
					// A zero bottom gives a zero-length arc and avoids the division in the last
					// branch.
					path.AddArc(circlePath, startAngle, 0);
				}
				else if (TopNumber > BottomNumber)
				{
					path.AddArc(circlePath, startAngle, sweepAngle);
				}
				else
				{
					// Float division: TopNumber 30 of BottomNumber 120 sweeps 0.25 × 270 = 67.5
					// degrees.
					path.AddArc(circlePath, startAngle, TopNumber / BottomNumber * sweepAngle);
				}

				canvas.DrawPath(path, fgPaint);
			}
		}

		public bool Fraction
		{
			get => (bool)GetValue(FractionProperty);
			set => SetValue(FractionProperty, value);
		}

		private static void FractionPropertyChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var fillMeter = (FillMeter)bindable;
			// True lights the left arrow white and dims the right one with the theme's
			// TextDarkDisabled colour; false swaps them.
			fillMeter.leftArrow.Color = ((bool)newValue) ? Color.White : DarkTheme.GetXColorByName("TextDarkDisabled");
			fillMeter.rightArrow.Color = ((bool)newValue) ? DarkTheme.GetXColorByName("TextDarkDisabled") : Color.White;
		}

		/// <summary>
		/// Marks the meter as clickable by showing the double arrows
		/// </summary>
		public bool Tappable
		{
			get => (bool)GetValue(TappableProperty);
			set => SetValue(TappableProperty, value);
		}

		private static void TappablePropertyChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var fillMeter = (FillMeter)bindable;
			// Reapplies the arrow colouring from the current Fraction value, then bottom-aligns
			// the top number's text.
			fillMeter.leftArrow.Color = fillMeter.Fraction ? Color.White : DarkTheme.GetXColorByName("TextDarkDisabled");
			fillMeter.rightArrow.Color = fillMeter.Fraction ? DarkTheme.GetXColorByName("TextDarkDisabled") : Color.White;

			fillMeter.topNumber.VerticalTextAlignment = TextAlignment.End;
		}

		public ICommand ToggleCommand
		{
			get => (ICommand)GetValue(ToggleCommandProperty);
			set => SetValue(ToggleCommandProperty, value);
		}

		private static void ToggleCommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var fillMeter = bindable as FillMeter;
			if (fillMeter != null)
			{
				fillMeter.ToggleCommand = (ICommand)newValue;
			}
		}

		public FontAttributes TextFontAttributes
		{
			get => (FontAttributes)GetValue(TextFontAttributesProperty);
			set => SetValue(TextFontAttributesProperty, value);
		}

		private static void TextFontAttributesPropertyChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var fillMeter = bindable as FillMeter;
			if (fillMeter != null)
			{
				fillMeter.text.FontAttributes = (FontAttributes)newValue;
			}
		}

		public Color TextColor
		{
			get => (Color)GetValue(TextColorProperty);
			set => SetValue(TextColorProperty, value);
		}

		private static void TextColorPropertyChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var fillMeter = bindable as FillMeter;
			if (fillMeter != null)
			{
				fillMeter.text.TextColor = (Color)newValue;
			}
		}

		/// <summary>
		/// Font size of the MPH label.  By default, 0 will hide the MPH label
		/// </summary>
		public int MPH
		{
			get => (int)GetValue(MPHProperty);
			set => SetValue(MPHProperty, value);
		}

		private static void MPHPropertyChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var fillMeter = bindable as FillMeter;
			if (fillMeter != null)
			{
				var fontSize = (int)newValue;
				// One value drives both settings: 0 hides the label, and any other value shows it
				// at that font size, so 14 shows it at size 14.
				fillMeter.mph.IsVisible = fontSize != 0;
				fillMeter.mph.FontSize = fontSize;
	 		}
		}
	}
}
