/*
 * Paints a console-style toggle button entirely in Render: a rounded frame, a gradient face, a
 * small round lamp on the left and a centred uppercase label, with no child controls.
 * MeasureOverride lays out the label with the same font and size as Render, so the measured width
 * fits the text that is drawn. A left press either runs the bound command or, when there is none,
 * flips IsChecked. Property changes repaint through AffectsRender. Hover is a private flag that
 * the pointer enter and exit handlers keep up to date.
 */
using System;
using System.Globalization;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace QuaneVo.App.Controls
{
    public sealed class ConsoleLedButton : Control
    {
        /// <summary>
        /// IsChecked binds two-way by default, so the flip made in OnPointerPressed flows back to a
        /// bound source without setting a mode in markup.
        /// </summary>
        public static readonly StyledProperty<bool> IsCheckedProperty =
            AvaloniaProperty.Register<ConsoleLedButton, bool>(nameof(IsChecked), defaultBindingMode: BindingMode.TwoWay);

        public static readonly StyledProperty<string> LabelProperty =
            AvaloniaProperty.Register<ConsoleLedButton, string>(nameof(Label), "IN");

        /// <summary>
        /// Render parses this string every time it draws. A value that does not parse falls back to
        /// the same default colour instead of throwing.
        /// </summary>
        public static readonly StyledProperty<string> LedColorHexProperty =
            AvaloniaProperty.Register<ConsoleLedButton, string>(nameof(LedColorHex), "#10B981");

        public static readonly StyledProperty<ICommand?> CommandProperty =
            AvaloniaProperty.Register<ConsoleLedButton, ICommand?>(nameof(Command));

        public static readonly StyledProperty<object?> CommandParameterProperty =
            AvaloniaProperty.Register<ConsoleLedButton, object?>(nameof(CommandParameter));

        public static readonly StyledProperty<bool> CompactProperty =
            AvaloniaProperty.Register<ConsoleLedButton, bool>(nameof(Compact));

        static ConsoleLedButton()
        {
            // Label and Compact change the measured size as well as the drawing. The other
            // properties only need a repaint, because MeasureOverride never reads them.
            AffectsMeasure<ConsoleLedButton>(LabelProperty, CompactProperty);
            AffectsRender<ConsoleLedButton>(IsCheckedProperty, LabelProperty, LedColorHexProperty, CompactProperty, IsEnabledProperty);
        }

        public ConsoleLedButton()
        {
            Cursor = new Cursor(StandardCursorType.Hand);
        }

        public bool IsChecked
        {
            get => GetValue(IsCheckedProperty);
            set => SetValue(IsCheckedProperty, value);
        }

        public string Label
        {
            get => GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }

        public string LedColorHex
        {
            get => GetValue(LedColorHexProperty);
            set => SetValue(LedColorHexProperty, value);
        }

        public ICommand? Command
        {
            get => GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public object? CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        public bool Compact
        {
            get => GetValue(CompactProperty);
            set => SetValue(CompactProperty, value);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // The font size and typeface must stay identical to those in Render, or the measured
            // width will not match the drawn label.
            double fontSize = Compact ? 8.5 : 9.5;
            var text = new FormattedText(
                Label.ToUpperInvariant(),
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface("Inter", FontStyle.Normal, FontWeight.Bold, FontStretch.Normal),
                fontSize,
                Brushes.White);

            // The padding leaves room for the lamp at the left. For example, a label 40 wide
            // measures 68 normally and 62 in compact mode, while a label 5 wide in compact mode
            // gives 27, which is raised to the 32 minimum.
            double width = Compact ? Math.Max(32.0, text.Width + 22.0) : Math.Max(52.0, text.Width + 28.0);
            double height = Compact ? 19.0 : 23.0;
            return new Size(width, height);
        }

        /// <summary>
        /// Hover only changes the outer border colour. It is a plain field rather than a styled
        /// property, so each handler must call InvalidateVisual itself.
        /// </summary>
        private bool _isHover;

        protected override void OnPointerEntered(PointerEventArgs e)
        {
            base.OnPointerEntered(e);
            _isHover = true;
            InvalidateVisual();
        }

        protected override void OnPointerExited(PointerEventArgs e)
        {
            base.OnPointerExited(e);
            _isHover = false;
            InvalidateVisual();
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            // A disabled control ignores presses, and only the left button acts.
            if (!IsEnabled) return;

            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                return;

            // Toggle / Trigger Command
            if (Command is not null)
            {
                // When a command is bound, IsChecked is left untouched here, so the lamp shows
                // whatever the command or a binding sets. A press that CanExecute refuses is still
                // marked handled.
                if (Command.CanExecute(CommandParameter))
                    Command.Execute(CommandParameter);
            }
            else
            {
                // SetCurrentValue changes the value without replacing an existing binding, so a
                // two-way binding stays attached and receives the new state.
                SetCurrentValue(IsCheckedProperty, !IsChecked);
            }

            e.Handled = true;
        }

        public override void Render(DrawingContext context)
        {
            double width = Bounds.Width;
            double height = Bounds.Height;
            // Nothing is drawn below 20 by 14, which keeps the inner rectangle and the lamp inside
            // the frame.
            if (width < 20 || height < 14) return;

            // Disabled state is shown by drawing everything at 42% opacity. The using statement
            // pops the opacity when Render returns.
            using var opacity = context.PushOpacity(IsEnabled ? 1.0 : 0.42);

            // Resolve LED dynamic hex color
            Color ledColor = Color.TryParse(LedColorHex, out var parsedLedColor) ? parsedLedColor : Color.Parse("#10B981");

            // 1. Outer Frame
            var frameRect = new Rect(0, 0, width, height);
            context.DrawRectangle(
                new SolidColorBrush(Color.Parse("#070B12"), 1.0),
                new Pen(new SolidColorBrush(_isHover ? Color.Parse("#3B4D6E") : Color.Parse("#212D42"), 1.0), 1.0),
                frameRect,
                5.0, 5.0);

            // 2. Inner Relief
            var innerRect = new Rect(1.5, 1.5, width - 3.0, height - 3.0);
            var gradient = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative)
            };
            
            if (IsChecked)
            {
                gradient.GradientStops.Add(new GradientStop(Color.Parse("#1E293D"), 0.0));
                gradient.GradientStops.Add(new GradientStop(Color.Parse("#121A28"), 1.0));
            }
            else
            {
                gradient.GradientStops.Add(new GradientStop(Color.Parse("#1A2233"), 0.0));
                gradient.GradientStops.Add(new GradientStop(Color.Parse("#111723"), 1.0));
            }

            // When checked, the inner border takes the lamp colour at alpha 170 of 255, so it
            // follows LedColorHex.
            var innerBorderColor = IsChecked ? Color.FromArgb(170, ledColor.R, ledColor.G, ledColor.B) : Color.Parse("#2B3850");
            context.DrawRectangle(
                gradient,
                new Pen(new SolidColorBrush(innerBorderColor, 1.0), 1.0),
                innerRect,
                4.0, 4.0);

            // 3. Left LED Chip Indicator (Miniature status lamp)
            var ledCenter = new Point(10.5, height * 0.5);
            
            // The checked lamp is a translucent halo of radius 6.2 under a solid core of radius
            // 3.2 with a thin light ring. The unchecked lamp is only a dim core of radius 3.0.
            if (IsChecked)
            {
                // Radiant Glow Halo
                context.DrawEllipse(new SolidColorBrush(Color.FromArgb(75, ledColor.R, ledColor.G, ledColor.B), 1.0), null, ledCenter, 6.2, 6.2);
                
                // Active Lamp Core
                context.DrawEllipse(
                    new SolidColorBrush(ledColor, 1.0),
                    new Pen(new SolidColorBrush(Color.FromArgb(200, 255, 255, 255), 1.0), 0.6),
                    ledCenter, 3.2, 3.2);
            }
            else
            {
                // Inactive Lamp Core
                context.DrawEllipse(
                    new SolidColorBrush(Color.Parse("#1F2A3E"), 1.0),
                    new Pen(new SolidColorBrush(Color.Parse("#334155"), 1.0), 0.8),
                    ledCenter, 3.0, 3.0);
            }

            // 4. Typography label text (uppercase)
            var fontSize = Compact ? 8.5 : 9.5;
            var typeface = new Typeface("Inter", FontStyle.Normal, FontWeight.Bold, FontStretch.Normal);
            var text = new FormattedText(
                Label.ToUpperInvariant(),
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                typeface,
                fontSize,
                new SolidColorBrush(IsChecked ? Color.Parse("#F8FAFC") : Color.Parse("#8EA0BA"), 1.0));

            // The label is centred in the space to the right of the lamp. It starts at 19 and adds
            // half of what is left of width minus 24. For example, width 52 and text 20 gives 19 +
            // 4 = 23, and a label wider than that space starts at 19.
            double textX = 19.0 + Math.Max(0.0, (width - 24.0 - text.Width) * 0.5);
            // The text is centred vertically, then lifted by half a unit.
            context.DrawText(text, new Point(textX, (height - text.Height) * 0.5 - 0.5));
        }
    }
}
