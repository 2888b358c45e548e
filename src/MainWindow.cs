/*
 * Builds the context submenu that assigns each saveable setting to either the Local INI file or
 * the Global override INI file, and rewrites those files one key at a time. Opening the submenu
 * records the two file watchers' state, turns their events off, and runs a populate routine. That
 * routine reads both files and adds a header row, one row per key (colour or opacity swatch,
 * display name, themed Global checkbox) and bulk buttons. Checkboxes and buttons call
 * MoveKeyToFiles, which writes the key's line into the destination through
 * UpdateSingleKeyInIniFile and removes it from the other file; bulk buttons then rerun populate so
 * the rows show the new file contents. "Done (Close)" or closing the submenu restores the
 * watchers, guarded by the open flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Color = System.Windows.Media.Color;
using Clipboard = System.Windows.Clipboard; // resolve ambiguity with WinForms Clipboard
using Cursors = System.Windows.Input.Cursors; // resolve ambiguity with WinForms Cursors
using CursorType = System.Windows.Input.Cursor; // type reference for Cursor instances
using Size = System.Windows.Size; // explicit WPF Size when WinForms is imported
using Timer = System.Timers.Timer; // explicit System.Timers.Timer vs System.Windows.* Timer types
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application; // explicit WPF Application vs Windows.Forms.Application

namespace IconDockWpf
{
// ========================================================================
// MainWindow class
// ========================================================================
  public partial class MainWindow : Window
  {
        // -----------------------------------------------------------------
        // Dark-themed checkbox styling
        // -----------------------------------------------------------------
        private void ApplyDarkCheckboxStyle(CheckBox cb)
        {
            // Theme-match text color for the per-key save menu
            cb.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);
            // Centring and device-pixel snapping keep the 12-pixel box crisp and level with the
            // row text when the checkbox sits inside a menu row grid.
            cb.VerticalAlignment = VerticalAlignment.Center;
            cb.Focusable = true;
            cb.SnapsToDevicePixels = true;

            // The template is built in code with FrameworkElementFactory, so it replaces the
            // checkbox's whole default look: only the parts appended below are drawn.
            var template = new ControlTemplate(typeof(CheckBox));
            var grid = new FrameworkElementFactory(typeof(Grid));
            var col0 = new FrameworkElementFactory(typeof(ColumnDefinition));
            // Column 0 is fixed at 12 units to match the box size below; column 1 takes the rest
            // for the content, so a long label never squeezes the box.
            col0.SetValue(ColumnDefinition.WidthProperty, new GridLength(12));
            var col1 = new FrameworkElementFactory(typeof(ColumnDefinition));
            col1.SetValue(ColumnDefinition.WidthProperty, new GridLength(1, GridUnitType.Star));
            grid.AppendChild(col0);
            grid.AppendChild(col1);

            // Border (box)
            var border = new FrameworkElementFactory(typeof(Border));
            // The names "Box" and "CheckMark" are the targets of the trigger setters further down;
            // renaming either part without renaming its setters breaks the checked, hover, pressed
            // and disabled looks.
            border.Name = "Box";
            border.SetValue(Grid.ColumnProperty, 0);
            border.SetValue(FrameworkElement.WidthProperty, 12.0);
            border.SetValue(FrameworkElement.HeightProperty, 12.0);
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
            border.SetValue(Border.BackgroundProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(46, 46, 46)));
            border.SetValue(Border.BorderBrushProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(131, 131, 131)));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            border.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            grid.AppendChild(border);

            // Checkmark (Viewbox + Path) - hidden by default
            var viewbox = new FrameworkElementFactory(typeof(Viewbox));
            // The checkmark shares column 0 with the box, so it is drawn on top of the box and not
            // beside it.
            viewbox.Name = "CheckMark";
            viewbox.SetValue(Grid.ColumnProperty, 0);
            viewbox.SetValue(Viewbox.StretchProperty, Stretch.Uniform);
            viewbox.SetValue(Viewbox.StretchDirectionProperty, StretchDirection.Both);
            viewbox.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            viewbox.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);
            // The 2-unit margin on every side leaves an 8 by 8 area inside the 12 by 12 column.
            // Uniform stretch scales the path into that area while keeping its proportions.
            viewbox.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 2, 2, 2));

            var checkPath = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path));
            // The path is drawn in a 24-unit design space; the Viewbox scales it down, so the
            // stroke thickness of 2 shrinks with it.
            checkPath.SetValue(System.Windows.Shapes.Path.DataProperty, System.Windows.Media.Geometry.Parse("M 4 12 L 9 17 L 20 6"));
            checkPath.SetValue(Shape.StrokeProperty, new SolidColorBrush(System.Windows.Media.Colors.Black));
            checkPath.SetValue(Shape.StrokeThicknessProperty, 2.0);
            checkPath.SetValue(Shape.StrokeStartLineCapProperty, PenLineCap.Square);
            checkPath.SetValue(Shape.StrokeEndLineCapProperty, PenLineCap.Square);
            checkPath.SetValue(Shape.StrokeLineJoinProperty, PenLineJoin.Miter);

            viewbox.AppendChild(checkPath);
            // Collapsed is the template default; only the checked trigger makes the mark visible,
            // so an unchecked or indeterminate box shows no mark.
            viewbox.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
            grid.AppendChild(viewbox);

            // ContentPresenter (right of the box)
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(Grid.ColumnProperty, 1);
            content.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 0, 0));
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // With RecognizesAccessKey, an underscore in the checkbox content is treated as an
            // access-key marker and is not shown as text.
            content.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
            grid.AppendChild(content);

            // Everything appended to the grid factory above becomes the checkbox's visual tree
            // once this template is assigned at the end of the method.
            template.VisualTree = grid;

            // Triggers
            var checkedTrigger = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
            // A checked box is filled and outlined in the same blue, so the box looks solid and
            // the black checkmark stands out against it.
            var checkBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(40, 167, 255)); // #28a7ff
            checkedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, checkBrush, "Box"));
            checkedTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, checkBrush, "Box"));
            checkedTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "CheckMark"));
            template.Triggers.Add(checkedTrigger);

            // The hover tint applies only while unchecked; without the IsChecked=false condition,
            // hovering would replace the blue fill of a checked box.
            var mouseOverUncheckedTrigger = new MultiTrigger();
            mouseOverUncheckedTrigger.Conditions.Add(new Condition { Property = UIElement.IsMouseOverProperty, Value = true });
            mouseOverUncheckedTrigger.Conditions.Add(new Condition { Property = ToggleButton.IsCheckedProperty, Value = false });
            mouseOverUncheckedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(58, 58, 58)), "Box"));
            template.Triggers.Add(mouseOverUncheckedTrigger);

            // WPF gives later triggers priority when several set the same property. A pressed box
            // therefore shows this grey even when checked, because this trigger comes after the
            // checked one.
            var pressedTrigger = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
            pressedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(69, 69, 69)), "Box"));
            template.Triggers.Add(pressedTrigger);

            // The disabled trigger comes last, so its box colours win over the checked, hover and
            // pressed looks when the checkbox is disabled.
            var disabledTrigger = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            // This setter has no target name, so it sets the checkbox's own Foreground, which the
            // ContentPresenter passes on to the label text.
            disabledTrigger.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(158, 158, 158))));
            disabledTrigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(45, 45, 45)), "Box"));
            disabledTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(85, 85, 85)), "Box"));
            template.Triggers.Add(disabledTrigger);

            // Assigning the template replaces the default checkbox look for this instance only;
            // other checkboxes are untouched.
            cb.Template = template;
        }

        // INI watcher states saved while the per-key save-location submenu is open (it silences them).
        private bool _prevIniWatcherEnabled;
        private bool _prevOverrideWatcherEnabled;
        /// <summary>
        /// Set when the submenu opens and cleared by Done or on close, so the saved watcher states
        /// are restored once per opening and not a second time by SubmenuClosed.
        /// </summary>
        private bool _perKeySaveMenuOpen = false;

        /// <summary>
        /// Builds the per-key save location submenu - a grid of 3 columns per row:
        /// (1) color swatch | (2) friendly name | (3) Global checkbox
        /// </summary>
        private MenuItem BuildPerKeySaveLocationMenu()
        {
            // StaysOpenOnClick keeps the submenu open while checkboxes and bulk buttons are
            // clicked, so several keys can be moved before closing.
            var saveLocationMenu = new MenuItem
            {
                Header = "Assign Settings to Local or Global…",
                StaysOpenOnClick = true   // keep the submenu open while rows are toggled
            };

            // Enable column alignment across sibling rows (required for the columns to line up)

            Grid.SetIsSharedSizeScope(saveLocationMenu, true);

            // Add a loading placeholder
            saveLocationMenu.Items.Add(new System.Windows.Controls.MenuItem { Header = "Loading ...", IsEnabled = false });

            // Assigning null first and the lambda afterwards lets the lambda refer to itself; the
            // bulk buttons it creates call populate again to rebuild the rows after their writes.
            Action populate = null;
            populate = () =>
            {
                // Each run starts from an empty item list. Rerunning populate replaces every row,
                // including the loading placeholder and any earlier error item, with rows read
                // fresh from disk.
                saveLocationMenu.Items.Clear();

                // Header row: Setting | Global (centered)
                saveLocationMenu.Items.Add(CreateHeaderRowItem("Setting", "Global"));
                saveLocationMenu.Items.Add(new System.Windows.Controls.Separator());

                // Determine current locations by reading both INI files.
                Dictionary<string, string> localDict = File.Exists(iniPath) ? GetConfigDictionary(iniPath) : new Dictionary<string, string>();
                // A missing or empty override path, or a missing file, gives an empty dictionary,
                // so every key then shows as Local.
                Dictionary<string, string> globalDict =
                    (!string.IsNullOrEmpty(overrideIniPath) && File.Exists(overrideIniPath))
                        ? GetConfigDictionary(overrideIniPath)
                        : new Dictionary<string, string>();

                // The order of SaveableConfigKeys sets the row order, and its separator tokens
                // mark the groups that the split buttons below rely on.
                foreach (var key in SaveableConfigKeys)
                {
                    // A separator token renders a menu separator instead of a per-key row.
                    if (string.Equals(key, PerKeyMenuSeparatorToken, StringComparison.Ordinal))
                    {
                        saveLocationMenu.Items.Add(new System.Windows.Controls.Separator());
                        continue;
                    }

                    bool hasLocal = localDict.ContainsKey(key);
                    bool hasGlobal = globalDict.ContainsKey(key);
                    bool isGlobal;
                    // The three cases: in neither file, the key shows Local; in both files, the
                    // Global file wins; in one file, that file decides. For example, a key found
                    // only in the override file gets a checked Global box.
                    if (!hasLocal && !hasGlobal)
                        isGlobal = false; // currently in neither file - default to Local
                    else if (hasGlobal && hasLocal)
                    {
                        hasLocal = false; // Global always wins - Local is ignored
                        isGlobal = true;
                    }
                    else
                        isGlobal = hasGlobal;

                    // Each row's checkbox calls MoveKeyToFiles as soon as it is clicked, so a
                    // checkbox change is written to disk immediately, not when the menu closes.
                    saveLocationMenu.Items.Add(CreatePerKeyRowItem(key, isGlobal));
                }

                // Footer: Set All buttons + Close
                saveLocationMenu.Items.Add(new System.Windows.Controls.Separator());

                // This button needs no override path: moving to Local removes the key from the
                // override file only when that file exists.
                var setAllLocalMenu = new System.Windows.Controls.MenuItem { Header = "Set ALL to Local", StaysOpenOnClick = true, FontSize = 12.0 };
                setAllLocalMenu.Click += (_, __) =>
                {
                    foreach (var key in SaveableConfigKeys)
                    { if (!string.Equals(key, PerKeyMenuSeparatorToken, StringComparison.Ordinal)) MoveKeyToFiles(key, false); }
                    // Rebuilding reads both files again, so the checkboxes show what was actually
                    // written, including keys whose move failed with an error dialog.
                    populate?.Invoke(); // refresh UI after update
                };
                saveLocationMenu.Items.Add(setAllLocalMenu);

                var setAllGlobalMenu = new System.Windows.Controls.MenuItem { Header = "Set ALL to Global", StaysOpenOnClick = true, FontSize = 12.0 };
                setAllGlobalMenu.Click += (_, __) =>
                {
                    // The check runs before the loop, so with no override path the warning appears
                    // once and no key is touched, instead of one warning per key from
                    // MoveKeyToFiles.
                    if (string.IsNullOrEmpty(overrideIniPath))
                    {
                        MessageBox.Show(
                            "The Global (IconDock-Override.ini) path is not available for this IconDock.",
                            "IconDock", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    foreach (var key in SaveableConfigKeys)
                    { if (!string.Equals(key, PerKeyMenuSeparatorToken, StringComparison.Ordinal)) MoveKeyToFiles(key, true); }
                    populate?.Invoke(); // refresh UI after update
                };
                saveLocationMenu.Items.Add(setAllGlobalMenu);

                // Set Colors & Opacity to Local; Everything Else to Global
                // Keys before the second separator go to Local; the rest go to Global.
                var setColorsBgOpacLocalRemainGlobal = new System.Windows.Controls.MenuItem { Header = "Set Colors & Opacity to Local; Everything Else to Global", StaysOpenOnClick = true, FontSize = 12.0 };
                setColorsBgOpacLocalRemainGlobal.Click += (_, __) =>
                {
                    if (string.IsNullOrEmpty(overrideIniPath))
                    {
                        MessageBox.Show(
                            "The Global (IconDock-Override.ini) path is not available for this IconDock.",
                            "IconDock", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    // Counting separators splits the list into groups. With keys [A, sep, B, sep,
                    // C], A and B go to Local and C to Global, because setLocal turns false only
                    // at the second separator.
                    int separatorCount = 0;
                    bool setLocal = true;
                    foreach (var key in SaveableConfigKeys)
                    {
                        if (string.Equals(key, PerKeyMenuSeparatorToken, StringComparison.Ordinal))
                        {
                            separatorCount++;
                            if (separatorCount >= 2)
                                setLocal = false;
                        }
                        else
                        {
                            // MoveKeyToFiles takes "to Global", so the local flag is inverted
                            // here; keys before the cut-off stay Local.
                            MoveKeyToFiles(key, !setLocal);
                        }
                    }
                    populate?.Invoke(); // refresh UI after update
                };
                saveLocationMenu.Items.Add(setColorsBgOpacLocalRemainGlobal);

                // Set Colors to Local; Everything Else to Global
                // Keys before the first separator go to Local; the rest go to Global.
                var setColorsLocalRemainGlobal = new System.Windows.Controls.MenuItem { Header = "Set Colors to Local; Everything Else to Global", StaysOpenOnClick = true, FontSize = 12.0 };
                setColorsLocalRemainGlobal.Click += (_, __) =>
                {
                    if (string.IsNullOrEmpty(overrideIniPath))
                    {
                        MessageBox.Show(
                            "The Global (IconDock-Override.ini) path is not available for this IconDock.",
                            "IconDock", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    // Only the first separator matters here. With keys [A, sep, B, sep, C], A goes
                    // to Local and B and C go to Global, because the flag turns false at the first
                    // separator and never back.
                    bool setColorsLocal = true;
                    foreach (var key in SaveableConfigKeys)
                    {
                        if (string.Equals(key, PerKeyMenuSeparatorToken, StringComparison.Ordinal))
                        {
                            if (setColorsLocal)
                                setColorsLocal = false;
                        }
                        else
                        {
                            MoveKeyToFiles(key, !setColorsLocal);
                        }
                    }
                    populate?.Invoke(); // refresh UI after update
                };
                saveLocationMenu.Items.Add(setColorsLocalRemainGlobal);

                saveLocationMenu.Items.Add(new System.Windows.Controls.Separator());

                // Without StaysOpenOnClick this item also closes the menu on click; the handler
                // below closes the whole context menu explicitly as well.
                var doneMenu = new System.Windows.Controls.MenuItem { Header = "Done (Close)", FontSize = 12.0 };
                doneMenu.Click += (_, __) =>
                {
                    // Restore the watchers and clear the flag since the menu is closing.
                    try
                    {
                        // The watcher states saved when the submenu opened are restored, so a
                        // watcher that was already off stays off.
                        if (iniWatcher != null) iniWatcher.EnableRaisingEvents = _prevIniWatcherEnabled;
                        if (overrideIniWatcher != null) overrideIniWatcher.EnableRaisingEvents = _prevOverrideWatcherEnabled;
                    }
                    catch { }
                    // Clearing the flag first means the SubmenuClosed handler, which also runs as
                    // the menu closes, does not restore the watchers a second time.
                    _perKeySaveMenuOpen = false;
                    // Runs once after all moves, while the watcher events were off during the
                    // edits, so the changed files are picked up in one refresh.
                    SafeRefreshWindow(true);
                    // close the whole context menu
                    contextMenu.IsOpen = false;
                };
                saveLocationMenu.Items.Add(doneMenu);
            };

            // Watcher states are saved before events are turned off; reversing the order would
            // save false, and the watchers would stay off after the menu closes.
            saveLocationMenu.SubmenuOpened += (s, e) =>
            {
                try
                {
                    // Suspend both ini watchers while the submenu is open so bulk writes
                    // don't trigger a config reload mid-edit. Set the flag before populate.
                    _perKeySaveMenuOpen = true;
                    if (iniWatcher != null) { _prevIniWatcherEnabled = iniWatcher.EnableRaisingEvents; iniWatcher.EnableRaisingEvents = false; }
                    if (overrideIniWatcher != null) { _prevOverrideWatcherEnabled = overrideIniWatcher.EnableRaisingEvents; overrideIniWatcher.EnableRaisingEvents = false; }
                    // populate reads both files here, on every opening, so the rows show the files
                    // as they are now and not as they were when the menu was built.
                    populate?.Invoke();
                }
                catch (Exception ex)
                {
                    // Any failure while building rows replaces the partial list with a single
                    // disabled item showing the error message.
                    saveLocationMenu.Items.Clear();
                    saveLocationMenu.Items.Add(new System.Windows.Controls.MenuItem { Header = $"Error: {ex.Message}", IsEnabled = false, FontSize = 12.0 });
                }
            };

            // Also hook SubmenuClosed as a safety net: if the user closes via Escape/clicking elsewhere
            // rather than the "Done (Close)" item, re-enable watchers on submenu close.
            saveLocationMenu.SubmenuClosed += (s, e) =>
            {
                // Closing by Escape or by clicking elsewhere skips the Done handler; this path
                // restores the watchers then. The flag prevents a second restore after Done.
                if (_perKeySaveMenuOpen)
                {
                    try
                    {
                        if (iniWatcher != null) iniWatcher.EnableRaisingEvents = _prevIniWatcherEnabled;
                        if (overrideIniWatcher != null) overrideIniWatcher.EnableRaisingEvents = _prevOverrideWatcherEnabled;
                    }
                    catch { }
                    _perKeySaveMenuOpen = false;
                }
            };

            return saveLocationMenu;
        }

        /// <summary>
        /// Loads the display-name dictionary once per process with double-checked locking: the
        /// unlocked check makes later calls cheap, and the check inside the lock stops two threads
        /// from both reading the file.
        /// </summary>
        private static void EnsureHumanReadableNameOverridesLoaded()
        {
            if (_humanReadableNameOverridesLoaded)
                return;
            lock (HumanReadableNameOverridesLock)
            {
                if (_humanReadableNameOverridesLoaded)
                    return;

                // Lookups ignore case, so "IconOpacity" and "iconopacity" find the same entry.
                var overrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    string assemblyPath = Assembly.GetExecutingAssembly().Location;
                    // When the assembly location is empty, the application base directory is used
                    // instead, so the RESOURCES folder is still looked up beside the program.
                    string dir = string.IsNullOrEmpty(assemblyPath) ? AppDomain.CurrentDomain.BaseDirectory : System.IO.Path.GetDirectoryName(assemblyPath);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        string dictPath = System.IO.Path.Combine(System.IO.Path.Combine(dir, "RESOURCES"), "dictionary.txt");
                        // A missing dictionary file is not an error: the dictionary stays empty
                        // and every name falls back to the camelCase split.
                        if (File.Exists(dictPath))
                        {
                            var lines = File.ReadAllLines(dictPath);
                            foreach (var raw in lines)
                            {
                                var line = raw?.Trim();
                                if (string.IsNullOrEmpty(line))
                                    continue;
                                // capture the "key", "value" pair on lines like:
                                // { "autoCheckForUpdatesEvenForDevelopmentOrPreReleaseVersions", "Include updates that are in-development or pre-release capabilities" },
                                var m = Regex.Match(line, "\\{\\s*\"(?<key>[^\"]+)\"\\s*,\\s*\"(?<val>[^\"]+)\"\\s*\\}");
                                // Lines that do not match, such as comments or entries with a
                                // quote inside the value, are skipped. For a key that appears
                                // twice, the later line wins because of the indexer assignment.
                                if (m.Success)
                                {
                                    string k = m.Groups["key"].Value.Trim();
                                    string v = m.Groups["val"].Value.Trim();
                                    if (!string.IsNullOrEmpty(k) && !string.IsNullOrEmpty(v))
                                        overrides[k] = v;
                                }
                            }
                        }
                    }
                }
                catch { /* best-effort; ignore parse errors */ }

                // The dictionary is assigned before the flag is set, so a thread that sees the
                // flag set also finds the dictionary ready. Because the flag is set even after an
                // error, the file is read at most once.
                _humanReadableNameOverrides = overrides;
                _humanReadableNameOverridesLoaded = true;
            }
        }

        // Convert an Ini key name to a friendlier display name (use override first, then simple camelCase->Words conversion)
        private static string DisplayizeKey(string key)
        {
            // Null becomes an empty string; a whitespace-only key is returned as it is.
            if (string.IsNullOrWhiteSpace(key))
                return key ?? string.Empty;

            // Ensure dictionary overrides are loaded before we resolve any display names
            EnsureHumanReadableNameOverridesLoaded();

            // Prefer dictionary override
            if (_humanReadableNameOverrides != null && _humanReadableNameOverrides.TryGetValue(key, out string val) && !string.IsNullOrEmpty(val))
                return val;

            // Otherwise convert camelCase / PascalCase to spaced words with first letter capitalized
            var sb = new StringBuilder(key.Length * 2);
            // Each uppercase letter after the first gets a space before it. "iconTextBackground"
            // becomes "Icon Text Background". Runs of capitals are split letter by letter, so
            // "IOPath" becomes "I O Path".
            char first = key[0];
            sb.Append(char.ToUpper(first));
            for (int i = 1; i < key.Length; i++)
            {
                char c = key[i];
                if (char.IsUpper(c))
                    sb.Append(' ');
                sb.Append(c);
            }
            return sb.ToString();
        }

        // ------------- UI row builders --------------
        private System.Windows.Controls.MenuItem CreateHeaderRowItem(string nameHeader, string globalHeader)
        {
            // The row is disabled so it cannot be clicked or highlighted. Its grid uses the same
            // shared size groups as the key rows, so the headers line up over the row columns.
            var item = new System.Windows.Controls.MenuItem { IsEnabled = false, StaysOpenOnClick = true, FontSize = 12.0 };

            var g = new Grid();
            var colA = new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "SwatchCol" };
            var colB = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
            var colC = new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "GlobCol" };
            g.ColumnDefinitions.Add(colA);
            g.ColumnDefinitions.Add(colB);
            g.ColumnDefinitions.Add(colC);

            var nameHeaderText = new TextBlock { Text = nameHeader, FontWeight = FontWeights.Bold, FontSize = 12.0, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            // The right header cell is centered so it lines up over the centered row checkboxes.
            var globalHeaderText = new TextBlock { Text = globalHeader, FontWeight = FontWeights.Bold, FontSize = 12.0, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

            // Column 0 is left empty here; its width comes from the shared "SwatchCol" group, so
            // the header text starts where the key names start.
            Grid.SetColumn(nameHeaderText, 1);
            Grid.SetColumn(globalHeaderText, 2);

            g.Children.Add(nameHeaderText);
            g.Children.Add(globalHeaderText);

            item.Header = g;
            return item;
        }

        /// <summary>
        /// Each row is a MenuItem whose Header is a three-column grid. The row stays open on click,
        /// and only the checkbox changes the file assignment.
        /// </summary>
        private System.Windows.Controls.MenuItem CreatePerKeyRowItem(string key, bool isGlobal)
        {
            // Row: swatch | name | Global checkbox
            var row = new System.Windows.Controls.MenuItem { StaysOpenOnClick = true, FontSize = 12.0 };
            // With no Icon set, the menu's icon column stays empty; the negative grid margin below
            // moves the row content into that space.
            row.Icon = null;

            // Shift the row's left edge by the system menu-check column width so the row
            // content aligns with the other menu items; fall back to the small-icon width.
            double iconGutter;
            try
            {
                // MenuCheckSize is given in device pixels and WPF lays out in device-independent
                // units, so the width is divided by the DPI scale. For example, 24 pixels at 150%
                // scaling (1.5) gives a 16-unit gutter.
                int menuCheckPx = System.Windows.Forms.SystemInformation.MenuCheckSize.Width;
                var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
                // The lower bound of 0.01 keeps the division finite if the DPI scale is reported
                // as zero.
                double scale = Math.Max(0.01, dpi.DpiScaleX);
                iconGutter = menuCheckPx / scale;
            }
            catch
            {
                // If the system query or the DPI lookup throws, the small-icon width is used
                // instead, with 12 as the lower bound.
                iconGutter = Math.Max(12.0, System.Windows.SystemParameters.SmallIconWidth);
            }

            // Shift content left by one icon gutter.
            // The negative left margin pulls the row into the menu's icon column, since this row
            // sets no Icon.
            var grid = new Grid
            {
                Margin = new Thickness(-iconGutter, 0, 0, 0),
                SnapsToDevicePixels = true,
                UseLayoutRounding = true
            };
            // The shared "SwatchCol" group makes every row's swatch column as wide as the widest
            // one, so names line up even on rows without a swatch.
            var colA = new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "SwatchCol" };                // swatch / icon (all rows)
            var colB = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };                          // name (Fill)
            // The checkbox column shares SharedSizeGroup=GlobCol with the header row so the
            // header "Global" label and the row checkboxes sit on one column center.
            var colC = new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "GlobCol" };                   // Global checkbox
            grid.ColumnDefinitions.Add(colA);
            grid.ColumnDefinitions.Add(colB);
            grid.ColumnDefinitions.Add(colC);

            // Column 0: color swatch for keys that have one
            var swatchElement = BuildKeySwatchElement(key);
            // Keys that are neither colour nor opacity settings get no swatch; column 0 stays
            // empty but keeps the shared width.
            if (swatchElement != null)
            {
                Grid.SetColumn(swatchElement, 0);
                grid.Children.Add(swatchElement);
            }

            // The row label is the display name, not the raw INI key.
            var nameText = new TextBlock
            {
                Text = DisplayizeKey(key),
                Margin = new Thickness(6, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12.0
            };
            Grid.SetColumn(nameText, 1);
            grid.Children.Add(nameText);

            // Global checkbox, centered in the shared GlobCol under the header label.
            var cbGlobal = new System.Windows.Controls.CheckBox
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                IsChecked = isGlobal,
                Tag = key,
                ToolTip = "Save this setting in the Global IconDock-Override.ini (unchecked = Local IconDock.ini)"
            };
            // The dark template replaces the default checkbox look; the tooltip and event handlers
            // set here still apply.
            ApplyDarkCheckboxStyle(cbGlobal);
            Grid.SetColumn(cbGlobal, 2);

            // When Click fires, IsChecked already holds the new state. Marking the event handled
            // stops the surrounding MenuItem from treating the click as its own.
            cbGlobal.Click += (s, e) =>
            {
                e.Handled = true;   // prevent row-click re-toggle
                try
                {
                    // A null (indeterminate) state counts as Local, the same as unchecked.
                    bool toGlobal = cbGlobal.IsChecked == true;
                    if (toGlobal && string.IsNullOrEmpty(overrideIniPath))
                    {
                        MessageBox.Show(
                            "The Global (IconDock-Override.ini) path is not available for this IconDock.",
                            "IconDock", MessageBoxButton.OK, MessageBoxImage.Warning);
                        // The checkbox is set back to unchecked, so the row shows Local, matching
                        // the files, which were not changed.
                        cbGlobal.IsChecked = false;
                        return;
                    }
                    // The row's checkbox is not refreshed from disk after the move; if
                    // MoveKeyToFiles reports an error, the box can differ from the files until the
                    // submenu is opened again.
                    MoveKeyToFiles(key, toGlobal);
                }
                catch (Exception ex) { LogMessage($"Error toggling key save scope: {ex.Message}"); }
            };
            grid.Children.Add(cbGlobal);

            row.Header = grid;
            return row;
        }

        // Move one key between the Local and Global INI files: write it to the
        // destination, then remove it from the other file.
        private void MoveKeyToFiles(string key, bool toOverride)
        {
            // BuildKeyValueLine produces the whole "key=value" line. When it returns null, the
            // line is rebuilt from the in-memory value; a missing value gives "key=" with nothing
            // after the sign.
            string lineText = BuildKeyValueLine(key);
            if (lineText == null)
            {
                // No line could be built - fall back to the current live value.
                currentConfig.TryGetValue(key, out var curVal);
                lineText = key + "=" + curVal;
            }

            try
            {
                // The destination is written before the key is removed from the other file. If the
                // removal fails, the key is left in both files, which the menu shows as Global,
                // instead of in neither.
                if (toOverride)
                {
                    if (string.IsNullOrEmpty(overrideIniPath))
                    {
                        MessageBox.Show(
                            "Override INI path is not available for this IconDock. Cannot move setting to Global.",
                            "IconDock", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    // Create the override file (and its folder) if it doesn't exist yet.
                    try
                    {
                        // Failures while creating the folder or file are ignored here; the write
                        // that follows raises its own error, which reaches the dialogs below.
                        string dir = System.IO.Path.GetDirectoryName(overrideIniPath);
                        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                            Directory.CreateDirectory(dir);
                        if (!File.Exists(overrideIniPath))
                            WriteIniFile(overrideIniPath, new List<string>());
                    }
                    catch { }
                    // The new line is written to the override file first, then a null line removes
                    // every copy of the key from the Local file.
                    UpdateSingleKeyInIniFile(overrideIniPath, key, lineText);
                    UpdateSingleKeyInIniFile(iniPath, key, null);
                    LogMessage($"Moved '{key}' to Global (IconDock-Override.ini)");
                }
                else
                {
                    UpdateSingleKeyInIniFile(iniPath, key, lineText);
                    // The override file is changed only if it exists, so moving keys to Local
                    // never creates a Global file.
                    if (!string.IsNullOrEmpty(overrideIniPath) && File.Exists(overrideIniPath))
                        UpdateSingleKeyInIniFile(overrideIniPath, key, null);
                    LogMessage($"Moved '{key}' to Local (IconDock.ini)");
                }
            }
            catch (UnauthorizedAccessException uaEx)
            {
                // This catch also covers access errors from UpdateSingleKeyInIniFile, whose own
                // catch handles only IOException.
                MessageBox.Show(
                    $"Access denied while updating INI files:\n\n{uaEx.Message}\n\nTry running IconDock with appropriate permissions.",
                    "Permission Error", MessageBoxButton.OK, MessageBoxImage.Error);
                LogMessage($"INI permission error: {uaEx.Message}");
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"An unexpected error occurred while updating INI files:\n\n{ex.Message}",
                    "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
                LogMessage($"INI update error: {ex.Message}");
            }
        }

        // Replace, append or (with a null line) remove a single key in an INI file
        private void UpdateSingleKeyInIniFile(string filePath, string key, string newLineOrNull)
        {
            // A file that does not exist starts as an empty list, so a non-null line is appended
            // and the file is written with that single line.
            List<string> lines = new List<string>();
            if (File.Exists(filePath))
            {
                try
                {
                    // All lines are kept in order, including blanks, comments and section headers,
                    // so the rewrite changes only the lines that match the key.
                    lines = File.ReadAllLines(filePath).ToList();
                }
                catch (IOException ioEx)
                {
                    // A file that cannot be read is not rewritten: the caller gets the error.
                    LogMessage($"Read INI failed: {ioEx.Message}");
                    // Rethrowing stops the method before WriteIniFile, so a file that could not be
                    // read is not overwritten with a partial list.
                    throw;
                }
            }

            bool replaced = false;
            for (int i = 0; i < lines.Count; i++)
            {
                var ln = lines[i];
                var trimmed = ln.TrimStart();
                // Lines that are empty or start with # or ; after leading spaces are skipped, so a
                // commented-out key is never replaced or removed.
                if (trimmed.Length == 0 || trimmed.StartsWith("#") || trimmed.StartsWith(";"))
                    continue;
                int eq = ln.IndexOf('=');
                // A line without '=' or one that starts with '=' has no key name and is left
                // alone.
                if (eq <= 0)
                    continue;
                var lhs = ln.Substring(0, eq).Trim();
                // Names are compared without regard to case and section headers are not
                // considered, so every matching line in any section is changed. With key "a" and
                // new line "a=9", the lines "a=1" and "A = 3" both become "a=9".
                if (string.Equals(lhs, key, StringComparison.OrdinalIgnoreCase))
                {
                    if (newLineOrNull == null)
                    {
                        lines.RemoveAt(i);
                        // Stepping the index back after RemoveAt makes the loop check the line
                        // that moved into this slot, so two matching lines in a row are both
                        // removed.
                        i--; // re-evaluate current index after removal
                    }
                    else
                    {
                        lines[i] = newLineOrNull;
                        replaced = true;
                    }
                }
            }

            // A non-null line that matched nothing is added at the end of the file, which may
            // place it after the last section header.
            if (newLineOrNull != null && !replaced)
                lines.Add(newLineOrNull);

            // The whole file is rewritten in one call, even when nothing matched and nothing was
            // removed.
            WriteIniFile(filePath, lines);
        }

        /// <summary>
        /// Build a small swatch element for a color or opacity key, or return null when the key
        /// has no color/opacity to show. When interactive, clicking the swatch edits the value.
        /// </summary>
        private FrameworkElement BuildKeySwatchElement(string key, bool isInteractive = true)
        {
            // Returning null tells CreatePerKeyRowItem to leave the swatch column empty.
            if (string.IsNullOrEmpty(key))
                return null;

            // Any key containing "Color" counts as a colour, whatever its case, plus the one named
            // exception. A key containing both "Color" and "Opacity" is treated as a colour,
            // because the colour branch is checked first.
            bool isColor = key.IndexOf("Color", StringComparison.OrdinalIgnoreCase) >= 0 || key.Equals("iconTextBackground", StringComparison.OrdinalIgnoreCase);
            bool isOpacity = key.IndexOf("Opacity", StringComparison.OrdinalIgnoreCase) >= 0;

            // Keys that are neither get no swatch element at all.
            if (!isColor && !isOpacity)
                return null;

            // The swatch is at least 12 units square and grows with the system small-icon width.
            System.Windows.Controls.Border swatch = new System.Windows.Controls.Border
            {
                Width = Math.Max(12.0, System.Windows.SystemParameters.SmallIconWidth),
                Height = Math.Max(12.0, System.Windows.SystemParameters.SmallIconWidth),
                CornerRadius = new CornerRadius(2),
                BorderBrush = System.Windows.Media.Brushes.Gray,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                SnapsToDevicePixels = true
            };

            try
            {
                if (isColor)
                {
                    // Parse the configured color; fall back to transparent.
                    string configColor = currentConfig.TryGetValue(key, out var v) ? Convert.ToString(v) : null;
                    // A value that cannot be parsed shows as transparent, so only the grey border
                    // is visible.
                    swatch.Background = TryParseColorBrush(configColor) ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent);
                }
                else if (isOpacity)
                {
                    // Values above 1 are read as percentages and clamped to 0–1; negative values
                    // become 0. For example, 85 gives 0.85 and a grey level of 217 (0.85 × 255 =
                    // 216.75, rounded), and 150 gives 1.0 and 255. A value of exactly 1 is read as
                    // the fraction 1.0. A NaN result from GetDouble is shown as fully opaque.
                    double opac = GetDouble(key);
                    if (double.IsNaN(opac))
                        opac = 1.0;

                    // Normalize opacity values: accept 0-1 fractional or 0-100 percentage inputs
                    if (opac > 1.0)
                        opac = Math.Max(0.0, Math.Min(1.0, opac / 100.0));
                    // Ensure opacity is within 0-1 (allow fully transparent and fully opaque)
                    if (opac < 0.0) opac = 0.0;
                    if (opac > 1.0) opac = 1.0;

                    // Show as a neutral gray whose brightness reflects the opacity (quantized to 0-255)
                    byte gray = (byte)Math.Round(opac * byte.MaxValue);
                    // The swatch shows opacity as brightness, from black for fully transparent to
                    // white for fully opaque.
                    Color c = Color.FromRgb(gray, gray, gray);
                    swatch.Background = new System.Windows.Media.SolidColorBrush(c);

                    // Make opacity swatches clickable to edit
                    if (isInteractive)
                    {
                        // Only opacity swatches get their click handler here; colour swatches get
                        // theirs after the try block.
                        swatch.Cursor = System.Windows.Input.Cursors.Hand;
                        swatch.ToolTip = "Click to edit opacity";
                        swatch.PreviewMouseLeftButtonUp += (s, e) =>
                        {
                            // Handling the mouse-up in the preview phase stops the row from also
                            // acting on the click. Errors from the editor are ignored so the menu
                            // stays usable.
                            e.Handled = true;
                            try { EditOpacityForKey(key, swatch); }
                            catch { }
                        };
                    }
                }
            }
            catch
            {
                // If reading or parsing the value throws, the swatch is made transparent and is
                // still returned, so the row still appears.
                swatch.Background = new SolidColorBrush(Colors.Transparent);
            }

            // Make color swatches clickable to edit
            if (isColor && isInteractive)
            {
                // Colour swatches get their click handler outside the try block, so they stay
                // editable even when drawing the current colour failed.
                swatch.Cursor = System.Windows.Input.Cursors.Hand;
                swatch.ToolTip = "Click to edit color";
                swatch.PreviewMouseLeftButtonUp += (s, e) =>
                {
                    e.Handled = true;
                    try { EditColorForKey(key, swatch); }
                    catch { }
                };
            }

            // The swatch is returned without a grid column; the caller places it in column 0.
            return swatch;
        }
  }
}
