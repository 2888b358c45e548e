using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace IconDockWpf
{
    /// <summary>
    /// Modal dialog that picks an installed font family, one of its styles and a size; call
    /// PrimeFont before ShowDialog and read the Chosen properties after DialogResult is true.
    /// </summary>
    public class FontSelectionDialog : Window
    {
        private static readonly int[] CommonSizes = { 8, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 32, 36, 48, 72 };

        private ListBox _familyList;
        private ListBox _styleList;
        private ListBox _sizeList;
        private TextBox _sizeBox;
        private StackPanel _stylePanel;
        private StackPanel _sizePanel;
        private TextBlock _preview;

        // Face name as offered in the style list -> the typeface it stands for (for the preview).
        private readonly Dictionary<string, FamilyTypeface> _faces = new Dictionary<string, FamilyTypeface>();

        public string ChosenFontFamily { get; private set; }

        // Stored by the callers as "Family [Style]", so it is never empty.
        public string ChosenFontStyle { get; private set; } = "Regular";

        public int ChosenFontSize { get; private set; } = 12;

        public FontSelectionDialog()
        {
            Width = 580;
            SizeToContent = SizeToContent.Height;
            Title = "Select Font";
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            WindowStyle = WindowStyle.ToolWindow;
            ResizeMode = ResizeMode.NoResize;
            Background = new SolidColorBrush(Color.FromRgb(40, 40, 40));

            Resources[typeof(Button)] = DarkButtonStyleHelper.GetOverriddenButtonStyle();

            BuildUI();
            PrimeFont(SystemFonts.MessageFontFamily.Source, "Regular", 12);

            Loaded += (s, e) =>
            {
                if (_familyList.SelectedItem != null) _familyList.ScrollIntoView(_familyList.SelectedItem);
                _familyList.Focus();
            };

            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Return)
                {
                    // The size box applies each valid keystroke at once, so nothing is pending here.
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

        /// <summary>
        /// Family-only mode hides the style and size columns; the Chosen style and size then stay
        /// as primed.
        /// </summary>
        public void SetFamilyOnlyMode(bool familyOnly)
        {
            _stylePanel.Visibility = familyOnly ? Visibility.Collapsed : Visibility.Visible;
            _sizePanel.Visibility = familyOnly ? Visibility.Collapsed : Visibility.Visible;
            Title = familyOnly ? "Select Font Family" : "Select Font";
            Width = familyOnly ? 360 : 580;
        }

        /// <summary>
        /// Sets the starting choice. A family that is not installed stays the current choice (with
        /// no list selection), and so does a style the family does not list, so OK without changes
        /// returns them unchanged.
        /// </summary>
        public void PrimeFont(string family, string style, int size)
        {
            string match = _familyList.Items.Cast<string>().FirstOrDefault(n => n.Equals((family ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            if (match != null) ChosenFontFamily = match;
            else if (!string.IsNullOrWhiteSpace(family)) ChosenFontFamily = family.Trim();
            ChosenFontStyle = string.IsNullOrWhiteSpace(style) ? "Regular" : style.Trim();
            ChosenFontSize = Math.Max(1, size);

            // The family is already the chosen one, so the selection handler does not reload the
            // styles; LoadStyles below does it once, keeping the primed style.
            _familyList.SelectedItem = match;
            LoadStyles(true);
            _sizeBox.Text = ChosenFontSize.ToString(CultureInfo.InvariantCulture);
        }

        private void BuildUI()
        {
            var root = new Grid { Margin = new Thickness(15, 12, 15, 12) };
            Content = root;
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Family column
            var familyPanel = new StackPanel();
            familyPanel.Children.Add(CreateLabel("Family"));
            _familyList = CreateList(260);
            _familyList.IsTextSearchEnabled = true;
            foreach (string name in Fonts.SystemFontFamilies.Select(f => f.Source).OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            {
                _familyList.Items.Add(name);
            }
            _familyList.SelectionChanged += (s, e) =>
            {
                if (_familyList.SelectedItem is string name && name != ChosenFontFamily)
                {
                    ChosenFontFamily = name;
                    LoadStyles(false);
                }
            };
            familyPanel.Children.Add(_familyList);
            root.Children.Add(familyPanel);
            Grid.SetColumn(familyPanel, 0);

            // Style column
            _stylePanel = new StackPanel { Width = 170, Margin = new Thickness(10, 0, 0, 0) };
            _stylePanel.Children.Add(CreateLabel("Style"));
            _styleList = CreateList(260);
            _styleList.SelectionChanged += (s, e) =>
            {
                if (_styleList.SelectedItem is string name)
                {
                    ChosenFontStyle = name;
                    UpdatePreview();
                }
            };
            _stylePanel.Children.Add(_styleList);
            root.Children.Add(_stylePanel);
            Grid.SetColumn(_stylePanel, 1);

            // Size column: the box takes any whole size, the list offers the common ones.
            _sizePanel = new StackPanel { Width = 90, Margin = new Thickness(10, 0, 0, 0) };
            _sizePanel.Children.Add(CreateLabel("Size"));
            _sizeBox = new TextBox
            {
                Height = 28,
                FontSize = 14,
                MaxLength = 3,
                Background = new SolidColorBrush(Color.FromRgb(50, 50, 50)),
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(80, 80, 80)),
                BorderThickness = new Thickness(1),
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 6)
            };
            // MaxLength 3 keeps sizes below the WPF font size limit; text that is not a whole
            // number of at least 1 is ignored and the last valid size stays.
            _sizeBox.TextChanged += (s, e) =>
            {
                if (int.TryParse(_sizeBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) && v >= 1)
                {
                    ChosenFontSize = v;
                    _sizeList.SelectedItem = CommonSizes.Contains(v) ? v : null;
                    UpdatePreview();
                }
            };
            _sizePanel.Children.Add(_sizeBox);
            _sizeList = CreateList(226);
            foreach (int size in CommonSizes) _sizeList.Items.Add(size);
            _sizeList.SelectionChanged += (s, e) =>
            {
                if (_sizeList.SelectedItem is int size) _sizeBox.Text = size.ToString(CultureInfo.InvariantCulture);
            };
            _sizePanel.Children.Add(_sizeList);
            root.Children.Add(_sizePanel);
            Grid.SetColumn(_sizePanel, 2);

            // Preview
            _preview = new TextBlock
            {
                Text = "AaBbCc 0123 The quick brown fox",
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            var previewBorder = new Border
            {
                Height = 100,
                BorderBrush = Brushes.White,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(0, 12, 0, 0),
                ClipToBounds = true,
                Child = _preview
            };
            root.Children.Add(previewBorder);
            Grid.SetRow(previewBorder, 1);
            Grid.SetColumnSpan(previewBorder, 3);

            // Buttons
            var buttonsRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0)
            };
            var cancelButton = new Button { Content = "Cancel", Width = 90, Height = 34, Margin = new Thickness(6, 0, 0, 0) };
            cancelButton.Click += (s, e) => { DialogResult = false; Close(); };
            var okButton = new Button { Content = "OK", Width = 90, Height = 34, Margin = new Thickness(6, 0, 0, 0) };
            okButton.Click += (s, e) => { DialogResult = true; Close(); };
            buttonsRow.Children.Add(cancelButton);
            buttonsRow.Children.Add(okButton);
            root.Children.Add(buttonsRow);
            Grid.SetRow(buttonsRow, 2);
            Grid.SetColumnSpan(buttonsRow, 3);
        }

        /// <summary>
        /// Fills the style list with the chosen family's face names. With keepUnlisted a style the
        /// family does not list stays chosen; otherwise it falls back to Regular, or to the first
        /// face.
        /// </summary>
        private void LoadStyles(bool keepUnlisted)
        {
            _styleList.Items.Clear();
            _faces.Clear();
            foreach (FamilyTypeface face in new FontFamily(ChosenFontFamily).FamilyTypefaces)
            {
                string name = FaceName(face);
                if (string.IsNullOrEmpty(name) || _faces.ContainsKey(name)) continue;
                _faces[name] = face;
                _styleList.Items.Add(name);
            }

            string pick = _faces.Keys.FirstOrDefault(n => n.Equals(ChosenFontStyle, StringComparison.OrdinalIgnoreCase));
            if (pick == null && !keepUnlisted)
            {
                pick = _faces.Keys.FirstOrDefault(n => n.Equals("Regular", StringComparison.OrdinalIgnoreCase)) ?? _faces.Keys.FirstOrDefault();
            }
            if (pick != null) ChosenFontStyle = pick;
            _styleList.SelectedItem = pick;
            if (pick != null) _styleList.ScrollIntoView(pick);
            UpdatePreview();
        }

        /// <summary>
        /// The face name as MainWindow.ApplyFontStyleFromIni matches it: the en-us adjusted face
        /// name, or the first one.
        /// </summary>
        private static string FaceName(FamilyTypeface face)
        {
            if (face.AdjustedFaceNames.TryGetValue(XmlLanguage.GetLanguage("en-us"), out string name)) return name;
            return face.AdjustedFaceNames.Values.FirstOrDefault();
        }

        private void UpdatePreview()
        {
            _preview.FontFamily = new FontFamily(ChosenFontFamily);
            _preview.FontSize = ChosenFontSize;
            // A primed style the family does not list previews as the normal face.
            if (_faces.TryGetValue(ChosenFontStyle, out FamilyTypeface face))
            {
                _preview.FontWeight = face.Weight;
                _preview.FontStyle = face.Style;
                _preview.FontStretch = face.Stretch;
            }
            else
            {
                _preview.FontWeight = FontWeights.Normal;
                _preview.FontStyle = FontStyles.Normal;
                _preview.FontStretch = FontStretches.Normal;
            }
        }

        private static TextBlock CreateLabel(string text)
        {
            return new TextBlock { Text = text, Foreground = Brushes.White, FontSize = 14, Margin = new Thickness(0, 0, 0, 4) };
        }

        private static ListBox CreateList(double height)
        {
            return new ListBox
            {
                Height = height,
                Background = new SolidColorBrush(Color.FromRgb(50, 50, 50)),
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(80, 80, 80)),
                BorderThickness = new Thickness(1)
            };
        }
    }
}
