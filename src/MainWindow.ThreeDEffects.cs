/*
 * Reads an optional INI of 3D styles, turns each style into WPF brushes and a drop shadow for a
 * base color, and paints them onto the dock's borders, title bar, cells and separators.
 * EnsureThreeDConfigLoaded parses the file once into static collections; every later reader goes
 * through it, so the first menu build or paint triggers the load. The style menu writes a
 * "target:id" list through Set, and each Apply3DEffectTo* method reads its own option property and
 * passes the element's current brush to Apply3DEffectCore or Get3DStyle. Color expressions such as
 * LIGHTEN or DARKEN are stored unevaluated and resolved against each element's own base color at
 * paint time.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Documents;
using System.Windows.Threading;
using Application = System.Windows.Application;
using CheckBox = System.Windows.Controls.CheckBox;
using Cursors = System.Windows.Input.Cursors;
using DataObject = System.Windows.DataObject;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;

namespace IconDockWpf
{
    public partial class MainWindow : Window
    {
        // --- 3D Effects: RESOURCES\threeDEffects.ini (optional; only affects UI when file/section is loaded) ---
        internal static bool _threeDConfigAvailable;
        /// <summary>
        /// Set before the load runs, so a load that throws is not retried and later calls return
        /// the cached false instead.
        /// </summary>
        private static bool _threeDConfigInitialized;

        /// <summary>Loads 3D INI once. Returns true only when the file exists and at least one named style was parsed.</summary>
        internal static bool EnsureThreeDConfigLoaded()
        {
            // Every later call returns the cached answer without touching the disk, so edits to
            // the INI after the first call are not picked up by this path.
            if (_threeDConfigInitialized)
                return _threeDConfigAvailable;
            _threeDConfigInitialized = true;
            try
            {
                LoadThreeDEffectsConfig();
                // Availability depends only on at least one "3D.Style.N" section with an integer
                // N; menu, target and color sections alone do not count.
                _threeDConfigAvailable = _threeDStyles.Count > 0;
            }
            catch (Exception)
            {
                // Any read or parse exception leaves the feature off rather than propagating to
                // the menu or paint code.
                _threeDConfigAvailable = false;
            }
            return _threeDConfigAvailable;
        }

        /// <summary>
        /// Resolves the INI beside the executing assembly, in its RESOURCES subfolder.
        /// </summary>
        private static string GetThreeDEffectsIniPath()
        {
            try
            {
                var baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
                return Path.Combine(baseDir, "RESOURCES", "threeDEffects.ini");
            }
            catch { return null; }
        }

        /// <summary>
        /// Clears all static tables first so they never hold a mix of old and new entries, then
        /// parses the INI into case-insensitive section dictionaries, then fills the tables from
        /// them.
        /// </summary>
        private static void LoadThreeDEffectsConfig()
        {
            _threeDStyles.Clear();
            _threeDStyleOrder.Clear();
            _threeDTargetOrder.Clear();
            _threeDTargetDisplayNames.Clear();
            _threeDTargetStylesDefault.Clear();
            var path = GetThreeDEffectsIniPath();
            // A missing file leaves every table empty, which EnsureThreeDConfigLoaded reports as
            // unavailable.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return;

            var lines = File.ReadAllLines(path);
            var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> current = null;
            string currentSectionName;
            foreach (var rawLine in lines)
            {
                var line = rawLine;
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                line = line.Trim();
                // Whole-line comments may start with ";" or "#", but only ";" is stripped when it
                // appears later in a line.
                if (line.StartsWith(";", StringComparison.Ordinal) || line.StartsWith("#", StringComparison.Ordinal))
                    continue;
                var commentIndex = line.IndexOf(';');
                // Anything after the first ";" is dropped, so no value can contain a semicolon;
                // "Name=A;B" yields "A".
                if (commentIndex >= 0)
                    line = line.Substring(0, commentIndex).Trim();
                if (line.Length == 0)
                    continue;

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    currentSectionName = line.Substring(1, line.Length - 2).Trim();
                    // A section header that appears twice reuses the same dictionary, so the two
                    // blocks merge and later keys overwrite earlier ones.
                    if (!sections.TryGetValue(currentSectionName, out current))
                    {
                        current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        sections[currentSectionName] = current;
                    }
                    continue;
                }

                // Key lines before the first section header have nowhere to go and are skipped.
                if (current == null)
                    continue;
                var eqIndex = line.IndexOf('=');
                // Lines without "=" or starting with "=" are skipped; only the first "=" splits,
                // so a value may itself contain "=".
                if (eqIndex <= 0)
                    continue;
                var key = line.Substring(0, eqIndex).Trim();
                var value = line.Substring(eqIndex + 1).Trim();
                if (key.Length == 0)
                    continue;
                // Keys repeated in one section keep the last value.
                current[key] = value;
            }

            // Section 3D: ThreeDColor
            if (sections.TryGetValue("3D", out var secMain))
            {
                if (secMain.TryGetValue("ThreeDColor", out var colorStr))
                {
                    // Expects "r,g,b" as bytes 0..255; extra parts are ignored, and any unparsable
                    // part leaves the current 3D color as it was.
                    var parts = colorStr.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 3
                        && byte.TryParse(parts[0].Trim(), out var r)
                        && byte.TryParse(parts[1].Trim(), out var g)
                        && byte.TryParse(parts[2].Trim(), out var b))
                        SetThreeDColor(Color.FromRgb(r, g, b));
                }
            }

            // Section 3D.Menu: StyleOrder (comma-separated ids)
            if (sections.TryGetValue("3D.Menu", out var secMenu))
            {
                if (secMenu.TryGetValue("StyleOrder", out var orderStr))
                {
                    foreach (var part in orderStr.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Ids that do not parse as integers are skipped silently; order of the
                        // remaining ids is kept.
                        if (int.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
                            _threeDStyleOrder.Add(id);
                    }
                }
                // TargetOrder (comma-separated target names) and Target.* display names
                if (secMenu.TryGetValue("TargetOrder", out var targetOrderStr))
                {
                    foreach (var part in targetOrderStr.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var name = part.Trim();
                        if (name.Length > 0)
                            _threeDTargetOrder.Add(name);
                    }
                }
                // Keys are matched without regard to case, so "target.cell" is read the same as
                // "Target.Cell".
                foreach (var kv in secMenu)
                {
                    // Display names come from keys such as "Target.Cell=...". The part after the
                    // prefix becomes the target name, compared without regard to case in
                    // _threeDTargetDisplayNames.
                    if (kv.Key.StartsWith("Target.", StringComparison.OrdinalIgnoreCase))
                    {
                        var targetName = kv.Key.Substring("Target.".Length).Trim();
                        if (targetName.Length > 0)
                            _threeDTargetDisplayNames[targetName] = kv.Value.Trim();
                    }
                }
            }

            // Section 3D.TargetStyles: one key=value per target
            if (sections.TryGetValue("3D.TargetStyles", out var secTargetStyles))
            {
                // Maps a target name to a default style id; entries whose value is not an integer
                // are dropped.
                foreach (var kv in secTargetStyles)
                {
                    var key = kv.Key.Trim();
                    if (key.Length == 0) continue;
                    if (int.TryParse(kv.Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var styleId))
                        _threeDTargetStylesDefault[key] = styleId;
                }
            }

            // Sections 3D.Style.N
            foreach (var kv in sections)
            {
                // Only sections named "3D.Style." followed by an integer become styles;
                // "3D.Style.Glass" is ignored.
                if (!kv.Key.StartsWith("3D.Style.", StringComparison.OrdinalIgnoreCase))
                    continue;
                var idPart = kv.Key.Substring("3D.Style.".Length).Trim();
                if (!int.TryParse(idPart, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
                    continue;
                var dict = kv.Value;
                var style = new ThreeDStyleDefinition { Id = id };
                if (dict.TryGetValue("Name", out var name))
                    style.Name = name.Trim();

                // Defaults run from top center to bottom center, a vertical gradient in the
                // brush's relative coordinates.
                style.FillStart = ParsePoint(dict, "Fill.Start", new Point(0.5, 0));
                style.FillEnd = ParsePoint(dict, "Fill.End", new Point(0.5, 1));
                style.FillStops = ParseGradientStops(dict, "Fill.Stop.");

                // Type is lower-cased, so "Solid" and "SOLID" both match; values other than
                // "solid" and "gradient" leave the style with no border brush.
                if (!dict.TryGetValue("Border.Type", out var borderType))
                    borderType = "none";
                style.BorderType = borderType?.Trim().ToLowerInvariant() ?? "none";
                // Only the keys belonging to the chosen border type are read; a solid style
                // ignores any Border.Stop.* keys.
                if (style.BorderType == "solid")
                {
                    if (dict.TryGetValue("Border.Color", out var bc))
                        style.BorderColor = ParseColorExpr(bc);
                }
                else if (style.BorderType == "gradient")
                {
                    style.BorderStart = ParsePoint(dict, "Border.Start", new Point(0.5, 0));
                    style.BorderEnd = ParsePoint(dict, "Border.End", new Point(0.5, 1));
                    style.BorderStops = ParseGradientStops(dict, "Border.Stop.");
                }

                // Per section names: Fill.*, Border.*, Shadow.* (no Effect.* prefix)
                if (dict.TryGetValue("Shadow.Enabled", out var shadowEnabled))
                    style.ShadowEnabled = ParseBool(shadowEnabled);
                else
                    style.ShadowEnabled = false;
                // Shadow values are read only when Shadow.Enabled is true; missing or unparsable
                // numbers keep the defaults of ThreeDStyleDefinition.
                if (style.ShadowEnabled)
                {
                    if (dict.TryGetValue("Shadow.Color", out var sc))
                        style.ShadowColor = ParseColorExpr(sc);
                    if (dict.TryGetValue("Shadow.Blur", out var sb) && double.TryParse(sb, NumberStyles.Float, CultureInfo.InvariantCulture, out var blur))
                        style.ShadowBlur = blur;
                    if (dict.TryGetValue("Shadow.Depth", out var sd) && double.TryParse(sd, NumberStyles.Float, CultureInfo.InvariantCulture, out var depth))
                        style.ShadowDepth = depth;
                    if (dict.TryGetValue("Shadow.Opacity", out var so) && double.TryParse(so, NumberStyles.Float, CultureInfo.InvariantCulture, out var opacity))
                        style.ShadowOpacity = opacity;
                    // Direction is stored only when given, so Get3DStyle can tell "not set" apart
                    // and leave the effect's own direction alone.
                    if (dict.TryGetValue("Shadow.Direction", out var shadowDir) && double.TryParse(shadowDir, NumberStyles.Float, CultureInfo.InvariantCulture, out var sdir))
                        style.ShadowDirection = sdir;
                }

                if (dict.TryGetValue("LinkedOpacity", out var linkedOpacity))
                {
                    if (double.TryParse(linkedOpacity, NumberStyles.Float, CultureInfo.InvariantCulture, out var lo))
                        style.LinkedOpacity = lo;
                }

                // Two sections whose names parse to the same id, such as "3D.Style.1" and
                // "3D.Style.01", share one slot and one replaces the other.
                _threeDStyles[id] = style;
            }
        }

        /// <summary>
        /// Reads "x,y" with invariant culture, so "0.5, 1" gives (0.5, 1); a missing key, a count
        /// other than two, or a bad number returns the fallback.
        /// </summary>
        private static Point ParsePoint(Dictionary<string, string> dict, string key, Point fallback)
        {
            if (!dict.TryGetValue(key, out var v)) return fallback;
            var parts = v.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2) return fallback;
            if (double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                && double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                return new Point(x, y);
            return fallback;
        }

        /// <summary>
        /// Accepts "true", "1" or "yes" in any case; everything else, including "on" or an empty
        /// value, is false.
        /// </summary>
        private static bool ParseBool(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            s = s.Trim();
            return s.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                   s.Equals("1", StringComparison.OrdinalIgnoreCase) ||
                   s.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Collects every key starting with the prefix, e.g. "Fill.Stop.1=0.0, LIGHTEN(0.3)"; the
        /// text after the prefix is only a unique key, because the stops are ordered by offset, not
        /// by key.
        /// </summary>
        private static ThreeDGradientStopExpr[] ParseGradientStops(Dictionary<string, string> dict, string prefix)
        {
            var list = new List<ThreeDGradientStopExpr>();
            foreach (var kv in dict)
            {
                if (!kv.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                var v = kv.Value;
                if (string.IsNullOrWhiteSpace(v)) continue;
                // Splitting at the first comma keeps the rest whole, so "0.5, RGB(10,20,30)" gives
                // offset 0.5 and the full RGB expression; no comma or an empty offset skips the
                // stop.
                var idx = v.IndexOf(',');
                if (idx <= 0) continue;
                if (!double.TryParse(v.Substring(0, idx).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var offset))
                    continue;
                var colorExpr = ParseColorExpr(v.Substring(idx + 1));
                // ParseColorExpr returns null only for a blank color, so a stop like "0.5," is
                // skipped while unknown text still becomes BASE.
                if (colorExpr != null)
                    list.Add(new ThreeDGradientStopExpr { Offset = offset, Color = colorExpr });
            }
            // Sorting by offset makes the gradient independent of key order; stops with equal
            // offsets may come out in either order.
            list.Sort((a, b) => a.Offset.CompareTo(b.Offset));
            return list.ToArray();
        }

        /// <summary>
        /// Parses BASE, LIGHTEN(a), DARKEN(a) or RGB(r,g,b), case-insensitive; anything else that
        /// is not blank, including a malformed function, falls back to BASE rather than failing.
        /// </summary>
        private static ThreeDColorExpr ParseColorExpr(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = s.Trim();
            if (s.Equals("BASE", StringComparison.OrdinalIgnoreCase))
                return new ThreeDColorExpr { Mode = ThreeDColorExpr.Kind.Base };
            if (s.StartsWith("LIGHTEN(", StringComparison.OrdinalIgnoreCase) && s.EndsWith(")"))
            {
                // 8 is the length of "LIGHTEN(", and the extra 1 drops the closing parenthesis:
                // "LIGHTEN(0.3)" leaves "0.3".
                var inner = s.Substring(8, s.Length - 9).Trim();
                if (double.TryParse(inner, NumberStyles.Float, CultureInfo.InvariantCulture, out var amount))
                    return new ThreeDColorExpr { Mode = ThreeDColorExpr.Kind.Lighten, Amount = amount };
            }
            if (s.StartsWith("DARKEN(", StringComparison.OrdinalIgnoreCase) && s.EndsWith(")"))
            {
                // 7 is the length of "DARKEN(": "DARKEN(0.25)" leaves "0.25".
                var inner = s.Substring(7, s.Length - 8).Trim();
                if (double.TryParse(inner, NumberStyles.Float, CultureInfo.InvariantCulture, out var amount))
                    return new ThreeDColorExpr { Mode = ThreeDColorExpr.Kind.Darken, Amount = amount };
            }
            if (s.StartsWith("RGB(", StringComparison.OrdinalIgnoreCase) && s.EndsWith(")"))
            {
                // 4 is the length of "RGB(": "RGB(10,20,30)" leaves "10,20,30", and each part must
                // fit a byte.
                var inner = s.Substring(4, s.Length - 5).Trim();
                var parts = inner.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 3
                    && byte.TryParse(parts[0].Trim(), out var r)
                    && byte.TryParse(parts[1].Trim(), out var g)
                    && byte.TryParse(parts[2].Trim(), out var b))
                    return new ThreeDColorExpr { Mode = ThreeDColorExpr.Kind.Rgb, R = r, G = g, B = b };
            }
            return new ThreeDColorExpr { Mode = ThreeDColorExpr.Kind.Base };
        }

        /// <summary>
        /// Resolves an expression against the element's own base color at paint time; null and BASE
        /// both return that color unchanged.
        /// </summary>
        private static Color EvaluateColorExpr(ThreeDColorExpr expr, Color baseColor)
        {
            if (expr == null) return baseColor;
            switch (expr.Mode)
            {
                case ThreeDColorExpr.Kind.Lighten:
                    return Lighten(baseColor, expr.Amount);
                case ThreeDColorExpr.Kind.Darken:
                    return Darken(baseColor, expr.Amount);
                case ThreeDColorExpr.Kind.Rgb:
                    return Color.FromRgb(expr.R, expr.G, expr.B);
                default:
                    return baseColor;
            }
        }

        /// <summary>
        /// Lists styles in StyleOrder, skipping ids that have no section, then appends those left
        /// out; with styles 1, 2, 3 and StyleOrder=3,1 the menu shows 3, 1, 2.
        /// </summary>
        internal static List<ThreeDStyleDefinition> GetThreeDStylesInMenuOrder()
        {
            var list = new List<ThreeDStyleDefinition>();
            if (!EnsureThreeDConfigLoaded() || !_threeDConfigAvailable)
                return list;
            if (_threeDStyleOrder.Count > 0)
            {
                foreach (var id in _threeDStyleOrder)
                    if (_threeDStyles.TryGetValue(id, out var s))
                        list.Add(s);
                // Styles missing from StyleOrder are appended in dictionary enumeration order, not
                // sorted by id.
                foreach (var kvp in _threeDStyles)
                    if (!list.Exists(s => s.Id == kvp.Key))
                        list.Add(kvp.Value);
            }
            else
            {
                // Without a StyleOrder the list is sorted by id, so sections written as 5, 2, 9
                // appear as 2, 5, 9.
                foreach (var s in _threeDStyles.Values)
                    list.Add(s);
                list.Sort((a, b) => a.Id.CompareTo(b.Id));
            }
            return list;
        }

        /// <summary>
        /// Builds the "3D Effects ..." submenu: one submenu per 3D target (the ini's TargetOrder,
        /// or ThreeDEffectNames when it gives none) offering None and every style in menu order.
        /// Without RESOURCES\threeDEffects.ini the item is shown disabled.
        /// </summary>
        private MenuItem BuildThreeDEffectsMenu()
        {
            var threeDMenu = new MenuItem
            {
                Header = new TextBlock { Text = "3D Effects ...", FontWeight = FontWeights.Bold }
            };
            // ShowOnDisabled lets the tooltip explain why the item is greyed out; a disabled WPF
            // item shows no tooltip otherwise.
            if (!EnsureThreeDConfigLoaded())
            {
                threeDMenu.IsEnabled = false;
                threeDMenu.ToolTip = "RESOURCES\\threeDEffects.ini not found";
                ToolTipService.SetShowOnDisabled(threeDMenu, true);
                return threeDMenu;
            }

            var styles = GetThreeDStylesInMenuOrder();
            // Targets come from the INI's TargetOrder when it lists any, otherwise from
            // ThreeDEffectNames; display names fall back to the raw target name.
            var targets = _threeDTargetOrder.Count > 0 ? _threeDTargetOrder : ThreeDEffectNames.ToList();
            foreach (var target in targets)
            {
                var targetMenu = new MenuItem
                {
                    Header = _threeDTargetDisplayNames.TryGetValue(target, out var display) && !string.IsNullOrWhiteSpace(display) ? display : target
                };
                // Style id 0 means the effect is off for this target.
                var choices = new List<(int id, string name)> { (0, "None") };
                foreach (var style in styles)
                    choices.Add((style.Id, string.IsNullOrWhiteSpace(style.Name) ? "Style " + style.Id : style.Name));
                // The check mark mirrors the currently saved option for this target; an unknown
                // saved id checks nothing.
                int current = Get3DEffectOption(target, 0);
                foreach (var (id, name) in choices)
                {
                    var item = new MenuItem
                    {
                        Header = name,
                        IsCheckable = true,
                        StaysOpenOnClick = true,
                        IsChecked = current == id,
                        Tag = new ThreeDEffectChoice(target, id)
                    };
                    // Each item carries its target and id in Tag, which the shared click handler
                    // reads back.
                    item.Click += OnThreeDEffectChoiceClick;
                    targetMenu.Items.Add(item);
                }
                threeDMenu.Items.Add(targetMenu);
            }
            return threeDMenu;
        }

        /// <summary>
        /// Writes threeDEffects as every target's current style ("Separator:a,...,CellBorder:i", the
        /// form BuildKeyValueLine saves) with the clicked target changed, and radio-checks the item.
        /// </summary>
        private void OnThreeDEffectChoiceClick(object sender, RoutedEventArgs e)
        {
            // IsCheckable has already toggled the clicked item, so the sibling loop below resets
            // the group to exactly one check, even when the user clicks the item that was already
            // checked.
            var item = (MenuItem)sender;
            var choice = (ThreeDEffectChoice)item.Tag;
            // Writes one entry per name in ThreeDEffectNames in that order, taking the clicked
            // value for the clicked target and the saved value for the rest; choosing 4 for
            // Separator could give "Separator:4,...,CellBorder:0".
            var csv = string.Join(",", ThreeDEffectNames.Select(name => name + ":" +
                (string.Equals(name, choice.Target, StringComparison.OrdinalIgnoreCase) ? choice.Value : Get3DEffectOption(name, 0)).ToString(CultureInfo.InvariantCulture)));
            // The parent is the target submenu built in BuildThreeDEffectsMenu, so only that
            // target's items are unchecked.
            foreach (MenuItem sibling in ((MenuItem)item.Parent).Items)
                sibling.IsChecked = sibling == item;
            Set("threeDEffects", csv);
        }

        /// <summary>Gets 3D style definition and builds fill brush, border brush, and drop shadow from baseColor. Returns (fill, border, shadow, linkedOpacity). Call only when EnsureThreeDConfigLoaded() was true.</summary>
        private static (LinearGradientBrush fill, Brush border, DropShadowEffect shadow, double? linkedOpacity) Get3DStyle(Color baseColor, int option)
        {
            // Returns four nulls when the INI is unavailable, the id has no style or the style has
            // no fill stops; callers treat a null fill as "leave the element alone".
            if (!EnsureThreeDConfigLoaded())
                return (null, null, null, null);
            if (!_threeDStyles.TryGetValue(option, out var style))
                return (null, null, null, null);
            if (style.FillStops == null || style.FillStops.Length == 0)
                return (null, null, null, null);

            // Brushes are built fresh on each call because every stop is evaluated against the
            // caller's base color; a DARKEN(0.5) stop on base (200,100,0) becomes (100,50,0).
            var fillCollection = new GradientStopCollection();
            foreach (var stop in style.FillStops)
            {
                var color = EvaluateColorExpr(stop.Color, baseColor);
                fillCollection.Add(new GradientStop(color, stop.Offset));
            }
            var fill = new LinearGradientBrush(fillCollection, style.FillStart, style.FillEnd);

            Brush border = null;
            // A "none" or unknown border type, a solid style without Border.Color, or a gradient
            // without stops all yield a null border.
            switch (style.BorderType)
            {
                case "solid":
                    if (style.BorderColor != null)
                        border = new SolidColorBrush(EvaluateColorExpr(style.BorderColor, baseColor));
                    break;
                case "gradient":
                    if (style.BorderStops != null && style.BorderStops.Length > 0)
                    {
                        var borderCollection = new GradientStopCollection();
                        foreach (var stop in style.BorderStops)
                        {
                            var color = EvaluateColorExpr(stop.Color, baseColor);
                            borderCollection.Add(new GradientStop(color, stop.Offset));
                        }
                        border = new LinearGradientBrush(borderCollection, style.BorderStart, style.BorderEnd);
                    }
                    break;
            }

            DropShadowEffect shadow = null;
            if (style.ShadowEnabled)
            {
                shadow = new DropShadowEffect
                {
                    Color = EvaluateColorExpr(style.ShadowColor, baseColor),
                    BlurRadius = style.ShadowBlur,
                    ShadowDepth = style.ShadowDepth,
                    Opacity = style.ShadowOpacity,
                    RenderingBias = RenderingBias.Performance
                };
                // Without a configured direction the DropShadowEffect keeps its default direction.
                if (style.ShadowDirection.HasValue)
                    shadow.Direction = style.ShadowDirection.Value;
            }

            return (fill, border, shadow, style.LinkedOpacity);
        }

        /// <summary>Applies 3D style to separator; fill is written on pill when present and on band otherwise, and mirrored to the band when both exist. No-op when effects INI not loaded.</summary>
        private void Apply3DEffectToSeparator(Border pill, Border lineBand)
        {
            // Option 0 means None, so the separator keeps its current look.
            if (Separator3DEffectOption == 0)
                return;
            // The pill is preferred as the color source and target; with only a band, the band
            // itself is styled and nothing is mirrored.
            var baseSource = pill ?? lineBand;
            if (baseSource == null)
                return;
            // Elements without a background use gray as the base color.
            var baseBrush = baseSource.Background ?? Brushes.Gray;
            var mirrorToBand = pill != null && lineBand != null;
            var linked = mirrorToBand ? lineBand : null;
            Apply3DEffectCore(baseSource, linked, baseBrush, Separator3DEffectOption, mirrorToLinked: mirrorToBand);
        }

        private void Apply3DEffectToIconTextBackground(Border bg)
        {
            if (TextBackground3DEffectOption == 0 || bg == null)
                return;
            var baseBrush = bg.Background ?? Brushes.Gray;
            // allowEffect false keeps the text background free of any drop shadow even when the
            // style defines one.
            Apply3DEffectCore(bg, null, baseBrush, TextBackground3DEffectOption, mirrorToLinked: false, allowEffect: false);
        }

        /// <summary>Applies 3D style to the background of borderTitle; palette base comes from titleBackgroundColor (brush or theme) or fallback. No-op when effects INI not loaded.</summary>
        private void Apply3DEffectToTitleBarBackground()
        {
            if (TitleBarBackground3DEffectOption == 0 || borderTitle == null)
                return;
            // The title bar's own background wins; the theme brush and gray are used only when it
            // has none.
            var baseBrush = borderTitle.Background ?? titleBackgroundColorBrush ?? Brushes.Gray;
            // Apply3DEffectCore always overwrites BorderBrush and BorderThickness, so they are
            // saved here and restored after, leaving only background and shadow changed.
            var savedBorderBrush = borderTitle.BorderBrush;
            var savedBorderThickness = borderTitle.BorderThickness;
            Apply3DEffectCore(borderTitle, null, baseBrush, TitleBarBackground3DEffectOption, mirrorToLinked: false, allowEffect: true);
            borderTitle.BorderBrush = savedBorderBrush;
            borderTitle.BorderThickness = savedBorderThickness;
        }

        /// <summary>Applies only the 3D border brush to border (its background unchanged); base color is border.BorderBrush ?? titleBackgroundColorBrush ?? Gray.</summary>
        private void Apply3DEffectToTitleBarBorder(Border border)
        {
            if (TitleBarBorder3DEffectOption == 0 || border == null)
                return;
            var colorSource = border.BorderBrush ?? titleBackgroundColorBrush ?? Brushes.Gray;
            // Only the border brush of the style is used; fill and shadow are discarded, and
            // thickness stays as the caller set it.
            var (_, border3d, _, _) = Get3DStyle(GetBaseColor(colorSource), TitleBarBorder3DEffectOption);
            // A style without a border leaves the existing border brush in place.
            if (border3d != null)
                border.BorderBrush = border3d;
        }

        /// <summary>Applies 3D style to cell background; base brush is the cell background (solid or gradient) or Gray fallback. No-op if effects disabled or Style 0.</summary>
        private void Apply3DEffectToCellBackground(Border cellBg)
        {
            if (CellBackground3DEffectOption == 0 || cellBg == null)
                return;
            var baseBrush = cellBg.Background ?? Brushes.Gray;
            // Cells get the fill only, never a shadow.
            Apply3DEffectCore(cellBg, null, baseBrush, CellBackground3DEffectOption, mirrorToLinked: false, allowEffect: false);
        }

        /// <summary>Applies 3D style to cell overlay (hover overlay); base brush is the overlay background or Gray fallback. No-op when Style 0.</summary>
        private void Apply3DEffectToCellOverlay(Border overlay)
        {
            if (CellOverlay3DEffectOption == 0 || overlay == null)
                return;
            var baseBrush = overlay.Background ?? Brushes.Gray;
            Apply3DEffectCore(overlay, null, baseBrush, CellOverlay3DEffectOption, mirrorToLinked: false, allowEffect: false);
        }

        /// <summary>Applies 3D style to cell border; base color is slot/theme cell border (border.BorderBrush ?? border.Background ?? Gray). No-op if effects disabled or Style 0.</summary>
        private void Apply3DEffectToCellBorder(Border border)
        {
            if (CellBorder3DEffectOption == 0 || border == null)
                return;
            // Falls back to the cell background when the border has no brush, so a borderless cell
            // derives its border color from its fill.
            var colorSource = border.BorderBrush ?? border.Background ?? Brushes.Gray;
            var (_, border3d, _, _) = Get3DStyle(GetBaseColor(colorSource), CellBorder3DEffectOption);
            if (border3d != null)
                border.BorderBrush = border3d;
        }

        /// <summary>Applies 3D border brush to the dock window border (border.BorderBrush ?? borderColorBrush ?? Gray as base color). No-op if effects disabled or Style 0.</summary>
        private void Apply3DEffectToWindowBorder(Border border)
        {
            if (WindowBorder3DEffectOption == 0 || border == null)
                return;
            var colorSource = border.BorderBrush ?? borderColorBrush ?? Brushes.Gray;
            var (_, border3d, _, _) = Get3DStyle(GetBaseColor(colorSource), WindowBorder3DEffectOption);
            if (border3d != null)
                border.BorderBrush = border3d;
        }

        /// <summary>Applies 3D style to the dock background (contentBorder) without changing BorderBrush. No-op if effects disabled or Style 0.</summary>
        private void Apply3DEffectToWindowBackground()
        {
            if (WindowBackground3DEffectOption == 0 || contentBorder == null)
                return;
            // Unlike the other targets there is no gray fallback; with neither brush the window
            // background is left unchanged.
            var baseBrush = contentBorder.Background ?? backgroundColorBrush;
            if (baseBrush == null)
                return;
            // Saved and restored around the core call so the window border drawn by
            // Apply3DEffectToWindowBorder survives the background pass.
            var savedBorderBrush = contentBorder.BorderBrush;
            var savedBorderThickness = contentBorder.BorderThickness;
            Apply3DEffectCore(contentBorder, null, baseBrush, WindowBackground3DEffectOption, mirrorToLinked: false, allowEffect: true);
            contentBorder.BorderBrush = savedBorderBrush;
            contentBorder.BorderThickness = savedBorderThickness;
        }

        /// <summary>Applies one 3D style to the given border: main and optional linked (same background). allowEffect: false = no drop shadow on main or linked.</summary>
        private void Apply3DEffectCore(Border main, Border linked, Brush baseBrush, int option, bool mirrorToLinked, bool allowEffect = true)
        {
            // Shared by every background target: derives the base color, fetches the style, and
            // paints fill, border and optional shadow onto main and, when mirroring, onto linked.
            if (main == null || option == 0)
                return;
            if (baseBrush == null)
                return;

            var baseColor = GetBaseColor(baseBrush);
            // Transparent: treat as 3D-off for fill/shadow, but keep border 3D when style has one
            var treatAsTransparent = (baseBrush.Opacity <= 0.001) || (baseColor.A == 0);
            var (fill, border, shadow, linkedOpacity) = Get3DStyle(baseColor, option);

            // The transparent branch runs before the fill check, so even an unknown style id
            // clears the background and, without a style border, sets thickness 0.
            if (treatAsTransparent)
            {
                main.Background = Brushes.Transparent;
                if (border != null)
                {
                    main.BorderBrush = border;
                    main.BorderThickness = new Thickness(1);
                }
                else
                {
                    main.BorderBrush = Brushes.Transparent;
                    main.BorderThickness = new Thickness(0);
                }
                main.Effect = null;
                if (mirrorToLinked && linked != null)
                {
                    linked.Background = Brushes.Transparent;
                    linked.BorderBrush = main.BorderBrush;
                    linked.BorderThickness = main.BorderThickness;
                    linked.Effect = null;
                }
                return;
            }

            // With no fill (unknown id or no fill stops) an opaque element is left exactly as it
            // was.
            if (fill == null)
                return;

            main.Background = fill;
            // The border brush is assigned even when null, which removes any previous border while
            // the thickness is set to 1.
            main.BorderBrush = border;
            main.BorderThickness = new Thickness(1);
            // When effects are not allowed the shadow is cleared, not just left unset, so a shadow
            // from an earlier pass does not remain.
            main.Effect = allowEffect ? shadow : null;

            if (mirrorToLinked && linked != null)
            {
                // A freezable fill brush is shared with the linked element; otherwise the linked
                // element gets its own clone.
                linked.Background = (fill.CanFreeze) ? fill : fill.Clone();
                linked.SnapsToDevicePixels = true;
                // Linked keeps its own border when the style has none.
                if (border != null)
                {
                    linked.BorderBrush = border;
                    linked.BorderThickness = main.BorderThickness;
                }
                // LinkedOpacity applies only to the mirrored element; main keeps its opacity.
                if (linkedOpacity.HasValue)
                    linked.Opacity = linkedOpacity.Value;
                if (allowEffect)
                    linked.Effect = shadow;
            }
        }

        /// <summary>
        /// Reduces any brush to one color: a solid brush's color, a gradient's middle stop, or gray
        /// for other brushes or empty gradients.
        /// </summary>
        private static Color GetBaseColor(Brush brush)
        {
            if (brush is SolidColorBrush scb)
                return scb.Color;
            if (brush is GradientBrush gb && gb.GradientStops != null && gb.GradientStops.Count > 0)
                return gb.GradientStops[gb.GradientStops.Count / 2].Color;
            return Colors.Gray;
        }

        /// <summary>
        /// Moves each channel toward ThreeDColor by the given fraction: R 100, ThreeDColor R 255
        /// and amount 0.4 give 100 + 155 × 0.4 = 162.
        /// </summary>
        private static Color Lighten(Color color, double amount)
        {
            // Negative amounts act as 0; amounts above 1 overshoot past ThreeDColor and are then
            // clamped.
            amount = Math.Max(0, amount);
            var threeDColor = ThreeDColor;
            var rd = color.R + (threeDColor.R - color.R) * amount;
            var gd = color.G + (threeDColor.G - color.G) * amount;
            var bd = color.B + (threeDColor.B - color.B) * amount;
            // Alpha is kept from the input. Channels are clamped to
            // 0..255 before the byte cast, so the cast never wraps.
            return Color.FromArgb(color.A,
                (byte)Math.Max(0, Math.Min(byte.MaxValue, rd)),
                (byte)Math.Max(0, Math.Min(byte.MaxValue, gd)),
                (byte)Math.Max(0, Math.Min(byte.MaxValue, bd)));
        }

        /// <summary>
        /// Scales each channel toward black: amount 0.25 turns 200 into 150, and any amount of 1 or
        /// more gives 0.
        /// </summary>
        private static Color Darken(Color color, double amount)
        {
            amount = Math.Max(0, amount);
            var rd = color.R * (1.0 - amount);
            var gd = color.G * (1.0 - amount);
            var bd = color.B * (1.0 - amount);
            // As in Lighten, alpha is kept and the clamp keeps the byte cast from wrapping; the
            // cast truncates, so 149.6 becomes 149.
            return Color.FromArgb(color.A,
                (byte)Math.Max(0, Math.Min(byte.MaxValue, rd)),
                (byte)Math.Max(0, Math.Min(byte.MaxValue, gd)),
                (byte)Math.Max(0, Math.Min(byte.MaxValue, bd)));
        }
    }
}
