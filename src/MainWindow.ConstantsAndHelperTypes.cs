/*
 * Holds the shared constants, lookup tables and small helper types of the dock window, along with
 * a few helpers for window placement and fonts. SaveableConfigKeys lists the persisted keys in
 * groups split by a marker entry. The geometry helpers cancel any running Width or Left animation,
 * change the window directly and then call UpdateWindowConfig. The z-order helpers go through
 * SetWindowPos and never activate the window. The nested adorners draw the drag insertion marker,
 * the launch ripple and the flying icon. DialogGuard keeps the window expanded while dialogs are
 * open, and the font helpers split "Family [Style]" strings with a single regex.
 */
using Microsoft.Win32;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

using Path = System.IO.Path;
using WinPoint = System.Windows.Point;

namespace IconDockWpf
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// This marker is stored as an ordinary entry of SaveableConfigKeys. Code that walks the
        /// list meets it between groups and has to tell it apart from a real key.
        /// </summary>
        private const string PerKeyMenuSeparatorToken = "<SEPARATOR>";

        // ── Config keys that can be saved, grouped by "<SEPARATOR>" markers ──
        private static readonly string[] SaveableConfigKeys = new string[]
        {
            // Colors / Window colors / behavior
            "windowLockedColor",
            "backgroundColor",         // #AARRGGBB
            "borderColor",             // #RRGGBB
            "cellBackgroundColor",     // #RRGGBB
            "cellGlowColor",           // #RRGGBB
            "dotColor",                // #RRGGBB
            "gridLineColor",           // #RRGGBB
            "iconTextBackground",      // #RRGGBB
            "iconTextColor",           // #RRGGBB
            "overlayColor",            // #RRGGBB
            "rippleColor",             // #RRGGBB
            "separatorBackgroundColor",// #RRGGBB
            "separatorTextColor",      // #RRGGBB
            "titleBackgroundColor",    // #AARRGGBB
            "titlebarBorderColor",     // #RRGGBB
            "titlebarTextColor",       // #RRGGBB
            "titlebarWaveColor",       // #RRGGBB
            "threeDColor",             // #RRGGBB
            
            PerKeyMenuSeparatorToken,

            // Opacities (0..1)
            "windowOpacity",
            "backgroundOpacity",
            "cellBackgroundOpacity",
            "iconTextBackgroundOpacity",
            "overlayOpacity",
            "rippleOpacity",
            "titlebarWaveOpacity",

            PerKeyMenuSeparatorToken,

            // Fonts (strings/sizes)
            "iconTextFont",            // "Family [Style]"
            "iconTextFontSize",
            "separatorFont",
            "separatorFontSize",
            "titlebarFont",
            "titlebarFontSize",

            PerKeyMenuSeparatorToken,

            // Titlebar geometry / appearance
            "titleHeight",
            "titlebarBorderRadius",
            "titlebarBorderThickness",
            "titlebarIconPath",
            "titlebarOnTop",
            "titlebarWaveSpeed",

            PerKeyMenuSeparatorToken,

            // Window geometry / behavior
            "alwaysOnTop",
            "clickMode",               // "Single" / "Double"
            "borderThickness",
            "borderRadius",
            "windowOvershoot",
            "windowSeperation",
            "windowVerticalPosition",
            "windowWidthPercentage",
            "winSpaceOption",          // "None" / "Hold" / ...
            "rowJustification",        // "Left" / "Center" / "Right"
            "rolloutSpeed",            // ms
            "rollupSpeed",             // ms
            "rollAnimationEasing",     // enum name
            "slideIconsWithWindow",

            PerKeyMenuSeparatorToken,

            // Cell style / layout
            "cellAnimationModes",
            "cellCornerRadius",
            "cellPaddingBottom",
            "cellPaddingMiddle",
            "cellPaddingTop",
            "cellMargins",             // e.g. "8,6,6,8"
            "gridLineThickness",
            "iconSizeIncreasePercentage",
            "iconSizePercentage",
            "iconSaturation",
            "fruitMode",

            PerKeyMenuSeparatorToken,

            // Separator visuals / behavior
            "separatorRadius",
            "separatorThickness",
            "separatorMargins",        // e.g. "5"

            PerKeyMenuSeparatorToken,

            // Grid / list behavior
            "gridColumns",
            "listModeRowHeight",

            // Misc
            "explorerProgram",
            "threeDEffects"
        };

        // ---------------- Constants ----------------
        /// <summary>
        /// Resolved against the application's base directory, so it does not depend on the current
        /// working directory.
        /// </summary>
        private static readonly string RESOURCES_PATH = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources");
        /// <summary>
        /// A folder named IconDock under the current user's Desktop. The path is resolved once,
        /// when the type is initialized.
        /// </summary>
        private static readonly string DEFAULT_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "IconDock");

        // Use WPF brushes for visuals in adorners
        private static readonly Brush GRID_RECT_BORDER_BRUSH = Brushes.White;
        /// <summary>
        /// The grid marker draws a white 1 DIP outline around a dark red fill, with white text.
        /// </summary>
        private static readonly Brush GRID_RECT_FILL_BRUSH = Brushes.DarkRed;
        private static readonly Brush GRID_RECT_TEXT_BRUSH = Brushes.White;
        private static readonly FontStyle GRID_RECT_FONT_STYLE = FontStyles.Normal;
        private static readonly FontWeight GRID_RECT_FONT_WEIGHT = FontWeights.Regular;

        /// <summary>
        /// The list marker uses a black outline where the grid marker uses a white one. Its fill
        /// and text match the grid marker.
        /// </summary>
        private static readonly Brush LIST_RECT_BORDER_BRUSH = Brushes.Black;
        private static readonly Brush LIST_RECT_FILL_BRUSH = Brushes.DarkRed;
        private static readonly Brush LIST_RECT_TEXT_BRUSH = Brushes.White;
        private static readonly FontStyle LIST_RECT_FONT_STYLE = FontStyles.Normal;
        private static readonly FontWeight LIST_RECT_FONT_WEIGHT = FontWeights.Regular;

        /// <summary>
        /// This colour and opacity feed the DropShadowEffect that makes the insertion marker glow.
        /// </summary>
        private static readonly Color INSERT_RECT_GLOW_COLOR = Colors.White;
        private const double INSERT_RECT_GLOW_OPACITY = 0.8;
        // The grid bar is centred on the insertion line: it starts 6.5 DIP left of it.
        private const double GRID_RECT_WIDTH = 13;
        /// <summary>
        /// This text is drawn rotated -90 degrees inside the vertical grid bar, and unrotated in
        /// the horizontal list bar.
        /// </summary>
        private const string GRID_RECT_TEXT = "INSERT";
        private const string LIST_RECT_TEXT = "INSERT";

        // Font family used when the INI names none.
        private const string GLOBAL_FONT_FAMILY = "Segoe UI";

        /// <summary>
        /// Matches each run of one or more digits. It is compiled once and shared by every caller.
        /// </summary>
        private static readonly Regex NumberRegex = new Regex(@"\d+", RegexOptions.Compiled);

        /// <summary>
        /// The family group is everything before the first '[', and the style group is the text
        /// inside the brackets. Trailing whitespace is allowed. "Segoe UI [Semibold]" yields the
        /// family "Segoe UI " (with a trailing space, so callers trim it) and the style "Semibold".
        /// A string with no brackets does not match.
        /// </summary>
        private static readonly Regex FontStyleBracketRegex =
new Regex(@"^(?<family>[^\[]+)\s*\[(?<style>[^\]]+)\]\s*$",
          RegexOptions.Compiled | RegexOptions.IgnoreCase);

        // Ripple tuning
        private static readonly Color RIPPLE_COLOR_FALLBACK = Color.FromRgb(255, 255, 255);
        /// <summary>
        /// The ripple eases out: it grows quickly at first and slows toward the end.
        /// </summary>
        private static readonly IEasingFunction RIPPLE_EASING = new SineEase { EasingMode = EasingMode.EaseOut };
        // Full byte alpha (0-255); also the clamp for colour channels.
        private const double RIPPLE_RING_ALPHA_MULTIPLIER = 255;
        /// <summary>
        /// The ripple radius in DIP at its first frame.
        /// </summary>
        private const double RIPPLE_START_RADIUS_DIP = 8;

        // Bounce tuning
        private static readonly IEasingFunction BOUNCE_EASE_IN = new SineEase { EasingMode = EasingMode.EaseIn };
        private static readonly IEasingFunction BOUNCE_EASE_OUT = new SineEase { EasingMode = EasingMode.EaseOut };
        private static readonly IEasingFunction BOUNCE_EASE_IO = new SineEase { EasingMode = EasingMode.EaseInOut };
        /// <summary>
        /// These are scale factors for the bounce: 0.85 shrinks the target by 15% and 1.15 grows it
        /// by 15%.
        /// </summary>
        private const double BOUNCE_SCALE_IN = 0.85;
        private const double BOUNCE_SCALE_OUT = 1.15;

        // Fly tuning
        private static readonly IEasingFunction FLY_EASING = new CubicEase { EasingMode = EasingMode.EaseInOut };
        // Start size of the flying icon as a share of the tile.
        private const double FLY_TILE_SIZE_FACTOR = 0.7;

        // Roll animation tuning
        private const int ANIMATION_FRAME_RATE = 60;
        /// <summary>
        /// Amplitude for a BackEase. Smaller values give a smaller overshoot past the target.
        /// </summary>
        private const double ANIMATION_BACKEASE_AMPLITUDE = 0.25;

        // Title flair easings
        private static readonly IEasingFunction TITLE_POP_EASE_OUT = new SineEase { EasingMode = EasingMode.EaseOut };
        private static readonly IEasingFunction TITLE_POP_EASE_IO = new SineEase { EasingMode = EasingMode.EaseInOut };

        // Z-order handles
        /// <summary>
        /// These are the standard Win32 SetWindowPos insert-after handles: 1 is bottom, -1 is
        /// topmost and -2 is not-topmost.
        /// </summary>
        private static readonly nint HWND_BOTTOM = new IntPtr(1);
        private static readonly nint HWND_TOPMOST = new IntPtr(-1);
        private static readonly nint HWND_NOTOPMOST = new IntPtr(-2);

        // ---------------- Fields ----------------
        #region Keyboard Hook

        private const int WH_KEYBOARD_LL = 13;
        /// <summary>
        /// These are the Win32 keyboard message ids that reach a WH_KEYBOARD_LL callback as wParam.
        /// The SYS pair is used for keystrokes made while Alt is held.
        /// </summary>
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_KEYUP = 0x0101;
        private const int WM_SYSKEYDOWN = 0x0104;
        private const int WM_SYSKEYUP = 0x0105;
        /// <summary>
        /// Win32 virtual-key codes for the space bar and the left and right Windows keys.
        /// </summary>
        private const uint VK_SPACE = 0x20;
        private const uint VK_LWIN = 0x5B;
        private const uint VK_RWIN = 0x5C;

        /// <summary>
        /// Matches the native low-level keyboard callback. nCode is the hook code, wParam is the
        /// message id and lParam points to the key event data.
        /// </summary>
        private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// The delegate is kept in a static field so it stays reachable as long as native code may
        /// call it. A delegate passed to native code only as a temporary could be garbage-collected
        /// while the hook is still installed.
        /// </summary>
        private static readonly LowLevelKeyboardProc _proc = HookCallback;
        /// <summary>
        /// Starts as IntPtr.Zero, before any hook handle has been stored.
        /// </summary>
        private static nint _hookID = IntPtr.Zero;

        /// <summary>
        /// These fields are static because the callback in _proc is static, so it cannot reach
        /// instance state. They keep the key and apply state between one callback and the next.
        /// </summary>
        private static bool _isWinDown = false;
        private static bool _isSpaceDown = false;
        private static bool _desiredWinSpaceActive = false;
        private static int _winSpaceApplyPosted = 0;

        #endregion

        /// <summary>
        /// The base colour for 3D effects. It stays white until it is assigned.
        /// </summary>
        private static Color _threeDColor = Colors.White;
        /// <summary>
        /// The nine surfaces that a 3D style can be assigned to.
        /// </summary>
        internal static readonly string[] ThreeDEffectNames = new[]
        {
            "Separator",
            "TextBackground",
            "TitleBarBackground",
            "WindowBackground",
            "TitleBarBorder",
            "WindowBorder",
            "CellBackground",
            "CellOverlay",
            "CellBorder"
        };
        /// <summary>
        /// Parsed 3D style definitions, keyed by their Id.
        /// </summary>
        internal static readonly Dictionary<int, ThreeDStyleDefinition> _threeDStyles = new Dictionary<int, ThreeDStyleDefinition>();
        internal static readonly List<int> _threeDStyleOrder = new List<int>();
        /// <summary>
        /// The target lookup dictionaries ignore case, so "windowborder" and "WindowBorder" find
        /// the same entry.
        /// </summary>
        internal static readonly List<string> _threeDTargetOrder = new List<string>();
        internal static readonly Dictionary<string, string> _threeDTargetDisplayNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal static readonly Dictionary<string, int> _threeDTargetStylesDefault = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Changes the width by one step while keeping the window's horizontal centre in place,
        /// then passes the new geometry to UpdateWindowConfig.
        /// </summary>
        private void ResizeWindowKeepCenter(bool increase)
        {
            // The step is 0.1% of the primary screen width. On a 1920-wide screen that is 1.92 DIP
            // per call.
            double step = SystemParameters.PrimaryScreenWidth * 0.001;
            double centerX = Left + Width / 2.0;
            double delta = increase ? step : -step;
            double newWidth = Width + delta;
            double minWidth = 100.0;
            double maxWidth = SystemParameters.PrimaryScreenWidth;
            // The width is clamped to the range from 100 up to the full primary screen width.
            if (newWidth < minWidth) newWidth = minWidth;
            if (newWidth > maxWidth) newWidth = maxWidth;
            // Left is recomputed from the old centre. With Left 100 and Width 800 the centre is
            // 500; growing to 801.92 gives Left 99.04.
            double newLeft = centerX - newWidth / 2.0;

            // A running animation on Width or Left would override the local values set below, so
            // both animations are cleared first.
            try { BeginAnimation(WidthProperty, null); } catch { }
            try { BeginAnimation(LeftProperty, null); } catch { }

            Left = newLeft;
            Width = newWidth;
            UpdateWindowConfig();
        }

        /// <summary>
        /// Moves the window one pixel left or right (Ctrl+Left/Right); the INI is saved when Ctrl
        /// is released.
        /// </summary>
        private void MoveWindow(bool moveRight)
        {
            // One physical pixel expressed in DIP. At 150% scaling DpiScaleX is 1.5, so each step
            // is about 0.667 DIP.
            double step = 1.0 / VisualTreeHelper.GetDpi(this).DpiScaleX;
            // Clears any Left animation so the new local value takes effect.
            try { BeginAnimation(LeftProperty, null); } catch { }
            Left += moveRight ? step : -step;
            UpdateWindowConfig();
        }

        /// <summary>
        /// Lifts the window above normal windows without activating it (activation would close an
        /// open menu) and without making it topmost for good.
        /// </summary>
        private void BringWindowToFront()
        {
            // Returns early while the window has no native handle yet.
            IntPtr h = new WindowInteropHelper(this).Handle;
            if (h == IntPtr.Zero) return;
            const uint flags = SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE;
            // Making the window topmost and then not-topmost leaves it at the top of the normal
            // windows. The second call is skipped when WPF's Topmost is true, so a topmost window
            // stays topmost.
            SetWindowPos(h, HWND_TOPMOST, 0, 0, 0, 0, flags);
            if (!Topmost)
                SetWindowPos(h, HWND_NOTOPMOST, 0, 0, 0, 0, flags);
        }

        /// <summary>
        /// Sends the window to the bottom of the z order, at desktop level. A topmost window stays
        /// where it is, since HWND_BOTTOM would take its topmost state away behind WPF's back.
        /// </summary>
        private void PushWindowToBottom()
        {
            if (Topmost) return;
            IntPtr h = new WindowInteropHelper(this).Handle;
            if (h == IntPtr.Zero) return;
            // HWND_BOTTOM puts the window behind every other non-topmost window. The flags keep
            // its position and size unchanged and do not activate it.
            SetWindowPos(h, HWND_BOTTOM, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        }

        private bool IsMouseInsideWindow() => IsMouseInsideElement(this);

        /// <summary>
        /// True when the real cursor position is inside the element's bounds. It reads the cursor
        /// from Win32, because WPF's mouse position is stale during drag and drop.
        /// </summary>
        private bool IsMouseInsideElement(FrameworkElement el)
        {
            try
            {
                // PointFromScreen throws for an element that is not connected to a
                // PresentationSource, so that case returns false instead.
                if (el == null || PresentationSource.FromVisual(el) == null) return false;
                if (!GetCursorPos(out CursorPoint pt)) return false;
                // Converts screen pixels into the element's own DIP coordinates, so the DPI and
                // any transforms are accounted for.
                WinPoint p = el.PointFromScreen(new WinPoint(pt.X, pt.Y));
                // The bounds are half-open. For a width of 200, X of 199.9 is inside and X of 200
                // is outside.
                return p.X >= 0 && p.X < el.ActualWidth && p.Y >= 0 && p.Y < el.ActualHeight;
            }
            catch
            {
                // Any failure while converting counts as "not inside".
                return false;
            }
        }

        /// <summary>
        /// A plain data holder with public fields and no behaviour. Every field starts at its
        /// default value, null or false.
        /// </summary>
        private sealed class PendingDragDeleteInfo
        {
            public string SourcePath;
            public string SourceBase;
            public string CandidateBase;
            public bool HadRowStart;
            public bool HadSeparator;
            public string CarriedText;
        }

        /// <summary>
        /// Draws the drop marker. In Vertical mode it is a bar centred on LineX and spanning Band's
        /// height (grid). In Horizontal mode it is a bar centred on LineY and spanning Band's width
        /// (list). Each bar gets a faint outer outline, a filled rounded frame and the word INSERT.
        /// </summary>
        private sealed class InsertionAdorner : Adorner
        {
            public enum IndicatorMode { Vertical, Horizontal }

            private readonly Pen _gridPen;
            private readonly Pen _listPen;
            private readonly Brush _gridFill;
            private readonly Brush _listFill;
            private readonly Pen _whiteOutlinePen;
            public IndicatorMode Mode { get; set; } = IndicatorMode.Vertical;

            // For grid: LineX = line X; For list: LineY = line Y
            public double LineX { get; set; } = 0;
            public double LineY { get; set; } = 0;
            /// <summary>
            /// Only Band's Top and Bottom are read in Vertical mode, and only its Left and Right in
            /// Horizontal mode.
            /// </summary>
            public Rect Band { get; set; } = new Rect(0, 0, 0, 0);

            public InsertionAdorner(UIElement adornedElement) : base(adornedElement)
            {
                // Not hit-testable, so mouse and drag events pass through to the element
                // underneath.
                IsHitTestVisible = false;
                SnapsToDevicePixels = true;

                _gridPen = new Pen(GRID_RECT_BORDER_BRUSH, 1.0);
                _listPen = new Pen(LIST_RECT_BORDER_BRUSH, 1.0);
                _gridFill = GRID_RECT_FILL_BRUSH;
                _listFill = LIST_RECT_FILL_BRUSH;
                // A white outline at alpha 89 of 255, about 35% opacity.
                _whiteOutlinePen = new Pen(new SolidColorBrush(Color.FromArgb(89, 255, 255, 255)), 1.0);

                // With ShadowDepth at 0 the shadow sits directly under the shape, so it shows as
                // an even glow on all sides.
                Effect = new DropShadowEffect
                {
                    Color = INSERT_RECT_GLOW_COLOR,
                    BlurRadius = 16,
                    ShadowDepth = 0,
                    Opacity = INSERT_RECT_GLOW_OPACITY,
                    RenderingBias = RenderingBias.Quality
                };
            }

            protected override void OnRender(DrawingContext dc)
            {
                if (AdornedElement == null) return;

                if (Mode == IndicatorMode.Vertical)
                {
                    if (Band.Height <= 0) return;
                    // Full-band white rect
                    double fullTop = Math.Max(0, Band.Top);
                    double fullBottom = Math.Min(AdornedElement.RenderSize.Height, Band.Bottom);
                    if (fullBottom <= fullTop) return;

                    // The bar is 13 DIP wide, starting 6.5 DIP left of LineX. For LineX 100 it
                    // spans 93.5 to 106.5.
                    Rect full = new Rect(LineX - 6.5, fullTop, GRID_RECT_WIDTH, fullBottom - fullTop);
                    // The rect is inflated by 4 for the outline and then deflated back, so the
                    // filled frame equals the 13-wide bar and the outline sits 4 DIP outside it.
                    full = InflateRect(full, 4);
                    DrawRoundedOutline(dc, full, 6);

                    // White rounded frame with colored inner
                    Rect frame = DeflateRect(full, 4);
                    dc.DrawRoundedRectangle(_gridFill, _gridPen, frame, 6, 6);
                    DrawVerticalText(dc, frame);
                }
                else
                {
                    if (Band.Width <= 0) return;
                    double fullLeft = Math.Max(0, Band.Left);
                    double fullRight = Math.Min(AdornedElement.RenderSize.Width, Band.Right);
                    if (fullRight <= fullLeft) return;

                    // The list bar is 11 DIP tall, starting 5.5 DIP above LineY.
                    Rect full = new Rect(fullLeft, LineY - 5.5, fullRight - fullLeft, 11);
                    full = InflateRect(full, 4);
                    DrawRoundedOutline(dc, full, 6);

                    Rect frame = DeflateRect(full, 4);
                    dc.DrawRoundedRectangle(_listFill, _listPen, frame, 6, 6);
                    DrawHorizontalText(dc, frame);
                }
            }

            private static Rect InflateRect(in Rect r, double p) => new Rect(r.X - p, r.Y - p, r.Width + p * 2, r.Height + p * 2);
            /// <summary>
            /// The deflated width and height are clamped at 0, so a rect narrower than 2p does not
            /// get a negative size.
            /// </summary>
            private static Rect DeflateRect(in Rect r, double p) => new Rect(r.X + p, r.Y + p, Math.Max(0, r.Width - p * 2), Math.Max(0, r.Height - p * 2));

            private void DrawRoundedOutline(DrawingContext dc, Rect rect, double radius)
            {
                dc.DrawRoundedRectangle(null, _whiteOutlinePen, rect, radius, radius);
            }

            private void DrawVerticalText(DrawingContext dc, Rect rect)
            {
                var typeface = new Typeface(new FontFamily("Segoe UI"), GRID_RECT_FONT_STYLE, GRID_RECT_FONT_WEIGHT, FontStretches.Normal);
                // FormattedText needs the DPI ratio so the glyphs are rasterised at the monitor's
                // real scale.
                double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
                var txt = new FormattedText(
                    GRID_RECT_TEXT,
                    CultureInfo.CurrentUICulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    GRID_RECT_FONT_SIZE,
                    GRID_RECT_TEXT_BRUSH,
                    pixelsPerDip);

                Point center = new Point(rect.X + rect.Width / 2.0, rect.Y + rect.Height / 2.0);
                // The text is centred on the frame's centre and rotated -90 degrees about that
                // centre, so it reads bottom to top along the bar. The extra -1 shifts it by one
                // DIP within the rotated frame.
                dc.PushTransform(new RotateTransform(-90, center.X, center.Y));
                dc.DrawText(txt, new Point(center.X - txt.Width / 2.0, center.Y - 1 - txt.Height / 2.0));
                dc.Pop();
            }

            /// <summary>
            /// The text is drawn at a fixed 11 DIP, centred in the frame and clipped to it, so a
            /// narrow band cuts the word off instead of letting it spill past the bar.
            /// </summary>
            private void DrawHorizontalText(DrawingContext dc, Rect rect)
            {
                var typeface = new Typeface(new FontFamily("Segoe UI"), LIST_RECT_FONT_STYLE, LIST_RECT_FONT_WEIGHT, FontStretches.Normal);
                double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
                var txt = new FormattedText(
                    LIST_RECT_TEXT,
                    CultureInfo.CurrentUICulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    11.0,
                    LIST_RECT_TEXT_BRUSH,
                    pixelsPerDip);

                Point pos = new Point(
                    rect.X + (rect.Width - txt.Width) / 2.0,
                    rect.Y + (rect.Height - txt.Height) / 2.0);
                dc.PushClip(new RectangleGeometry(rect));
                dc.DrawText(txt, pos);
                dc.Pop();
            }
        }

        /// <summary>
        /// A plain data holder that pairs a raw item ID list pointer with a file-system path and a
        /// display name.
        /// </summary>
        private sealed class ShellItemResult
        {
            public IntPtr AbsolutePIDL;
            public string FileSystemPath;
            public string DisplayName;
        }

        private sealed class SectionInfo
        {
            public string RowStartBaseName;
            public string Label;
            public int StartIndex;
            public int EndIndex;
            public int RowIndex;
        }

        // Open DialogGuards (separate from _modalDialogDepth).
        private int _dialogGuardCount = 0;

        /// <summary>
        /// Meant for a using block around dialogs. The constructor raises the owner's guard count,
        /// suppresses roll-up, flags a menu as open, brings the window to the front and expands it.
        /// Dispose undoes the flags only when the count returns to zero.
        /// </summary>
        private sealed class DialogGuard : IDisposable
        {
            private readonly MainWindow _owner;
            private bool _disposed = false;

            public DialogGuard(MainWindow owner)
            {
                _owner = owner;
                // The count makes nesting work. With two guards open, disposing one leaves the
                // count at 1, so the flags stay set until the other is disposed.
                _owner._dialogGuardCount++;
                _owner.suppressRollUp = true;
                _owner.contextMenuOpened = true;

                // Always bring to front and expand when opening a dialog
                _owner.BringWindowToFront();
                _owner.ExpandWindowNow(false, true);
            }

            public void Dispose()
            {
                // A second Dispose call does nothing, so the count is decremented at most once per
                // guard.
                if (_disposed) return;
                _disposed = true;

                // The count never drops below zero, even if it was changed elsewhere.
                if (_owner._dialogGuardCount > 0) _owner._dialogGuardCount--;
                if (_owner._dialogGuardCount == 0)
                {
                    _owner.suppressRollUp = false;
                    _owner.contextMenuOpened = false;
                    // Auto-roll will resume on next mouse events
                }
            }
        }

        /// <summary>
        /// A filled circle with a ring, centred on the adorned element. Radius and Alpha are
        /// dependency properties marked AffectsRender, so animating them redraws every frame.
        /// </summary>
        private sealed class LaunchRippleAdorner : Adorner
        {
            /// <summary>
            /// The default of 24 is overwritten by the constructor with the clamped start radius.
            /// </summary>
            public static readonly DependencyProperty RadiusProperty =
                DependencyProperty.Register(nameof(Radius), typeof(double), typeof(LaunchRippleAdorner),
                    new FrameworkPropertyMetadata(24.0, FrameworkPropertyMetadataOptions.AffectsRender));

            public static readonly DependencyProperty AlphaProperty =
                DependencyProperty.Register(nameof(Alpha), typeof(double), typeof(LaunchRippleAdorner),
                    new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

            private readonly Color _color;
            private readonly double _ringThickness = 0;

            public double Radius
            {
                get => (double)GetValue(RadiusProperty);
                set => SetValue(RadiusProperty, value);
            }

            public double Alpha
            {
                get => (double)GetValue(AlphaProperty);
                set => SetValue(AlphaProperty, value);
            }

            public LaunchRippleAdorner(UIElement adorned, Color color, double ringThickness, double startRadiusDip) : base(adorned)
            {
                _color = color;
                _ringThickness = ringThickness;
                IsHitTestVisible = false;
                // A negative start radius is clamped to 0.
                Radius = Math.Max(0, startRadiusDip);
                Alpha = 1.0;
            }

            protected override void OnRender(DrawingContext dc)
            {
                var rs = AdornedElement.RenderSize;
                // An element that has not been laid out yet (zero size) draws nothing.
                if (rs.Width <= 0 || rs.Height <= 0) return;

                var center = new Point(rs.Width / 2.0, rs.Height / 2.0);
                double r = Math.Max(0, Radius);
                // The fill alpha scales to at most 120 while the ring scales to 255. For Alpha 0.5
                // the fill is 60 and the ring is 127, because the cast truncates 127.5. The clamp
                // also keeps animated overshoots inside the byte range.
                byte aFill = (byte)Math.Max(0, Math.Min(RIPPLE_RING_ALPHA_MULTIPLIER, Alpha * 120));
                byte aRing = (byte)Math.Max(0, Math.Min(RIPPLE_RING_ALPHA_MULTIPLIER, Alpha * RIPPLE_RING_ALPHA_MULTIPLIER));

                var fill = new SolidColorBrush(Color.FromArgb(aFill, _color.R, _color.G, _color.B));
                var ring = new SolidColorBrush(Color.FromArgb(aRing, _color.R, _color.G, _color.B));

                dc.DrawEllipse(fill, new Pen(ring, _ringThickness), center, r, r);
            }
        }

        /// <summary>
        /// Hosts a single Image as its only visual child. Left and Top move it through
        /// GetDesiredTransform, and Scale is applied as a RenderTransform during arrange.
        /// </summary>
        private sealed class LaunchFlyAdorner : Adorner
        {
            private readonly System.Windows.Controls.Image _image;

            public LaunchFlyAdorner(UIElement adornedElement, ImageSource src, double size)
                : base(adornedElement)
            {
                // The image is at least 12 DIP square. It scales about its own centre because of
                // the RenderTransformOrigin of 0.5, 0.5.
                _image = new System.Windows.Controls.Image
                {
                    Source = src,
                    Width = Math.Max(12, size),
                    Height = Math.Max(12, size),
                    Stretch = Stretch.Uniform,
                    RenderTransformOrigin = new Point(0.5, 0.5)
                };

                // AddVisualChild, together with the VisualChildrenCount and GetVisualChild
                // overrides, is what puts the image into the visual tree so that it renders.
                AddVisualChild(_image);
                IsHitTestVisible = false;
            }

            // Dependency properties for the animated position, scale and opacity
            public static readonly DependencyProperty LeftProperty =
                DependencyProperty.Register(nameof(Left), typeof(double), typeof(LaunchFlyAdorner),
                    new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsParentArrange, OnOffsetChanged));

            public static readonly DependencyProperty TopProperty =
                DependencyProperty.Register(nameof(Top), typeof(double), typeof(LaunchFlyAdorner),
                    new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsParentArrange, OnOffsetChanged));

            public static readonly DependencyProperty ScaleProperty =
                DependencyProperty.Register(nameof(Scale), typeof(double), typeof(LaunchFlyAdorner),
                    new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

            /// <summary>
            /// AddOwner reuses UIElement's Opacity property with new metadata, so the hiding
            /// Opacity accessor below still drives the element's real opacity.
            /// </summary>
            public static readonly DependencyProperty OpacityProperty =
                UIElement.OpacityProperty.AddOwner(typeof(LaunchFlyAdorner),
                    new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

            public double Left
            {
                get { return (double)GetValue(LeftProperty); }
                set { SetValue(LeftProperty, value); }
            }

            public double Top
            {
                get { return (double)GetValue(TopProperty); }
                set { SetValue(TopProperty, value); }
            }

            public double Scale
            {
                get { return (double)GetValue(ScaleProperty); }
                set { SetValue(ScaleProperty, value); }
            }

            public new double Opacity
            {
                get { return (double)GetValue(OpacityProperty); }
                set { SetValue(OpacityProperty, value); }
            }

            /// <summary>
            /// AdornerLayer.Update makes the layer re-query GetDesiredTransform, so Left and Top
            /// changes move the image. Before the adorner is added to a layer its parent is not an
            /// AdornerLayer and nothing happens.
            /// </summary>
            private static void OnOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
            {
                var me = d as LaunchFlyAdorner;
                if (me != null)
                {
                    var layer = VisualTreeHelper.GetParent(me) as AdornerLayer;
                    if (layer != null)
                        layer.Update(me.AdornedElement);
                }
            }

            protected override int VisualChildrenCount { get { return 1; } }

            protected override Visual GetVisualChild(int index)
            {
                // Returns the image for any index, since the count is always 1.
                return _image;
            }

            protected override Size MeasureOverride(Size constraint)
            {
                _image.Measure(constraint);
                return _image.DesiredSize;
            }

            protected override Size ArrangeOverride(Size finalSize)
            {
                // IMPORTANT: do NOT arrange at the ghost’s current on-screen position.
                // Arrange at (0,0) using the image's desired size; the Left/Top will be
                // applied at render-time via GetDesiredTransform (TranslateTransform).
                double w = _image.DesiredSize.Width;
                double h = _image.DesiredSize.Height;

                // Scaling is applied via RenderTransform
                var grp = new TransformGroup();
                grp.Children.Add(new ScaleTransform(Scale, Scale));
                _image.RenderTransform = grp;

                // The image is arranged at the origin; its on-screen offset comes only from the
                // translation in GetDesiredTransform.
                _image.Arrange(new Rect(new Point(0, 0), new Size(w, h)));
                return finalSize;
            }

            public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
            {
                var g = new GeneralTransformGroup();
                g.Children.Add(base.GetDesiredTransform(transform)); // parent translation
                // The layer's own transform is applied first, then the animated offset on top of
                // it.
                g.Children.Add(new TranslateTransform(Left, Top));   // our animated position
                return g;
            }
        }

        private sealed class SeparatorRowInfo
        {
            public int RowIndex;
            public double YTop;
            public double Height;
            public string Text;
        }

        private sealed class MonitorRec
        {
            /// <summary>
            /// Monitor geometry in DIP rather than physical pixels.
            /// </summary>
            public double DipLeft;
            public double DipWidth;
            public bool IsPrimary;
        }

        /// <summary>
        /// A colour described relative to the 3D base colour, or given directly as R, G and B.
        /// Which fields are read depends on Mode in the code that evaluates it.
        /// </summary>
        internal sealed class ThreeDColorExpr
        {
            public enum Kind
            {
                Base,
                Lighten,
                Darken,
                Rgb
            }

            public Kind Mode;
            public double Amount;
            public byte R;
            public byte G;
            public byte B;
        }

        internal sealed class ThreeDGradientStopExpr
        {
            public double Offset;
            public ThreeDColorExpr Color;
        }

        /// <summary>
        /// The defaults are an empty name, empty stop arrays rather than null, and BorderType
        /// "none". The nullable ShadowDirection and LinkedOpacity can stay unset.
        /// </summary>
        internal sealed class ThreeDStyleDefinition
        {
            public int Id;
            public string Name = string.Empty;
            public WinPoint FillStart;
            public WinPoint FillEnd;
            public ThreeDGradientStopExpr[] FillStops = Array.Empty<ThreeDGradientStopExpr>();
            public string BorderType = "none";
            public ThreeDColorExpr BorderColor;
            public WinPoint BorderStart;
            public WinPoint BorderEnd;
            public ThreeDGradientStopExpr[] BorderStops = Array.Empty<ThreeDGradientStopExpr>();
            public bool ShadowEnabled;
            public ThreeDColorExpr ShadowColor;
            public double ShadowBlur;
            public double ShadowDepth;
            public double ShadowOpacity;
            public double? ShadowDirection;
            public double? LinkedOpacity;
        }

        /// <summary>
        /// An immutable pair of a target name and a chosen style value.
        /// </summary>
        private sealed class ThreeDEffectChoice
        {
            public readonly string Target;
            public readonly int Value;

            public ThreeDEffectChoice(string target, int value)
            {
                Target = target;
                Value = value;
            }
        }

        // ---------- Fonts ----------

        /// <summary>
        /// Family part of "titlebarFont" ("Family [Style]"), or GLOBAL_FONT_FAMILY when it is blank.
        /// It is the base font of the title and of the empty-state text.
        /// </summary>
        private string EffectiveFontFamily => FamilyOf(GetString("titlebarFont"), GLOBAL_FONT_FAMILY);

        /// <summary>
        /// Family part of "iconTextFont", or EffectiveFontFamily when it is blank.
        /// </summary>
        private string EffectiveIconTextFontFamily => FamilyOf(GetString("iconTextFont"), EffectiveFontFamily);

        /// <summary>
        /// The text is trimmed and split with FontStyleBracketRegex. Without brackets the whole
        /// text is the family. A blank family returns the fallback. "Segoe UI [Bold]" gives "Segoe
        /// UI" and "" gives the fallback. "[Bold]" does not match the regex, because the family
        /// needs at least one character other than '[', so the whole string "[Bold]" is returned as
        /// the family.
        /// </summary>
        private static string FamilyOf(string combined, string fallback)
        {
            string text = (combined ?? "").Trim();
            var m = FontStyleBracketRegex.Match(text);
            string family = m.Success ? m.Groups["family"].Value.Trim() : text;
            return string.IsNullOrWhiteSpace(family) ? fallback : family;
        }

        /// <summary>
        /// Applies a "Family [Style]" setting to a TextBlock: the family (kept as it is when the
        /// key is blank; separators fall back to the icon-text family), the style and the size.
        /// A style that names one of the family's typefaces takes that face; otherwise its words
        /// (Light, Bold, Italic, Condensed, ...) are mapped to weight, style and stretch.
        /// </summary>
        private void ApplyFontStyleFromIni(TextBlock tb, string familyKey, string styleKey, int fontSize)
        {
            if (tb == null) return;
            try
            {
                // Keys other than separatorFont fall back to the TextBlock's current family.
                string fallback = familyKey == "separatorFont" ? EffectiveIconTextFontFamily : tb.FontFamily?.Source;
                string family = FamilyOf(GetString(familyKey), fallback);
                if (!string.IsNullOrWhiteSpace(family)) tb.FontFamily = new FontFamily(family);

                string style = StyleOf(GetString(styleKey));
                FontWeight weight = FontWeights.Normal;
                FontStyle fontStyle = FontStyles.Normal;
                FontStretch stretch = FontStretches.Normal;
                // Looks for a typeface of the family whose adjusted face name matches the style,
                // ignoring case. For example, "Semibold" picks the family's own Semibold face with
                // its exact weight, style and stretch.
                var face = tb.FontFamily.FamilyTypefaces.FirstOrDefault(t => t.AdjustedFaceNames.Values.Any(n => n.Equals(style, StringComparison.OrdinalIgnoreCase)));
                if (face != null)
                {
                    weight = face.Weight; fontStyle = face.Style; stretch = face.Stretch;
                }
                else
                {
                    // Hyphens and spaces are removed first, so "Semi-Bold" and "Semi Bold" both
                    // become "semibold".
                    string s = style.Replace("-", "").Replace(" ", "").ToLowerInvariant();
                    // The order of these checks matters because the tests are substring tests.
                    // "extralight" and "semilight" are tested before "light", and "semibold" and
                    // "extrabold" before "bold". "Regular" matches nothing and keeps Normal.
                    if (s.Contains("thin")) weight = FontWeights.Thin;
                    else if (s.Contains("extralight") || s.Contains("ultralight")) weight = FontWeights.ExtraLight;
                    else if (s.Contains("semilight") || s.Contains("light")) weight = FontWeights.Light;
                    else if (s.Contains("medium")) weight = FontWeights.Medium;
                    else if (s.Contains("semibold") || s.Contains("demibold") || s.Contains("demi")) weight = FontWeights.SemiBold;
                    else if (s.Contains("extrabold") || s.Contains("ultrabold")) weight = FontWeights.ExtraBold;
                    else if (s.Contains("black") || s.Contains("heavy")) weight = FontWeights.Black;
                    else if (s.Contains("bold")) weight = FontWeights.Bold;
                    if (s.Contains("italic")) fontStyle = FontStyles.Italic;
                    else if (s.Contains("oblique")) fontStyle = FontStyles.Oblique;
                    if (s.Contains("condensed")) stretch = FontStretches.Condensed;
                    else if (s.Contains("expanded")) stretch = FontStretches.Expanded;
                }
                tb.FontWeight = weight;
                tb.FontStyle = fontStyle;
                tb.FontStretch = stretch;
                // The font size is at least 1.
                tb.FontSize = Math.Max(1, fontSize);
            }
            catch (Exception ex)
            {
                // Any property set before the failure stays applied; the error is only logged.
                LogMessage($"ApplyFontStyleFromIni({familyKey}) error: {ex.Message}");
            }
        }

        private bool IsEffectiveFontFamily(System.Windows.Media.FontFamily f) => f.Source.Equals(this.EffectiveFontFamily, StringComparison.InvariantCultureIgnoreCase);

        /// <summary>
        /// Returns the trimmed text inside the brackets, or defaultStyle. "Arial" gives "Regular",
        /// and so does "Arial [ ]", because a blank bracket is ignored.
        /// </summary>
        internal static string StyleOf(string combined, string defaultStyle = "Regular")
        {
            string style = defaultStyle;
            var m = FontStyleBracketRegex.Match((combined ?? "").Trim());
            if (m.Success)
            {
                var bracket = (m.Groups["style"].Value ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(bracket)) style = bracket;
            }
            return style;
        }

        /// <summary>
        /// Starts as null with the loaded flag false. HumanReadableNameOverridesLock is a dedicated
        /// object to lock on around them.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> _humanReadableNameOverrides = null;
        private static readonly object HumanReadableNameOverridesLock = new object();
        private static bool _humanReadableNameOverridesLoaded = false;

        /// <summary>
        /// Maps each of the ten animation token names to its CellAnimationBits value. Lookup
        /// ignores case, so "pop_bounce" finds POP_BOUNCE.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, CellAnimationBits> _cellAnimTokenMap = new System.Collections.Generic.Dictionary<string, CellAnimationBits>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "ORIGINAL_MAGNIFY", CellAnimationBits.ORIGINAL_MAGNIFY },
            { "POP_BOUNCE",       CellAnimationBits.POP_BOUNCE       },
            { "JELLY_WOBBLE",     CellAnimationBits.JELLY_WOBBLE     },
            { "GLOW_PULSE",       CellAnimationBits.GLOW_PULSE       },
            { "FLIP_Y_360",       CellAnimationBits.FLIP_Y_360       },
            { "FLIP_X_360",       CellAnimationBits.FLIP_X_360       },
            { "SPIN_Z",           CellAnimationBits.SPIN_Z           },
            { "BOB",              CellAnimationBits.BOB              },
            { "TILT_WOBBLE",      CellAnimationBits.TILT_WOBBLE      },
            { "LIFT_TRANSLATE",   CellAnimationBits.LIFT_TRANSLATE   },
        };
    }
}
