using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace IconDockWpf
{
    /// <summary>
    /// Modal dialog that edits one RGB colour; read SelectedColor after DialogResult is true.
    /// </summary>
    public class ColorPickerWindow : Window
    {
        /// <summary>
        /// Fixed for the dialog's life; only the Old swatch and the first SetColor call read it.
        /// </summary>
        private readonly Color _oldColor;
        private readonly Slider[] _sliders = new Slider[3];
        private readonly TextBox[] _boxes = new TextBox[3];
        private Border _newSwatch;

        // voorkom lus bij updates
        private bool _updating = false;

        /// <summary>
        /// Always opaque, because SetColor rebuilds it with FromRgb.
        /// </summary>
        public Color SelectedColor { get; private set; }

        public ColorPickerWindow(byte r, byte g, byte b)
        {
            Width = 420;
            SizeToContent = SizeToContent.Height;
            Title = "Pick Color";
            WindowStyle = WindowStyle.ToolWindow;
            ResizeMode = ResizeMode.NoResize;
            Background = new SolidColorBrush(Color.FromRgb(40, 40, 40));

            // A style stored under the Button type is the implicit style for every Button in this
            // window, including OK and Cancel.
            Resources[typeof(Button)] = DarkButtonStyleHelper.GetOverriddenButtonStyle();

            _oldColor = Color.FromRgb(r, g, b);
            BuildUI();
            // Must run after BuildUI, which creates the swatch, sliders and boxes. A null source
            // fills all six controls.
            SetColor(_oldColor, null);

            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Return)
                {
                    // Every valid keystroke is applied at once, so Enter keeps the colour as shown.
                    DialogResult = true;
                    Close();
                }
                else if (e.Key == Key.Escape)
                {
                    DialogResult = false;
                    Close();
                }
            };
        }

        private void BuildUI()
        {
            var root = new StackPanel { Margin = new Thickness(15, 12, 15, 12) };
            Content = root;

            // Old versus new
            var swatchRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 10) };
            swatchRow.Children.Add(CreateSwatch("Old", new SolidColorBrush(_oldColor), out _));
            // Starts with no fill; the SetColor call in the constructor paints it.
            swatchRow.Children.Add(CreateSwatch("New", null, out _newSwatch));
            root.Children.Add(swatchRow);

            // R, G and B: a slider and a numeric box each
            string[] names = { "R", "G", "B" };
            for (int i = 0; i < 3; i++)
            {
                // A copy per iteration, because a for variable is shared by the lambdas.
                int channel = i;
                var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var label = new TextBlock { Text = names[i], Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
                row.Children.Add(label);

                var slider = new Slider
                {
                    Minimum = 0,
                    Maximum = 255,
                    SmallChange = 1,
                    LargeChange = 16,
                    TickFrequency = 1,
                    IsSnapToTickEnabled = true,
                    VerticalAlignment = VerticalAlignment.Center
                };
                slider.ValueChanged += (s, e) =>
                {
                    // Snapping with TickFrequency 1 keeps Value whole within 0 to 255, so the
                    // rounding and byte cast cannot wrap. Passing the slider as source leaves its
                    // thumb alone while it is dragged.
                    if (!_updating) SetColor(WithChannel(channel, (byte)Math.Round(slider.Value)), slider);
                };
                _sliders[i] = slider;
                row.Children.Add(slider);
                Grid.SetColumn(slider, 1);

                var box = new TextBox
                {
                    Width = 55,
                    Height = 28,
                    FontSize = 14,
                    Background = new SolidColorBrush(Color.FromRgb(50, 50, 50)),
                    Foreground = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(80, 80, 80)),
                    BorderThickness = new Thickness(1),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0)
                };
                // Text that is not 0 to 255 is ignored while typing and replaced on focus loss.
                box.TextChanged += (s, e) =>
                {
                    // byte.TryParse rejects negatives, decimals and anything above 255, so "256"
                    // or "-1" leaves the colour unchanged. Surrounding spaces are trimmed first.
                    if (!_updating && byte.TryParse(box.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out byte v))
                    {
                        SetColor(WithChannel(channel, v), box);
                    }
                };
                // A null source rewrites every box in its plain form, so leftover text such as
                // "300" becomes the current value and "007" becomes "7".
                box.LostFocus += (s, e) => SetColor(SelectedColor, null);
                _boxes[i] = box;
                row.Children.Add(box);
                Grid.SetColumn(box, 2);

                root.Children.Add(row);
            }

            // Onderste knoppenrij
            var buttonsRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            var cancelButton = CreateButton("Cancel");
            cancelButton.Click += (s, e) => { DialogResult = false; Close(); };
            var okButton = CreateButton("OK");
            okButton.Click += (s, e) => { DialogResult = true; Close(); };
            buttonsRow.Children.Add(cancelButton);
            buttonsRow.Children.Add(okButton);
            root.Children.Add(buttonsRow);
        }

        /// <summary>
        /// Makes c the selected colour and shows it everywhere except in source, the control being
        /// edited, so its text or thumb is not rewritten under the user.
        /// </summary>
        private void SetColor(Color c, object source)
        {
            // Copying only R, G and B drops any alpha in c, so the chosen colour is always fully
            // opaque.
            SelectedColor = Color.FromRgb(c.R, c.G, c.B);
            _newSwatch.Background = new SolidColorBrush(SelectedColor);

            // The writes below raise ValueChanged and TextChanged at once. The flag makes those
            // handlers skip, so no control calls SetColor back while the others are still being
            // filled.
            _updating = true;
            byte[] values = { SelectedColor.R, SelectedColor.G, SelectedColor.B };
            for (int i = 0; i < 3; i++)
            {
                if (_sliders[i] != source) _sliders[i].Value = values[i];
                if (_boxes[i] != source) _boxes[i].Text = values[i].ToString(CultureInfo.InvariantCulture);
            }
            _updating = false;
        }

        /// <summary>
        /// Replaces one channel of the current colour, where 0 is R, 1 is G and 2 is B. For
        /// example, (10, 20, 30) with channel 1 set to 200 gives (10, 200, 30).
        /// </summary>
        private Color WithChannel(int channel, byte value)
        {
            byte[] values = { SelectedColor.R, SelectedColor.G, SelectedColor.B };
            values[channel] = value;
            return Color.FromRgb(values[0], values[1], values[2]);
        }

        private static StackPanel CreateSwatch(string caption, Brush fill, out Border swatch)
        {
            var panel = new StackPanel { Margin = new Thickness(8, 0, 8, 0) };
            panel.Children.Add(new TextBlock { Text = caption, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 4) });
            swatch = new Border
            {
                Width = 120,
                Height = 50,
                Background = fill,
                BorderBrush = Brushes.White,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4)
            };
            panel.Children.Add(swatch);
            return panel;
        }

        private static Button CreateButton(string text)
        {
            return new Button { Content = text, Width = 80, Height = 34, Margin = new Thickness(4, 0, 4, 0) };
        }
    }
}
