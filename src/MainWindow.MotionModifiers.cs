/*
 * Gives MainWindow its config parsers, multi-monitor placement math, roll-animation setup and
 * small visual builders. Config strings are turned into colors, corner radii, INI key maps, easing
 * choices, cell animation bits and named 3D effect levels. Horizontal position is kept as a global
 * percent: the integer part counts monitors from the primary in left-to-right order, and the
 * fraction is the offset inside that monitor. The converters rebuild the monitor list on each
 * call. RefreshWindow queues a rebuild on the dispatcher that reloads config, re-lays out the
 * window and settles height, opacity and accordion scale for the collapsed or expanded state.
 */
using IWshRuntimeLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace IconDockWpf
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Opens the .lnk through the Windows Script Host COM object and returns its TargetPath. A
        /// null or empty path, a null shortcut object, a null target or any exception all give an
        /// empty string, so callers only need to test for empty.
        /// </summary>
        private string ResolveShortcut(string shortcutPath)
        {
            if (string.IsNullOrEmpty(shortcutPath))
            {
                return "";
            }

            try
            {
                WshShell shell = new WshShell();
                IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(shortcutPath);

                if (shortcut == null)
                {
                    return "";
                }

                return shortcut.TargetPath ?? "";
            }
            catch (System.Exception ex)
            {
                LogMessage("Error resolving shortcut: " + ex.Message);
                return "";
            }
        }

        private void RedrawTopBarDot()
        {
            // Walks backwards so RemoveAt does not shift children not yet visited. Every Rectangle
            // in the title bar grid is removed, not only an earlier dot, so the grid ends with at
            // most the one dot added below.
            for (int i = titleBarGrid.Children.Count - 1; i >= 0; i--)
            {
                if (titleBarGrid.Children[i] is Rectangle)
                {
                    titleBarGrid.Children.RemoveAt(i);
                }
            }

            // The dot sits in the top-right corner, so it is moved left by that corner's radius
            // plus 2; with no borderTitle the radius is 0. Example: radius 6 gives a right margin
            // of 8.
            double borderCornerRadius = borderTitle?.CornerRadius.TopRight ?? 0;

            // alwaysOnTop is read as an int here; any non-zero value shows the 4x4 dot in column
            // 2, row 0.
            if (GetInt("alwaysOnTop") != 0)
            {
                var dotMargin = 2 + borderCornerRadius;
                var dot = new Rectangle
                {
                    Width = 4,
                    Height = 4,
                    Fill = dotColorBrush,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 2, dotMargin, 0)
                };
                System.Windows.Controls.Grid.SetColumn(dot, 2);
                System.Windows.Controls.Grid.SetRow(dot, 0);
                titleBarGrid.Children.Add(dot);
            }
        }

        /// <summary>
        /// Applies a tile's hover state from the objects stored in its Tag dictionary under
        /// "Overlay" and "ScaleTransform". Either may be absent or of another type, and is then
        /// skipped. sizeIncreasePercentage is a fraction: 0.2 scales to 1.2 on show, and hiding
        /// always returns to 1.0.
        /// </summary>
        private void ShowOverlayAndScale(Dictionary<string, object> tag, bool show, bool isGridMode, double sizeIncreasePercentage)
        {
            object overlayObj;
            if (tag.TryGetValue("Overlay", out overlayObj))
            {
                var overlay = overlayObj as UIElement;
                if (overlay != null)
                {
                    overlay.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                }
            }

            object transform;
            if (tag.TryGetValue("ScaleTransform", out transform))
            {
                var st = transform as ScaleTransform;
                if (st != null)
                {
                    double targetScale = show ? 1.0 + sizeIncreasePercentage : 1.0;
                    // Growing uses the magnify enter time and shrinking uses the leave time, both
                    // converted from milliseconds below. Example: EnterMs 150 gives 0.15 s.
                    double durationSeconds = show ? iconExpandDuration : iconCollapseDuration;
                    AnimateScaleTransform(st, targetScale, durationSeconds);
                }
            }
        }

        // Hover scale times, in seconds, taken from the magnify enter/leave times (milliseconds).
        private double iconExpandDuration => CellAnimationConfig.OriginalMagnify.EnterMs / 1000.0;
        private double iconCollapseDuration => CellAnimationConfig.OriginalMagnify.LeaveMs / 1000.0;

        /// <summary>
        /// Puts every tile back at rest (no hover animation, scale 1, overlay hidden). It runs on
        /// every roll-up, so it only walks the tiles and never throws.
        /// </summary>
        private void ResetAllCellAnimations()
        {
            if (folderContentPanel == null) return;
            try
            {
                foreach (var el in FindVisualChildren<FrameworkElement>(folderContentPanel))
                {
                    // Only framework elements whose Tag is a dictionary with a "Path" key count as
                    // tiles; other descendants of the panel are left alone.
                    if (el.Tag is Dictionary<string, object> tag && tag.ContainsKey("Path"))
                        ItemEventHandlers.HoverStyle.Reset(el, tag);
                }
            }
            catch (Exception ex)
            {
                LogMessage("ResetAllCellAnimations error: " + ex.Message);
            }
        }

        /// <summary>
        /// Animates both axes with one ease-out cubic animation. From is left unset, so a new call
        /// starts from the current animated scale and replaces the running animation. This lets a
        /// hover reverse mid-way without a jump.
        /// </summary>
        private void AnimateScaleTransform(ScaleTransform st, double toValue, double durationSeconds)
        {
            var animation = new DoubleAnimation
            {
                To = toValue,
                Duration = TimeSpan.FromSeconds(durationSeconds),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            st.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
            st.BeginAnimation(ScaleTransform.ScaleYProperty, animation);
        }

        /// <summary>
        /// Maps an easing name from the config to a WPF easing function with the given mode.
        /// "Linear" returns null, which a WPF animation treats as linear interpolation. Any
        /// unrecognised name, including "None", falls to CubicEase. The parameters for
        /// ExponentialEase, ElasticEase and BounceEase are fixed here, and BackEase takes its
        /// amplitude from ANIMATION_BACKEASE_AMPLITUDE.
        /// </summary>
        private IEasingFunction GetEasingFunction(string easingName, EasingMode mode)
        {
            switch (easingName)
            {
                case "Linear":
                    return null;

                case "QuadraticEase":
                    return new QuadraticEase { EasingMode = mode };

                case "CubicEase":
                    return new CubicEase { EasingMode = mode };

                case "QuarticEase":
                    return new QuarticEase { EasingMode = mode };

                case "QuinticEase":
                    return new QuinticEase { EasingMode = mode };

                case "SineEase":
                    return new SineEase { EasingMode = mode };

                case "CircleEase":
                    return new CircleEase { EasingMode = mode };

                case "ExponentialEase":
                    return new ExponentialEase { EasingMode = mode, Exponent = 2.0 };

                case "ElasticEase":
                    return new ElasticEase { EasingMode = mode, Oscillations = 1, Springiness = 8.0 };

                case "BackEase":
                    return new BackEase { EasingMode = mode, Amplitude = ANIMATION_BACKEASE_AMPLITUDE };

                case "BounceEase":
                    return new BounceEase { EasingMode = mode, Bounces = 1, Bounciness = 16.0 };

                default:
                    return new CubicEase { EasingMode = mode };
            }
        }

        /// <summary>
        /// Rebuilds the window from config on the UI dispatcher. The work is queued with
        /// BeginInvoke, so it runs after the caller returns. With loadIni false the current values
        /// are reused, and only the layout and collapsed or expanded state are redone.
        /// </summary>
        private void RefreshWindow(bool loadIni = true)
        {
            this.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                bool wasLocked = windowLocked;

                if (loadIni)
                {
                    // Resets every key to its default before reading the INI, so keys removed from
                    // the file fall back to defaults instead of keeping old values. The two
                    // position keys are skipped so the window keeps its current place when the
                    // file omits them.
                    foreach (var kvp in defaultConfig)
                    {
                        if (kvp.Key == "windowHorizontalPosition" || kvp.Key == "windowVerticalPosition")
                            continue;
                        currentConfig[kvp.Key] = kvp.Value;
                    }

                    LoadConfig(iniPath);
                    // Runs after LoadConfig so the static cell animation bits match the freshly
                    // read cellAnimationModes.
                    UpdateCellAnimationActiveFromConfig();
                }

                ApplyColorsAndRefreshUI();
                Topmost = GetBool("alwaysOnTop");

                double xPercent = GetDouble("windowHorizontalPosition");
                double widthPercent = GetDouble("windowWidthPercentage");

                // Horizontal position and width are stored as monitor-relative percents and
                // converted to DIPs, while windowVerticalPosition is assigned to Top directly.
                ComputeLeftAndWidthFromPercents(xPercent, widthPercent, out double dipLeft, out double dipWidth);

                this.Left = dipLeft;
                this.Width = dipWidth;

                this.Top = GetInt("windowVerticalPosition");

                // Content is cleared first, so the old tree is detached before InitializeWindow
                // runs.
                this.Content = null;
                this.InitializeWindow();
                UpdateTitleBarBackground();

                GetAnimationConfig(out _, out bool useAccordion, out bool useFade);

                // A locked window is first forced into the collapsed pose (height, opacity, faded
                // content, shrunken accordion) and then expanded with animation, so the refresh
                // shows a full roll-out. windowLocked is set back to true after the expand, and
                // the rest of the method is skipped.
                if (wasLocked)
                {
                    // Removing the height animation is needed because an active animation
                    // overrides a locally set Height; without it the assignment below would have
                    // no visible effect.
                    this.BeginAnimation(FrameworkElement.HeightProperty, null);
                    this.Height = CollapsedHeight;

                    double targetOpacity = GetDouble("windowOpacity");
                    this.Opacity = targetOpacity;
                    if (borderTitle != null) borderTitle.Opacity = targetOpacity;
                    if (useFade && contentBorder != null)
                        contentBorder.Opacity = 0;

                    if (useAccordion && _accordionScale != null)
                    {
                        _accordionScale.ScaleY = ACCORDION_MIN_SCALE;
                        _accordionScale.ScaleX = SlideIconsWithWindow ? ACCORDION_MIN_SCALE : 1.0;
                    }

                    currentAnimationState = AnimationState.Collapsed;
                    BringWindowToFront();
                    ExpandWindowNow(animate: true);
                    windowLocked = true;
                    UpdateTitleBarBackground();

                    return;
                }

                // An unlocked window under the mouse is snapped straight to its expanded height.
                // If no expanded height is known yet, it uses the collapsed height plus the
                // content border's top and bottom thickness plus 50.
                if (borderTitle != null && borderTitle.IsMouseOver)
                {
                    this.BeginAnimation(FrameworkElement.HeightProperty, null);
                    this.Height = windowExpandedHeight > 0 ? windowExpandedHeight :
                        (CollapsedHeight + contentBorder.BorderThickness.Top + contentBorder.BorderThickness.Bottom + 50);
                    this.Opacity = 1.0;
                    if (borderTitle != null) borderTitle.Opacity = 1.0;
                    if (useFade && contentBorder != null)
                        contentBorder.Opacity = 1.0;
                    currentAnimationState = AnimationState.Expanded;
                }
                else
                {
                    // Otherwise the window is snapped to the collapsed state with the configured
                    // windowOpacity, and no animation plays.
                    this.BeginAnimation(FrameworkElement.HeightProperty, null);
                    this.Height = CollapsedHeight;
                    double targetOpacity = GetDouble("windowOpacity");
                    this.Opacity = targetOpacity;
                    if (borderTitle != null) borderTitle.Opacity = targetOpacity;
                    if (useFade && contentBorder != null)
                        contentBorder.Opacity = 0;
                    currentAnimationState = AnimationState.Collapsed;
                }

                // Settles the fade and accordion modifiers to match the state chosen above. In the
                // collapsed case the accordion shrinks to ACCORDION_MIN_SCALE vertically, and also
                // horizontally only when SlideIconsWithWindow is set.
                bool isExpanded = currentAnimationState == AnimationState.Expanded;
                if (useFade && contentBorder != null)
                    contentBorder.Opacity = isExpanded ? 1.0 : 0.0;

                if (useAccordion && _accordionScale != null)
                {
                    if (isExpanded)
                    {
                        _accordionScale.ScaleY = 1.0;
                        _accordionScale.ScaleX = SlideIconsWithWindow ? 1.0 : 1.0;
                    }
                    else
                    {
                        _accordionScale.ScaleY = ACCORDION_MIN_SCALE;
                        _accordionScale.ScaleX = SlideIconsWithWindow ? ACCORDION_MIN_SCALE : 1.0;
                    }
                }
            }));
        }

        /// <summary>
        /// Accepts exactly three comma-separated integers, each trimmed and in 0..255. Example:
        /// "10, 20, 255" is valid; "256,0,0", "1,2" and "1,2,3,4" are not.
        /// </summary>
        private static bool IsValidRgbColor(string value)
        {
            string[] parts = value.Split(',');
            if (parts.Length != 3)
                return false;
            int r, g, b;
            if (!int.TryParse(parts[0].Trim(), out r) ||
                !int.TryParse(parts[1].Trim(), out g) ||
                !int.TryParse(parts[2].Trim(), out b))
                return false;
            return (r >= 0 && r <= 255 && g >= 0 && g <= 255 && b >= 0 && b <= 255);
        }

        /// <summary>
        /// Builds an opaque color from "r,g,b". A wrong part count, a non-integer part or any
        /// component outside 0..255 gives white rather than an error.
        /// </summary>
        private System.Windows.Media.Color ParseColorString(string rgbString)
        {
            string[] parts = rgbString.Split(new[] { ',' });
            if (parts.Length == 3)
            {
                int r, g, b;
                if (int.TryParse(parts[0], out r) &&
                    int.TryParse(parts[1], out g) &&
                    int.TryParse(parts[2], out b))
                {
                    if (r >= 0 && r <= 255 && g >= 0 && g <= 255 && b >= 0 && b <= 255)
                    {
                        return System.Windows.Media.Color.FromRgb((byte)r, (byte)g, (byte)b);
                    }
                }
            }
            return System.Windows.Media.Colors.White;
        }

        /// <summary>
        /// Reads either one uniform radius or four values in the order top-left, top-right,
        /// bottom-right, bottom-left, matching the CornerRadius constructor. Parsing uses the
        /// invariant culture, so "4.5" means four and a half whatever the system locale. Blank
        /// input, two or three parts, or any unparsable part gives a zero radius.
        /// </summary>
        private System.Windows.CornerRadius ParseCornerRadius(string radiusString)
        {
            if (string.IsNullOrWhiteSpace(radiusString))
                return new System.Windows.CornerRadius(0);
            string[] parts = radiusString.Split(new[] { ',' });
            if (parts.Length == 4)
            {
                double tl, tr, br, bl;
                if (double.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out tl) &&
                    double.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out tr) &&
                    double.TryParse(parts[2].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out br) &&
                    double.TryParse(parts[3].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out bl))
                {
                    return new System.Windows.CornerRadius(tl, tr, br, bl);
                }
            }
            else if (parts.Length == 1)
            {
                double all;
                if (double.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out all))
                {
                    return new System.Windows.CornerRadius(all);
                }
            }
            return new System.Windows.CornerRadius(0);
        }

        /// <summary>
        /// Traces the outline clockwise from the end of the top-left corner. Each corner gets a
        /// circular arc of its own radius, or a straight line into the corner when the radius is 0.
        /// Example: bounds 0,0,100,50 with radius 10 goes from (10,0) to (90,0), arcs to (100,10),
        /// runs down to (100,40), arcs to (90,50), and so on back to (10,0).
        /// </summary>
        private System.Windows.Media.Geometry GetRoundRectangleGeometry(Rect bounds, System.Windows.CornerRadius radius)
        {
            double tl = radius.TopLeft;
            double tr = radius.TopRight;
            double br = radius.BottomRight;
            double bl = radius.BottomLeft;

            StreamGeometry geometry = new StreamGeometry();
            using (StreamGeometryContext ctx = geometry.Open())
            {
                ctx.BeginFigure(new Point(bounds.Left + tl, bounds.Top), true /* IsFilled */, true /* IsClosed */);
                ctx.LineTo(new Point(bounds.Right - tr, bounds.Top), false, false);
                if (tr > 0)
                {
                    ctx.ArcTo(new Point(bounds.Right, bounds.Top + tr), new System.Windows.Size(tr, tr), 0, false, SweepDirection.Clockwise, true, false);
                }
                else
                {
                    ctx.LineTo(new Point(bounds.Right, bounds.Top), false, false);
                }

                ctx.LineTo(new Point(bounds.Right, bounds.Bottom - br), false, false);
                if (br > 0)
                {
                    ctx.ArcTo(new Point(bounds.Right - br, bounds.Bottom), new System.Windows.Size(br, br), 0, false, SweepDirection.Clockwise, true, false);
                }
                else
                {
                    ctx.LineTo(new Point(bounds.Right, bounds.Bottom), false, false);
                }

                ctx.LineTo(new Point(bounds.Left + bl, bounds.Bottom), false, false);
                if (bl > 0)
                {
                    ctx.ArcTo(new Point(bounds.Left, bounds.Bottom - bl), new System.Windows.Size(bl, bl), 0, false, SweepDirection.Clockwise, true, false);
                }
                else
                {
                    ctx.LineTo(new Point(bounds.Left, bounds.Bottom), false, false);
                }

                ctx.LineTo(new Point(bounds.Left, bounds.Top + tl), false, false);
                if (tl > 0)
                {
                    ctx.ArcTo(new Point(bounds.Left + tl, bounds.Top), new System.Windows.Size(tl, tl), 0, false, SweepDirection.Clockwise, true, false);
                }
                else
                {
                    ctx.LineTo(new Point(bounds.Left, bounds.Top), false, false);
                }
            }

            // Freezing makes the geometry read-only, which lets WPF share it across threads and
            // skip change tracking.
            geometry.Freeze();
            return geometry;
        }

        // Width of the horizontal fade at both sides of the masks, and their peak opacity.
        private const int SoftEdge = 8;
        private const double MaskPeakOpacity = 1.0;

        /// <summary>
        /// Builds a mask whose alpha fades from full at the top row to 1/h at the bottom row,
        /// multiplied by a ramp over the outer SoftEdge columns on each side; sizes under 1 give
        /// null. Example: w=100, h=10, pixel x=4, y=5 has baseFactor 0.5 and edgeFactor 0.5, so
        /// alpha is floor(0.25 * 255) = 63. Column 0 is fully transparent, and columns 93 to 99
        /// ramp down from 7/8 to 1/8.
        /// </summary>
        private System.Windows.Media.ImageBrush CreateOvershootOpacityMask(double width, double height)
        {
            if (width < 1 || height < 1)
            {
                return null;
            }

            // Fractional sizes are rounded up so the bitmap covers the whole area; Stretch.Fill
            // then maps it back onto the requested size.
            int w = (int)Math.Ceiling(width);
            int h = (int)Math.Ceiling(height);

            WriteableBitmap wb = new WriteableBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null);
            // Pbgra32 uses four bytes per pixel, so a row is w * 4 bytes and the buffer holds h
            // rows.
            int stride = w * 4;
            byte[] pixels = new byte[h * stride];

            for (int y = 0; y < h; y++)
            {
                double baseFactor = ((double)(h - y)) / h;
                for (int x = 0; x < w; x++)
                {
                    double edgeFactor = 1.0;
                    if (x < SoftEdge)
                    {
                        edgeFactor = ((double)x) / SoftEdge;
                    }
                    else if (x > (w - SoftEdge))
                    {
                        edgeFactor = ((double)(w - x)) / SoftEdge;
                    }

                    byte alpha = (byte)Math.Floor(baseFactor * edgeFactor * MaskPeakOpacity * byte.MaxValue);

                    int idx = y * stride + x * 4;
                    // The color channels stay at 255, and only the alpha byte varies across the
                    // mask.
                    pixels[idx] = 255; // b
                    pixels[idx + 1] = 255; // g
                    pixels[idx + 2] = 255; // r
                    pixels[idx + 3] = alpha; // a
                }
            }

            wb.WritePixels(new System.Windows.Int32Rect(0, 0, w, h), pixels, stride, 0);
            ImageBrush ib = new ImageBrush(wb);
            ib.Stretch = System.Windows.Media.Stretch.Fill;
            return ib;
        }

        /// <summary>
        /// Same as the overshoot mask but without the vertical fade. Every row has the same alpha:
        /// full in the middle, 0 at column 0, and 1/8 of full at the last column.
        /// </summary>
        private System.Windows.Media.ImageBrush CreateGapOpacityMask(double width, double height)
        {
            if (width < 1 || height < 1)
            {
                return null;
            }

            int w = (int)Math.Ceiling(width);
            int h = (int)Math.Ceiling(height);

            WriteableBitmap wb = new WriteableBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null);
            int stride = w * 4;
            byte[] pixels = new byte[h * stride];

            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    double edgeFactor = 1.0;
                    if (x < SoftEdge)
                    {
                        edgeFactor = ((double)x) / SoftEdge;
                    }
                    else if (x > (w - SoftEdge))
                    {
                        edgeFactor = ((double)(w - x)) / SoftEdge;
                    }

                    byte alpha = (byte)Math.Floor(edgeFactor * MaskPeakOpacity * byte.MaxValue);

                    int idx = y * stride + x * 4;
                    pixels[idx] = 255; // b
                    pixels[idx + 1] = 255; // g
                    pixels[idx + 2] = 255; // r
                    pixels[idx + 3] = alpha; // a
                }
            }

            wb.WritePixels(new System.Windows.Int32Rect(0, 0, w, h), pixels, stride, 0);
            ImageBrush ib = new ImageBrush(wb);
            ib.Stretch = System.Windows.Media.Stretch.Fill;
            return ib;
        }

        /// <summary>
        /// Reads an INI-style file into key/value pairs. Blank lines, and lines starting with # or
        /// ; after leading spaces, are skipped. Any line without '=' or with '=' first is also
        /// skipped, so section headers are ignored. Keys are trimmed but values keep their spaces,
        /// and a later duplicate key overwrites an earlier one.
        /// </summary>
        private Dictionary<string, string> GetConfigDictionary(string path)
        {
            var result = new Dictionary<string, string>();
            try
            {
                // FileShare.ReadWrite lets the file be read while another process holds it open
                // for writing.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sr = new StreamReader(fs))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (string.IsNullOrWhiteSpace(line))
                            continue;
                        string trimmed = line.TrimStart();
                        if (trimmed.StartsWith("#") || trimmed.StartsWith(";"))
                            continue;
                        int idx = line.IndexOf('=');
                        if (idx > 0)
                        {
                            string key = line.Substring(0, idx).Trim();
                            string value = line.Substring(idx + 1);
                            result[key] = value;
                        }
                    }
                }
            }
            catch (System.IO.IOException ex)
            {
                // A missing file or a read failure is logged, and the pairs gathered so far are
                // returned; this is an empty dictionary when opening fails.
                LogMessage("IOException while reading INI: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Converts a GDI icon to a frozen WPF image of the requested size by resizing it to a
        /// bitmap and round-tripping it through PNG in memory. A null icon, a non-positive size or
        /// any exception gives null.
        /// </summary>
        private ImageSource IconToImageSource(System.Drawing.Icon icon, int width, int height)
        {
            if (icon == null || width <= 0 || height <= 0) return null;

            try
            {
                using (System.Drawing.Bitmap bmp = icon.ToBitmap())
                {
                    if (bmp == null) return null;

                    using (System.Drawing.Bitmap resized = new System.Drawing.Bitmap(bmp, width, height))
                    {
                        using (MemoryStream ms = new MemoryStream())
                        {
                            resized.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                            ms.Position = 0;

                            BitmapImage bitmapImage = new BitmapImage();
                            bitmapImage.BeginInit();
                            bitmapImage.StreamSource = ms;
                            // OnLoad decodes the whole stream during EndInit, so the image still
                            // works after the using block disposes the stream. Freeze then allows
                            // use from other threads.
                            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                            bitmapImage.EndInit();
                            bitmapImage.Freeze();

                            return bitmapImage;
                        }
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Converts a stored horizontal percent to a left edge in DIPs using the current width
        /// percent; only the left result is kept.
        /// </summary>
        private double ConvertXPercentToDIP(double percent)
        {
            double widthPercent = GetDouble("windowWidthPercentage");
            ComputeLeftAndWidthFromPercents(percent, widthPercent, out double leftDip, out double _);
            return leftDip;
        }

        private double ConvertDIPToXPercent(double dip)
        {
            return ConvertDIPLeftToGlobalPercent(dip);
        }

        /// <summary>
        /// Reads a padding value that is either a fraction of the icon height or an absolute size.
        /// Example: 0.1 with iconHeight 48 gives 4.8, -0.5 gives -24, and 6 stays 6.
        /// </summary>
        private double GetEffectivePadding(string key, double iconHeight)
        {
            double val = GetDouble(key);

            // If value is NaN/Infinity treat as zero padding.
            if (double.IsNaN(val) || double.IsInfinity(val))
                return 0.0;

            // If user passed a fractional factor (<1) multiply by overall iconHeight.
            if (Math.Abs(val) < 1.0)
                return val * iconHeight;

            // Otherwise treat as absolute device-independent pixels (DIPs).
            return val;
        }

        /// <summary>
        /// Splits rollAnimationEasing into a base easing name plus the Accordion and Fade flags,
        /// defaulting to BackEase with both flags off. Example: "CubicEase+Fade" gives CubicEase
        /// with Fade; "Accordion,Fade" keeps BackEase with both flags on; "None;Accordion" ends
        /// with Accordion off. When several non-modifier tokens appear, the last one becomes the
        /// base style.
        /// </summary>
        private void GetAnimationConfig(out string baseStyle, out bool useAccordion, out bool useFade)
        {
            baseStyle = "BackEase";
            useAccordion = false;
            useFade = false;

            string raw = GetString("rollAnimationEasing") ?? "";
            raw = raw.Trim();

            // Empty configuration: return defaults (BackEase, no modifiers).
            if (string.IsNullOrEmpty(raw))
            {
                return;
            }

            // Single-value modes. "Accordion" alone is a pure Accordion roll
            // with no base easing and no Fade.
            if (raw.Equals("Accordion", StringComparison.OrdinalIgnoreCase))
            {
                baseStyle = "None";
                useAccordion = true;
                return;
            }

            // Only an exact whole-value match takes this path; Fade combined with an easing goes
            // through the token loop below instead.
            if (raw.Equals("Fade in/Fade Out", StringComparison.OrdinalIgnoreCase) ||
                raw.Equals("Fade", StringComparison.OrdinalIgnoreCase))
            {
                baseStyle = "None";
                useFade = true;
                return;
            }

            // Multi-token combination mode: split on ';' '|' '+' ',' so the
            // value is robust to separator choice. Modifier tokens
            // ("Accordion", "Fade in/Fade Out", "Fade") set their flags; the
            // remaining token, if present, is the Easing modifier and becomes
            // the base style. This lets Accordion and Fade stack with any
            // selected Easing.
            string[] tokens = raw.Replace("|", ";").Replace("+", ";").Replace(",", ";").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            // A value made only of separators, such as ";;", leaves no tokens after
            // RemoveEmptyEntries, and the defaults stand.
            if (tokens.Length == 0)
            {
                return;
            }

            string easingToken = null;
            foreach (string tok in tokens)
            {
                string t = tok.Trim();
                if (t.Equals("Accordion", StringComparison.OrdinalIgnoreCase))
                {
                    useAccordion = true;
                }
                else if (t.Equals("Fade in/Fade Out", StringComparison.OrdinalIgnoreCase) ||
                         t.Equals("Fade", StringComparison.OrdinalIgnoreCase))
                {
                    useFade = true;
                }
                else
                {
                    // Anything else is treated as the Easing modifier name.
                    easingToken = t;
                }
            }

            if (!string.IsNullOrWhiteSpace(easingToken))
            {
                baseStyle = easingToken;
            }

            // A "None" easing turns Accordion off.
            if (baseStyle.Equals("None", StringComparison.OrdinalIgnoreCase))
            {
                useAccordion = false;
            }
        }

        /// <summary>
        /// This is the inverse of GetAnimationConfig: it writes the base style first, joined
        /// with ';'. Example: ("QuadraticEase", true, false) gives "QuadraticEase;Accordion".
        /// A pure Accordion roll ("None", true, false) is written as "Accordion" alone, because
        /// "None;Accordion" parses back with Accordion off.
        /// </summary>
        private string ComposeRollAnimationEasingValue(string baseStyle, bool useAccordion, bool useFade)
        {
            // A blank base style is written as BackEase, which is also what GetAnimationConfig
            // assumes for an empty value.
            if (string.IsNullOrWhiteSpace(baseStyle))
            {
                baseStyle = "BackEase";
            }
            if (useAccordion && !useFade && baseStyle.Equals("None", StringComparison.OrdinalIgnoreCase))
            {
                return "Accordion";
            }

            var tokens = new System.Collections.Generic.List<string> { baseStyle };
            if (useAccordion)
            {
                tokens.Add("Accordion");
            }
            if (useFade)
            {
                tokens.Add("Fade in/Fade Out");
            }

            // Fade is always written in its long form, which GetAnimationConfig accepts alongside
            // "Fade".
            return string.Join(";", tokens);
        }

        /// <summary>
        /// Lazily yields trimmed, non-empty tokens from a value separated by ';', '|', '+' or ',';
        /// null or blank input yields nothing. Example: "A + B|;" yields "A" and "B".
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> SplitCellAnimTokens(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                yield break;
            string normalized = raw.Replace('|', ';').Replace('+', ';').Replace(',', ';');
            foreach (string part in normalized.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string t = part.Trim();
                if (t.Length > 0)
                    yield return t;
            }
        }

        /// <summary>
        /// ORs together the bits of every token found in _cellAnimTokenMap. Unknown tokens are
        /// ignored and repeats add nothing, so empty or unmatched input gives None.
        /// </summary>
        private static CellAnimationBits ParseCellAnimationModes(string raw)
        {
            CellAnimationBits result = CellAnimationBits.None;
            foreach (string tok in SplitCellAnimTokens(raw))
            {
                CellAnimationBits bit;
                if (_cellAnimTokenMap.TryGetValue(tok, out bit))
                    result |= bit;
            }
            return result;
        }

        /// <summary>
        /// Collects every token from cellAnimationModes into a case-insensitive set, including
        /// tokens with no matching bit, so membership checks ignore case and duplicates collapse.
        /// </summary>
        private System.Collections.Generic.HashSet<string> GetCellAnimationTokenSetFromConfig()
        {
            var set = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string tok in SplitCellAnimTokens(GetString("cellAnimationModes")))
                set.Add(tok);
            return set;
        }

        private void UpdateCellAnimationActiveFromConfig()
        {
            // Replaces the static Active bits, so the result is shared through CellAnimationConfig
            // rather than held by this window.
            CellAnimationConfig.Active = ParseCellAnimationModes(GetString("cellAnimationModes"));
        }

        /// <summary>
        /// True when the window's rectangle (DIPs) overlaps any monitor.
        /// </summary>
        private bool IsAnyPartOfWindowOnScreen()
        {
            // Screen bounds are in physical pixels while Left, Top, Width and Height are DIPs.
            // Each monitor rectangle is therefore divided by this window's DPI scale before the
            // overlap test, and a zero scale is treated as 1.
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
            double scaleX = (dpi.DpiScaleX == 0) ? 1.0 : dpi.DpiScaleX;
            double scaleY = (dpi.DpiScaleY == 0) ? 1.0 : dpi.DpiScaleY;
            var window = new Rect(Left, Top, Width, Height);
            foreach (var mon in System.Windows.Forms.Screen.AllScreens)
            {
                var b = mon.Bounds;
                if (window.IntersectsWith(new Rect(b.Left / scaleX, b.Top / scaleY, b.Width / scaleX, b.Height / scaleY)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Lists monitors as horizontal DIP bands sorted by left edge, so an index counts monitors
        /// from left to right. Every monitor is scaled by this window's horizontal DPI factor. If
        /// enumeration throws, the list is replaced by one primary band starting at 0 with the
        /// primary screen width.
        /// </summary>
        private System.Collections.Generic.List<MonitorRec> BuildMonitorsDipLayout()
        {
            var list = new System.Collections.Generic.List<MonitorRec>();
            try
            {
                var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
                double scaleX = (dpi.DpiScaleX == 0) ? 1.0 : dpi.DpiScaleX;

                foreach (var mon in System.Windows.Forms.Screen.AllScreens)
                {
                    double dipLeft = (mon.Bounds.Left) / scaleX;
                    double dipWidth = (mon.Bounds.Width) / scaleX;
                    list.Add(new MonitorRec { DipLeft = dipLeft, DipWidth = dipWidth, IsPrimary = mon.Primary });
                }

                list.Sort((a, b) => a.DipLeft.CompareTo(b.DipLeft));
            }
            catch
            {
                list.Clear();
                list.Add(new MonitorRec
                {
                    DipLeft = 0,
                    DipWidth = System.Windows.SystemParameters.PrimaryScreenWidth,
                    IsPrimary = true
                });
            }
            return list;
        }

        /// <summary>
        /// Returns the index of the first primary entry, or 0 when none is marked primary.
        /// </summary>
        private int GetPrimaryIndex(System.Collections.Generic.IList<MonitorRec> list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].IsPrimary)
                    return i;
            }

            return 0;
        }

        private int GetMonitorIndexForLeftDip(double leftDip, System.Collections.Generic.IList<MonitorRec> list)
        {
            // Walk left to right: return the first monitor whose [DipLeft, DipLeft + DipWidth)
            // band contains leftDip, so the global percent is monitor-index plus a
            // [0,1) offset local to that monitor.
            for (int i = 0; i < list.Count; i++)
            {
                double monLeft = list[i].DipLeft;
                double monRight = monLeft + list[i].DipWidth;
                // The band is half-open, so a left edge exactly on a boundary belongs to the
                // right-hand monitor. Example: with bands [0,1920) and [1920,3200), 1920 returns
                // 1.
                if (leftDip >= monLeft && leftDip < monRight)
                    return i;
            }

            // Off-screen / ambiguous: clamp to the nearest end of the monitor span.
            if (leftDip < list[0].DipLeft)
                return 0; // Off-screen left of everything: treat as first monitor.
            return list.Count - 1; // Off-screen right of everything: treat as last monitor.
        }

        /// <summary>
        /// Turns a global position percent and a width percent into DIPs. Example: a primary
        /// monitor at 0 that is 1920 wide and a second at 1920 that is 1280 wide. xPercent 1.5
        /// gives delta 1 and fraction 0.5, so left = 1920 + 0.5 * 1280 = 2560, and widthPercent
        /// 0.25 then gives 320. xPercent -0.25 gives index -1, clamped to 0, so left = 0.75 * 1920
        /// = 1440.
        /// </summary>
        private void ComputeLeftAndWidthFromPercents(double xPercent, double widthPercent, out double leftDip, out double widthDip)
        {
            var monitors = BuildMonitorsDipLayout();
            int primaryIndex = GetPrimaryIndex(monitors);

            // Decompose the global position-percent into an integer monitor-index
            // delta and a fractional remainder in [0, 1). Using floor (not
            // truncation) keeps negative values correct — e.g. -1.25 splits to
            // (-2, 0.75), not (-1, -0.25).
            int monitorIndexDelta;
            double fraction;
            if (xPercent >= 0)
            {
                monitorIndexDelta = (int)Math.Floor(xPercent);
                fraction = xPercent - monitorIndexDelta;
            }
            else
            {
                monitorIndexDelta = (int)Math.Floor(xPercent);
                fraction = xPercent - monitorIndexDelta; // In [0, 1).
            }

            // Indexes past either end are clamped to the first or last monitor while keeping the
            // fraction. A percent pointing at a monitor that is not present therefore lands on the
            // nearest one.
            int monIndex = primaryIndex + monitorIndexDelta;
            if (monIndex < 0)
                monIndex = 0;
            if (monIndex >= monitors.Count)
                monIndex = monitors.Count - 1;

            var mon = monitors[monIndex];

            // A zero-width band yields zeros for both outputs, skipping the 50 DIP minimum below.
            if (mon.DipWidth <= 0)
            {
                leftDip = 0;
                widthDip = 0;
                return;
            }

            // leftDip is anchored to the fractional position-percent within the target monitor.
            leftDip = mon.DipLeft + fraction * mon.DipWidth;

            // widthDip is computed on its own — not constrained by leftDip — and may
            // extend the window past the monitor's right edge.
            if (double.IsNaN(widthPercent) || double.IsInfinity(widthPercent))
                widthPercent = 0.0;

            widthDip = widthPercent * mon.DipWidth;

            // Width never goes below 50 DIPs, so a width percent of 0, NaN or infinity still gives
            // a usable window.
            if (widthDip < 50.0)
                widthDip = 50.0;
        }

        /// <summary>
        /// Inverse of the position half of ComputeLeftAndWidthFromPercents. It finds the band
        /// containing leftDip and returns that band's index relative to the primary plus the offset
        /// within it. Example with the two monitors above: 2560 gives 1 + 0.5 = 1.5.
        /// </summary>
        private double ConvertDIPLeftToGlobalPercent(double leftDip)
        {
            var monitors = BuildMonitorsDipLayout();
            int primaryIndex = GetPrimaryIndex(monitors);
            int monIndex = GetMonitorIndexForLeftDip(leftDip, monitors);

            var mon = monitors[monIndex];

            if (mon.DipWidth <= 0)
                return (monIndex - primaryIndex);

            // The fraction is kept in [0, 0.999999]. An off-screen left edge maps to the band's
            // start, and the result can never reach the next whole number, which would be read
            // back as the next monitor.
            double fraction = (leftDip - mon.DipLeft) / mon.DipWidth;
            if (fraction < 0.0)
                fraction = 0.0;
            if (fraction > 0.999999)
                fraction = 0.999999;

            return (monIndex - primaryIndex) + fraction;
        }

        /// <summary>
        /// Expresses a width as a fraction of the monitor containing leftDip. Example: 320 DIPs on
        /// a 1280-wide band gives 0.25. Negative results become 0, and there is no upper limit.
        /// </summary>
        private double ConvertWidthDipToPercentForLeft(double widthDip, double leftDip)
        {
            var monitors = BuildMonitorsDipLayout();
            int monIndex = GetMonitorIndexForLeftDip(leftDip, monitors);

            var mon = monitors[monIndex];

            if (mon.DipWidth <= 0)
                return 0.0;

            double widthPercent = widthDip / mon.DipWidth;
            if (widthPercent < 0.0)
                widthPercent = 0.0;

            return widthPercent;
        }

        /// <summary>
        /// Reads the current user's Explorer "Hidden" setting, where 1 means hidden files are
        /// shown. A missing key or value, any other number, or a read error gives false.
        /// </summary>
        private bool SystemShowsHiddenFiles()
        {
            try
            {
                using (var explorerKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced"))
                {
                    if (explorerKey != null)
                    {
                        var hiddenValue = explorerKey.GetValue("Hidden", 2);
                        return Convert.ToInt32(hiddenValue) == 1;
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage("Error reading system hidden file setting: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Reads threeDColor from the running window on each access, and caches a parsable value in
        /// _threeDColor. With no instance, a blank or unparsable value, or any exception, the last
        /// cached or set color is returned.
        /// </summary>
        internal static Color ThreeDColor
        {
            get
            {
                try
                {
                    if (Instance != null)
                    {
                        string raw = Instance.GetString("threeDColor");

                        if (!string.IsNullOrWhiteSpace(raw))
                        {
                            Color c;
                            if (TryParseRgbStringToColor(raw, out c))
                            {
                                _threeDColor = c;
                                return c;
                            }
                        }
                    }
                }
                catch
                {
                    // defensive: ignore errors and fall back to static color
                }

                return _threeDColor;
            }
        }
        /// <summary>
        /// Sets the fallback color only; a valid threeDColor in the config replaces it on the next
        /// read of ThreeDColor.
        /// </summary>
        internal static void SetThreeDColor(Color color) { _threeDColor = color; }

        /// <summary>
        /// Each target looks up its own name in threeDEffects. The fallback of 0 is only returned
        /// for a blank name, so these results come from the config string, the default table, or 0.
        /// </summary>
        private int Separator3DEffectOption { get { return Get3DEffectOption("Separator", 0); } }
        private int TextBackground3DEffectOption { get { return Get3DEffectOption("TextBackground", 0); } }
        private int TitleBarBackground3DEffectOption { get { return Get3DEffectOption("TitleBarBackground", 0); } }
        private int WindowBackground3DEffectOption { get { return Get3DEffectOption("WindowBackground", 0); } }
        private int TitleBarBorder3DEffectOption { get { return Get3DEffectOption("TitleBarBorder", 0); } }
        private int WindowBorder3DEffectOption { get { return Get3DEffectOption("WindowBorder", 0); } }
        private int CellBackground3DEffectOption { get { return Get3DEffectOption("CellBackground", 0); } }
        private int CellOverlay3DEffectOption { get { return Get3DEffectOption("CellOverlay", 0); } }
        private int CellBorder3DEffectOption { get { return Get3DEffectOption("CellBorder", 0); } }

        // Named lookup against the combined `threeDEffects` string
        // (e.g. "BorderStyle:1,OtherTarget:2").  Falls back to
        // _threeDTargetStylesDefault and then to 0 when the string is absent/empty
        // or the requested name isn't present in it.  Returns 0 when the 3D
        // configuration could not be loaded.
        private int Get3DEffectOption(string name, int fallback)
        {
            if (string.IsNullOrWhiteSpace(name)) return fallback;
            if (!EnsureThreeDConfigLoaded()) return 0;

            string raw = GetString("threeDEffects");
            if (!string.IsNullOrWhiteSpace(raw))
            {
                // Example: "Separator:2,CellBorder:x" gives Separator 2 and CellBorder 0, while a
                // name absent from the string uses _threeDTargetStylesDefault.
                var dict = ParseThreeDEffectsNamed(raw);
                int v;
                if (dict != null && dict.Count > 0 && dict.TryGetValue(name, out v))
                    return v;
            }

            int def;
            return _threeDTargetStylesDefault.TryGetValue(name, out def) ? def : 0;
        }

        // Loose one-liner parser: "Name:idx,Name:idx,...".  Empty segments,
        // segments without a `:`, segments with an empty value before the `:`, and
        // segments with an empty value after the `:` are silently skipped.  A
        // non-integer value after the `:` is treated as 0.
        // Returns null when no `:`-shaped segment was found at all, which is the
        // signal the caller uses to fall back to this target's own default.
        private static System.Collections.Generic.Dictionary<string, int> ParseThreeDEffectsNamed(string raw)
        {
            var dict = new System.Collections.Generic.Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            bool sawAnyColon = false;
            // Names match regardless of case, and a duplicate name keeps the last value. Example:
            // "separator:1,Separator:3" gives Separator 3, and "Separator:2.5" gives 0 because
            // only integers are accepted.
            foreach (var piece in raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var part = piece.Trim();
                if (part.Length == 0) continue;

                int sep = part.IndexOf(':');
                if (sep <= 0 || sep == part.Length - 1) continue; // no ':' or empty key/value

                sawAnyColon = true;

                string key = part.Substring(0, sep).Trim();
                string valueStr = part.Substring(sep + 1).Trim();
                if (key.Length == 0) continue;
                int value;
                if (!int.TryParse(valueStr, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value))
                    value = 0;
                dict[key] = value;
            }
            if (!sawAnyColon) return null; // nothing in the string was recognizable as a Name:idx pair
            return dict;
        }
    }
}
