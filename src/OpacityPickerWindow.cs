/*
 * Shows a dialog for choosing an opacity between 0 and 1 and previews it as a tinted rectangle
 * over a checkerboard. The slider is the single point of change: preset buttons, arrow keys, the
 * percent box and Paste all assign _slider.Value. Its ValueChanged handler clamps the value into
 * SelectedOpacity and calls UpdateUIFromValue, which refreshes the label, the overlay alpha and
 * the percent text. BuildUI must run before anything reads the control fields. SelectedOpacity
 * follows the slider live, so after Cancel or Escape it still holds the last edited value, and
 * callers should check the dialog result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Input;

namespace IconDockWpf
{
    public class OpacityPickerWindow : Window
    {
        private TextBlock _label;
        private Slider _slider;
        private TextBox _percentBox;
        private Border _previewBorder;
        private Grid _previewGrid;
        /// <summary>
        /// Its fill alpha carries the chosen value, not its Opacity property; UpdateUIFromValue
        /// replaces the brush on every change.
        /// </summary>
        private Rectangle _overlayRect;
        private Button _okButton;
        private Button _cancelButton;
        private Button _copyButton;
        private Button _pasteButton;

        // voorkom lus bij updates
        private bool _suppressTextEvents = false;

        // 0.0–1.0
        public double SelectedOpacity { get; private set; } = 1.0;

        // Optioneel: tint voor preview (wit = standaard)
        public Color PreviewTint { get; set; } = Colors.White;

        /// <summary>
        /// The start value is clamped before the slider is built, so 1.5 opens at 1.0 and NaN also
        /// opens at 1.0; a null tint means white.
        /// </summary>
        public OpacityPickerWindow(double startOpacity01 = 1.0, Color? previewTint = null)
        {
            Width = 560;
            Height = 330;
            Title = "Opacity";
            WindowStyle = WindowStyle.ToolWindow;
            ResizeMode = ResizeMode.NoResize;
            Background = new SolidColorBrush(Color.FromRgb(40, 40, 40));

            // Must be set before BuildUI, which reads the tint to create the overlay fill.
            PreviewTint = previewTint ?? Colors.White;

            // Gebruik jouw custom donkere knopstijl als default voor elke Button in dit dialoog
            Resources[typeof(Button)] = CreateDarkButtonStyle();

            SelectedOpacity = Normalize01(startOpacity01);

            BuildUI();
            // Needed because the slider's ValueChanged handler is attached after its initial Value
            // is assigned, so no event fires during construction and the label, overlay and
            // percent box would otherwise keep their placeholder values.
            UpdateUIFromValue();

            // Keyboard: pijltjes aanpassen, Enter/Esc
            this.PreviewKeyDown += (s, e) =>
            {
                // In the percent box the arrows move the caret instead.
                if (e.Key == Key.Left && !_percentBox.IsKeyboardFocusWithin)
                {
                    // Shift multiplies the step by five, so Left moves down 0.01 and Shift+Left
                    // moves down 0.05; Nudge clamps at 0.
                    Nudge(-0.01, e.KeyboardDevice.IsKeyDown(Key.LeftShift) || e.KeyboardDevice.IsKeyDown(Key.RightShift));
                    // Marking the preview event handled stops the key from reaching the focused
                    // control, so a focused slider does not also move by its own SmallChange.
                    e.Handled = true;
                }
                else if (e.Key == Key.Right && !_percentBox.IsKeyboardFocusWithin)
                {
                    Nudge(+0.01, e.KeyboardDevice.IsKeyDown(Key.LeftShift) || e.KeyboardDevice.IsKeyDown(Key.RightShift));
                    e.Handled = true;
                }
                else if (e.Key == Key.Return)
                {
                    // Return is caught in preview, before the percent box KeyDown, so typed text
                    // is parsed here before the dialog closes.
                    if (_percentBox.IsKeyboardFocusWithin) ParsePercentBox();
                    // Return accepts from whichever control has focus, including the Cancel
                    // button; assigning DialogResult is only allowed when the window was opened
                    // with ShowDialog.
                    DialogResult = true;
                    Close();
                }
                else if (e.Key == Key.Escape)
                {
                    // Escape rejects, but SelectedOpacity is left at its current value rather than
                    // reset to the start value.
                    DialogResult = false;
                    Close();
                }
            };
        }

        /// <summary>
        /// Builds five auto-height rows from top to bottom: title label, preview, slider, percent
        /// box with presets, and the Copy/Paste/Cancel/OK row. It only creates controls and wires
        /// handlers; the displayed values come from the UpdateUIFromValue call that follows it in
        /// the constructor.
        /// </summary>
        private void BuildUI()
        {
            var root = new Grid { Margin = new Thickness(15, 12, 15, 12) };
            Content = root;
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Label bovenaan
            _label = new TextBlock
            {
                Text = "Opacity",
                Foreground = Brushes.White,
                FontSize = 26,
                Margin = new Thickness(0, 0, 0, 8),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            root.Children.Add(_label);
            Grid.SetRow(_label, 0);

            // Preview
            _previewBorder = new Border
            {
                Width = 500,
                Height = 90,
                BorderBrush = Brushes.White,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(0, 0, 0, 12),
                HorizontalAlignment = HorizontalAlignment.Center,
                Background = CreateCheckerBrush(10)
            };

            // The grid sits inside the checkerboard border, so the overlay rectangle added to it
            // is drawn on top of the checker, which shows through in proportion to the overlay's
            // transparency.
            _previewGrid = new Grid();

            // Starts fully opaque; UpdateUIFromValue swaps in a brush with the real alpha right
            // after construction.
            _overlayRect = new Rectangle
            {
                Fill = new SolidColorBrush(Color.FromArgb(255, PreviewTint.R, PreviewTint.G, PreviewTint.B))
            };
            _previewGrid.Children.Add(_overlayRect);

            _previewBorder.Child = _previewGrid;

            root.Children.Add(_previewBorder);
            Grid.SetRow(_previewBorder, 1);

            // Slider met donkere track
            var sliderContainer = new Grid { Width = 500, Height = 18, Margin = new Thickness(0, 0, 0, 10) };

            // Drawn behind the slider in the same grid cell; the slider's transparent background
            // lets this dark-to-light gradient show as its track.
            var trackBorder = new Border
            {
                CornerRadius = new CornerRadius(9),
                Background = new LinearGradientBrush(
                    new GradientStopCollection {
                        new GradientStop(Color.FromRgb(60,60,60), 0.0),
                        new GradientStop(Color.FromRgb(200,200,200), 1.0 )
                    }, new Point(0, 0), new Point(1, 0)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(70, 70, 70)),
                BorderThickness = new Thickness(1)
            };
            sliderContainer.Children.Add(trackBorder);

            // SmallChange 0.01 matches the Nudge step. Snapping is off, so typed values such as
            // 0.337 are kept exactly instead of being pulled to the 0.1 ticks.
            _slider = new Slider
            {
                Minimum = 0.0,
                Maximum = 1.0,
                SmallChange = 0.01,
                LargeChange = 0.1,
                TickFrequency = 0.1,
                IsSnapToTickEnabled = false,
                Background = Brushes.Transparent,
                Width = 500,
                Height = 18,
                Value = SelectedOpacity
            };
            sliderContainer.Children.Add(_slider);

            // Every change route ends here, whether from dragging, presets, keys, typing or Paste;
            // WPF raises ValueChanged only when the value actually differs.
            _slider.ValueChanged += (s, e) =>
            {
                SelectedOpacity = Normalize01(_slider.Value);
                UpdateUIFromValue();
            };

            root.Children.Add(sliderContainer);
            Grid.SetRow(sliderContainer, 2);

            // Onderrij: TextBox + snelknoppen
            var rowPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 10)
            };

            // The initial text is a placeholder that UpdateUIFromValue overwrites before the
            // window shows.
            _percentBox = new TextBox
            {
                Width = 80,
                Height = 28,
                FontSize = 16,
                Background = new SolidColorBrush(Color.FromRgb(50, 50, 50)),
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(80, 80, 80)),
                BorderThickness = new Thickness(1),
                HorizontalContentAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 6, 0),
                Text = "100"
            };
            // Commits typed text when focus moves to another control, so a typed number is applied
            // without pressing Return.
            _percentBox.LostFocus += (s, e) => ParsePercentBox();
            // The window's PreviewKeyDown sees Return first and does not mark it handled, so this
            // also runs; parsing the same text again leaves the value unchanged.
            _percentBox.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Return)
                {
                    ParsePercentBox();
                    e.Handled = true;
                }
            };
            rowPanel.Children.Add(_percentBox);

            var percentLabel = new TextBlock
            {
                Text = "%",
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(2, 0, 12, 0)
            };
            rowPanel.Children.Add(percentLabel);

            // 0,25,50,75,100 knoppen
            foreach (var pct in new[] { 0, 25, 50, 75, 100 })
            {
                var b = new Button
                {
                    Content = $"{pct}%",
                    Width = 70,
                    Height = 28,
                    Margin = new Thickness(2, 0, 2, 0)
                };
                // Each foreach iteration has its own pct variable, so every button's lambda keeps
                // its own percentage.
                b.Click += (s, e) => SetPercent(pct);
                rowPanel.Children.Add(b);
            }

            root.Children.Add(rowPanel);
            Grid.SetRow(rowPanel, 3);

            // Onderste knoppenrij
            var buttonsRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 8, 0, 0)
            };

            _copyButton = new Button
            {
                Content = "Copy",
                Width = 90,
                Height = 34,
                Margin = new Thickness(6, 0, 6, 0)
            };
            _copyButton.Click += (s, e) =>
            {
                // Formats with invariant culture and up to three decimals: 0.5 copies as "0.5",
                // 1.0 as "1" and 0.12345 as "0.123". The dot separator lets TryParseOpacity, which
                // also parses invariantly, read the text back.
                string text = SelectedOpacity.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                // Clipboard failures are swallowed, so Copy may do nothing without any message.
                try { Clipboard.SetText(text); }
                catch { /* stil falen als clipboard niet beschikbaar */ }
            };

            _pasteButton = new Button
            {
                Content = "Paste",
                Width = 90,
                Height = 34,
                Margin = new Thickness(6, 0, 6, 0)
            };
            _pasteButton.Click += (s, e) =>
            {
                try
                {
                    string text = Clipboard.GetText();
                    // Unparseable text leaves the value as it is; "40", "40%" and "0.4" all paste
                    // as 0.4.
                    if (TryParseOpacity(text, out double v))
                    {
                        // Setting the slider rather than SelectedOpacity lets ValueChanged refresh
                        // the whole display.
                        _slider.Value = v;
                    }
                }
                catch { }
            };

            _okButton = new Button
            {
                Content = "OK",
                Width = 90,
                Height = 34,
                Margin = new Thickness(6, 0, 6, 0)
            };
            _okButton.Click += (s, e) => { DialogResult = true; Close(); };

            _cancelButton = new Button
            {
                Content = "Cancel",
                Width = 90,
                Height = 34,
                Margin = new Thickness(6, 0, 6, 0)
            };
            _cancelButton.Click += (s, e) => { DialogResult = false; Close(); };

            // Because they are added in this order, the buttons appear from left to right as Copy,
            // Paste, Cancel, OK.
            buttonsRow.Children.Add(_copyButton);
            buttonsRow.Children.Add(_pasteButton);
            buttonsRow.Children.Add(_cancelButton);
            buttonsRow.Children.Add(_okButton);

            root.Children.Add(buttonsRow);
            Grid.SetRow(buttonsRow, 4);
        }

        /// <summary>
        /// Derives every display from SelectedOpacity; for example, 0.456 gives the label "Opacity:
        /// 46%  (0.46)" and a percent box showing 46.
        /// </summary>
        private void UpdateUIFromValue()
        {
            // Math.Round defaults to round-half-to-even, so 0.125 gives 12.5, which shows as 12%.
            int pct = (int)Math.Round(SelectedOpacity * 100.0);
            string dec = SelectedOpacity.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

            _label.Text = $"Opacity: {pct}%  ({dec})";

            // Alpha scales 0..1 to 0..255; 0.5 gives 127.5, which rounds to the even value 128.
            byte a = (byte)Math.Round(SelectedOpacity * 255.0);
            _overlayRect.Fill = new SolidColorBrush(Color.FromArgb(a, PreviewTint.R, PreviewTint.G, PreviewTint.B));

            // ParsePercentBox returns early while this flag is set, so the text written here is
            // never parsed back into the slider.
            _suppressTextEvents = true;
            _percentBox.Text = pct.ToString(System.Globalization.CultureInfo.InvariantCulture);
            _suppressTextEvents = false;
        }

        /// <summary>
        /// Applies typed text through the slider. On success, ValueChanged rewrites the box with
        /// the clamped percent, so typing 150 shows 100.
        /// </summary>
        private void ParsePercentBox()
        {
            if (_suppressTextEvents) return;

            string raw = _percentBox.Text?.Trim() ?? "";
            if (TryParseOpacity(raw, out double v))
            {
                _slider.Value = v; // triggert ValueChanged
            }
            else
            {
                // Invalid text such as "abc" is replaced by the last valid percent.
                UpdateUIFromValue(); // terug naar laatst geldige
            }
        }

        /// <summary>
        /// Reads either a fraction or a percentage. A trailing % always means percent; without it,
        /// numbers above 1 are taken as percent and numbers up to 1 as a fraction. So "50" and
        /// "50%" give 0.5, "1" gives 1.0, "1.5" gives 0.015, and "-20" clamps to 0. Parsing is
        /// invariant, so "0,5" fails.
        /// </summary>
        private static bool TryParseOpacity(string raw, out double v01)
        {
            // The out value is 1.0 on failure; both callers use it only when true is returned.
            v01 = 1.0;
            if (string.IsNullOrWhiteSpace(raw)) return false;

            string s = raw.Trim();
            bool isPercent = s.EndsWith("%", StringComparison.Ordinal);
            if (isPercent) s = s.Substring(0, s.Length - 1).Trim();

            // NumberStyles.Float accepts a sign, a decimal point and an exponent, so "5e-1" parses
            // as 0.5.
            if (double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double number))
            {
                if (isPercent) v01 = Normalize01(number / 100.0);
                else v01 = (number > 1.0) ? Normalize01(number / 100.0) : Normalize01(number);
                return true;
            }
            return false;
        }

        /// <summary>
        /// 25 maps to 0.25; the int from a preset button converts to double implicitly.
        /// </summary>
        private void SetPercent(double p)
        {
            _slider.Value = Normalize01(p / 100.0);
        }

        /// <summary>
        /// Steps from SelectedOpacity and clamps, so 0.98 plus a Shift step of 0.05 lands at 1.0.
        /// </summary>
        private void Nudge(double baseStep, bool large)
        {
            double step = large ? baseStep * 5.0 : baseStep;
            _slider.Value = Normalize01(SelectedOpacity + step);
        }

        /// <summary>
        /// Clamps to 0..1. NaN and both infinities map to 1.0, fully opaque, rather than to the
        /// nearest end, so even negative infinity gives 1.0.
        /// </summary>
        private static double Normalize01(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return 1.0;
            if (v < 0.0) return 0.0;
            if (v > 1.0) return 1.0;
            return v;
        }

        /// <summary>
        /// For size 10, each 10×10 tile is filled with the lighter gray and has two 5×5 darker
        /// squares at the top-left and bottom-right, forming a 2×2 checker. Absolute viewport and
        /// viewbox units keep the squares at that size regardless of the border's size.
        /// </summary>
        private static Brush CreateCheckerBrush(double size)
        {
            var c1 = Color.FromRgb(60, 60, 60);
            var c2 = Color.FromRgb(35, 35, 35);

            var g = new DrawingGroup();
            g.Children.Add(new GeometryDrawing(new SolidColorBrush(c1), null,
                new RectangleGeometry(new Rect(0, 0, size, size))));
            g.Children.Add(new GeometryDrawing(new SolidColorBrush(c2), null,
                new RectangleGeometry(new Rect(0, 0, size / 2, size / 2))));
            g.Children.Add(new GeometryDrawing(new SolidColorBrush(c2), null,
                new RectangleGeometry(new Rect(size / 2, size / 2, size / 2, size / 2))));

            return new DrawingBrush(g)
            {
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, size, size),
                ViewportUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(0, 0, size, size),
                ViewboxUnits = BrushMappingMode.Absolute
            };
        }

        // === Donkere buttonstyling ===
        private static Style CreateDarkButtonStyle()
        {
            // Installed as the dialog's implicit Button style, so it applies to every button here
            // that has no explicit Style.
            var s = new Style(typeof(Button));

            // tokens
            var normalBg      = Color.FromRgb(45,45,45);
            var normalBorder  = Color.FromRgb(70,70,70);
            var hoverBg       = Color.FromRgb(62,62,62);
            var hoverBorder   = Color.FromRgb(100,100,100);
            var pressedBg     = Color.FromRgb(72,72,72);
            var pressedBorder = Color.FromRgb(115,115,115);

            // setters
            s.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(230,230,230))));
            s.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(normalBg)));
            s.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush(normalBorder)));
            s.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
            s.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 4, 8, 4)));
            s.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
            s.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
            s.Setters.Add(new Setter(UIElement.SnapsToDevicePixelsProperty, true));

            // template
            var template = new ControlTemplate(typeof(Button));
            // Named bd so the triggers below can target the border directly, overriding its
            // template bindings while they are active.
            var border = new FrameworkElementFactory(typeof(Border));
            border.Name = "bd";
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            // Lets an underscore in the Content mark an access key instead of being shown
            // literally.
            content.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
            border.AppendChild(content);

            template.VisualTree = border;

            // hover
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(hoverBg)) { TargetName = "bd" });
            hover.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(hoverBorder)) { TargetName = "bd" });
            template.Triggers.Add(hover);

            // pressed
            var pressed = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
            pressed.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(pressedBg)) { TargetName = "bd" });
            pressed.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(pressedBorder)) { TargetName = "bd" });
            template.Triggers.Add(pressed);

            // default
            var defaulted = new Trigger { Property = Button.IsDefaultedProperty, Value = true };
            // When several triggers are active, the later one in the collection wins. A defaulted
            // button therefore keeps its normal colors even while hovered or pressed, and the
            // disabled trigger overrides all the others.
            defaulted.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(normalBg)) { TargetName = "bd" });
            defaulted.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(normalBorder)) { TargetName = "bd" });
            template.Triggers.Add(defaulted);

            // disabled
            var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(38,38,38))) { TargetName = "bd" });
            disabled.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(60,60,60))) { TargetName = "bd" });
            // Has no TargetName, so it sets the button's own Foreground, which the presented text
            // inherits.
            disabled.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(150,150,150))));
            template.Triggers.Add(disabled);

            s.Setters.Add(new Setter(Control.TemplateProperty, template));
            return s;
        }
    }
}
