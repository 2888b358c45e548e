/*
 * Builds two modal WPF dialogs in code: a text prompt that returns the typed string or null, and a
 * Yes/No prompt that returns a bool. Each can show a file's shell icon beside the prompt. Both
 * follow the same path: build the window and a two-column grid, wire button and key handlers that
 * write a captured result local, then show the window between MainWindow's modal-hold begin and
 * end calls. Alongside these sit a WMI lookup of a process's parent, a flags enum and static
 * tunables for cell hover animations, IDispatch-based COM declarations for the Windows Script Host
 * shell and shortcut objects, and the interface a cell animation style implements.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Management;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Diagnostics;

namespace IconDockWpf
{
    /// <summary>
    /// Every call builds a fresh window and fresh controls, so no state carries over from one
    /// prompt to the next.
    /// </summary>
    public static class InputBox
    {
        /// <summary>
        /// Passes a null file path, so the icon panel stays empty and the first column holds only
        /// its margins.
        /// </summary>
        public static string? Show(string prompt, string title = "", string defaultText = "")
        {
            return Show(prompt, title, defaultText, null);
        }

        /// <summary>
        /// Blocks until the window closes. Clicking OK or pressing Return returns the text box
        /// contents as typed, including an empty string. Cancel, Escape or the title-bar close
        /// returns null.
        /// </summary>
        public static string? Show(string prompt, string title, string defaultText, string? filePath)
        {
            // Width stays fixed while SizeToContent grows the height to fit a wrapped prompt;
            // MinHeight keeps a one-line prompt from giving a squat window.
            Window inputWindow = new()
            {
                Title = title,
                Width = 650,
                SizeToContent = SizeToContent.Height,
                MinHeight = 160,                              // normal minimum
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                WindowStyle = WindowStyle.ToolWindow,
                ResizeMode = ResizeMode.NoResize,
                Background = new SolidColorBrush(ColorsConstants.BackgroundColor),
                Topmost = true
            };

            DialogHelpers.PrepareDialog(inputWindow);
            // WorkArea is the screen minus the taskbar. For a work area 1040 units high, MaxHeight
            // becomes 980, so a long prompt cannot push the window past the visible area.
            inputWindow.Loaded += (_, __) =>
            {
                // leave a 30px buffer top+bottom so we never overlap the border
                inputWindow.MaxHeight = SystemParameters.WorkArea.Height - 60;
            };

            // Column 0 sizes itself to the icon panel, and column 1 takes all the remaining width
            // for the prompt, text box and buttons.
            Grid mainGrid = new();
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star)} );

            // Left panel for the icon
            StackPanel iconPanel = new()
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(10, 10, 20, 10)
            };

            // The icon loads only for a non-blank path that exists on disk. Any exception while
            // loading or converting it is swallowed, so the dialog still opens, just without an
            // image.
            if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
            {
                try
                {
                    using System.Drawing.Icon? icon = ShellIcon.GetBestQualityIcon(filePath);
                    if (icon != null)
                    {
                        // DPI is read from the application's main window, because this dialog has
                        // not been shown yet at this point.
                        var dpi = VisualTreeHelper.GetDpi(Application.Current.MainWindow);

                        int pixelWidth  = icon.Width;
                        int pixelHeight = icon.Height;

                        // Dividing the pixel size by the DPI scale gives the size in
                        // device-independent units. A 256-pixel icon at DpiScale 1.5 gives 170.67,
                        // which the int cast truncates to 170 by 170.
                        int targetWidthPx  = (int)(pixelWidth  / dpi.DpiScaleX);
                        int targetHeightPx = (int)(pixelHeight / dpi.DpiScaleY);

                        BitmapSource bmp = Imaging.CreateBitmapSourceFromHIcon(
                            icon.Handle,
                            new Int32Rect(0, 0, pixelWidth, pixelHeight),
                            BitmapSizeOptions.FromWidthAndHeight(targetWidthPx, targetHeightPx)
                        );

                        // The Image is fixed at 72 by 72 units, so WPF rescales the bitmap to that
                        // box whatever size it came out at.
                        Image iconImage = new()
                        {
                            Source = bmp,
                            Width  = 72,
                            Height = 72,
                            Margin = new Thickness(20, 30, 0, 10)
                        };
                        iconPanel.Children.Add(iconImage);
                    }
                }
                catch { }
            }

            Grid.SetColumn(iconPanel, 0);
            mainGrid.Children.Add(iconPanel);

            // Three auto-height rows stacked top to bottom: the prompt in row 0, the text box in
            // row 1 and the buttons in row 2.
            Grid inputGrid = new()
            {
                Margin = new Thickness(10)
            };
            inputGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            inputGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            inputGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });

            TextBlock promptTextBlock = new()
            {
                Text = prompt,
                Margin = new Thickness(0, 0, 0, 10),
                Foreground = new SolidColorBrush(ColorsConstants.ForegroundColor),
                FontSize = 18,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetRow(promptTextBlock, 0);
            inputGrid.Children.Add(promptTextBlock);

            // This TextBox starts with auto-sized height
            TextBox textBox = new()
            {
                Text = defaultText,
                Background = new SolidColorBrush(ColorsConstants.BackgroundColor),
                Foreground = new SolidColorBrush(ColorsConstants.ForegroundColor),
                FontSize = 22,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 2, 8, 2),
                VerticalContentAlignment = VerticalAlignment.Center
            };

            Grid.SetRow(textBox, 1);
            inputGrid.Children.Add(textBox);

            // PreviewKeyDown runs before the TextBox handles the key, so this shortcut can insert
            // '▫' in place of normal typing. Only Ctrl with the main or numpad period key triggers
            // it; every other key passes through untouched.
            textBox.PreviewKeyDown += (_, e) =>
			{
				// only act when Control is held
				if (((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control) &&
					(e.Key == Key.OemPeriod || e.Key == Key.Decimal))
				{
					// idx is read before any edit, so with a selection it is the selection's
					// start. Either way, the caret ends up just after the inserted character.
					int idx = textBox.SelectionStart;
					if (textBox.SelectionLength > 0)
					{
						// replace whatever is selected with the bullet
						textBox.SelectedText = "▫";
						// move caret just after it
						textBox.SelectionStart = idx + 1;
						textBox.SelectionLength = 0;
					}
					else
					{
						// insert at caret
						textBox.Text = textBox.Text.Insert(idx, "▫");
						// Assigning Text resets the caret, so it is set back to one past the
						// insertion point. For example, with "ab" and the caret at 1, the text
						// becomes "a▫b" and the caret moves to 2.
						textBox.SelectionStart = idx + 1;
					}

					// Marks the key handled so the period itself is not also typed into the box.
					e.Handled = true;
				}
			};

            // Once the TextBox is loaded, measure actual “Ag” height plus padding/border:
            textBox.Loaded += (_, __) =>
            {
                // Gives the box an explicit height taken from the rendered font, so it fits
                // exactly one line of the 22-unit text.
                try
                {
                    var typeface = new Typeface(
                        textBox.FontFamily,
                        textBox.FontStyle,
                        textBox.FontWeight,
                        textBox.FontStretch
                    );
                    var dpiScale = VisualTreeHelper.GetDpi(textBox).PixelsPerDip;
                    // "Ag" has both a tall capital and a descender, so its measured height spans
                    // the full line the font needs.
                    var sample   = new FormattedText(
                        "Ag",
                        CultureInfo.CurrentUICulture,
                        FlowDirection.LeftToRight,
                        typeface,
                        textBox.FontSize,
                        Brushes.Transparent,
                        dpiScale
                    );
                    // The text height is rounded up before padding and border are added. A sample
                    // height of 29.3 becomes 30, then padding 2+2 and border 1+1 give a box height
                    // of 36.
                    double textH = Math.Ceiling(sample.Height);
                    textBox.Height = textH
                                     + textBox.Padding.Top
                                     + textBox.Padding.Bottom
                                     + textBox.BorderThickness.Top
                                     + textBox.BorderThickness.Bottom;
                }
                catch
                {
                    // fallback in case measurement or cast fails
                    textBox.Height = Math.Ceiling(textBox.FontSize * 1.6);
                }
            };

            StackPanel buttonPanel = new()
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0)
            };
            Grid.SetRow(buttonPanel, 2);
            inputGrid.Children.Add(buttonPanel);

            Button okButton = new()
            {
                Content = "OK",
                Width = 120,
                Height = 40,
                Margin = new Thickness(0, 0, 10, 0),
                Style = ButtonStyleHelper.GetOverriddenButtonStyle()
            };
            Button cancelButton = new()
            {
                Content = "Cancel",
                Width = 120,
                Height = 40,
                Style = ButtonStyleHelper.GetOverriddenButtonStyle()
            };
            buttonPanel.Children.Add(okButton);
            buttonPanel.Children.Add(cancelButton);

            // Only the OK and Return handlers assign this. It stays null for every other way the
            // dialog closes, which is how a caller tells a cancel from an empty entry.
            string? result = null;
            okButton.Click += (_, __) =>
            {
                result = textBox.Text;
                // Setting DialogResult is what makes ShowDialog return true; it can only be set on
                // a window opened with ShowDialog.
                inputWindow.DialogResult = true;
                inputWindow.Close();
            };
            cancelButton.Click += (_, __) =>
            {
                inputWindow.DialogResult = false;
                inputWindow.Close();
            };

            // Handled on the window so the keys work wherever focus is. Return reaches here from
            // the text box because a TextBox does not take returns unless AcceptsReturn is set.
            inputWindow.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    inputWindow.DialogResult = false;
                    inputWindow.Close();
                }
                else if (e.Key == Key.Return)
                {
                    // Return accepts just like OK and returns the current text.
                    result = textBox.Text;
                    inputWindow.DialogResult = true;
                    inputWindow.Close();
                }
            };

            Grid.SetColumn(inputGrid, 1);
            mainGrid.Children.Add(inputGrid);
            inputWindow.Content = mainGrid;

            // Focus right after the Window is shown, so the caret is in the text box
            inputWindow.Loaded += (_, __) =>
            {
                textBox.Focus();
                textBox.CaretIndex = textBox.Text.Length;
            };

            // The hold calls bracket the modal loop. The finally block makes sure the end call
            // runs even if ShowDialog throws. With no MainWindow instance, both calls are skipped.
            MainWindow? mw = MainWindow.Instance;
            mw?.BeginModalDialogHold();
            try
            {
                // Blocks until a handler or the title bar closes the window. Its own return value
                // is not read, because result already holds the outcome.
                inputWindow.ShowDialog();
            }
            finally
            {
                mw?.EndModalDialogHold();
            }
            return result;
        }
    }

    /// <summary>
    /// Uses the same window, icon column and modal-hold handling as InputBox, but drops the text
    /// box row and offers Yes/No buttons.
    /// </summary>
    public static class ConfirmBox
    {
        public static bool Show(string prompt, string title = "")
        {
            return Show(prompt, title, null);
        }

        /// <summary>
        /// Returns true only when Yes is clicked; No, Escape, Return and the title-bar close all
        /// leave the result false.
        /// </summary>
        public static bool Show(string prompt, string title, string? filePath)
        {
            Window confirmWindow = new()
            {
                Title = title,
                Width = 650,
                SizeToContent = SizeToContent.Height,
                MinHeight = 160,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                WindowStyle = WindowStyle.ToolWindow,
                ResizeMode = ResizeMode.NoResize,
                Background = new SolidColorBrush(ColorsConstants.BackgroundColor),
                Topmost = true
            };

            DialogHelpers.PrepareDialog(confirmWindow);
            confirmWindow.Loaded += (_, __) =>
            {
                confirmWindow.MaxHeight = SystemParameters.WorkArea.Height - 60;
            };

            Grid mainGrid = new();
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star)} );

            // Left panel for the icon
            StackPanel iconPanel = new()
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(10, 10, 20, 10)
            };

            // Loads the icon the same way as InputBox: it is skipped for blank or missing paths,
            // and any failure leaves the panel empty.
            if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
            {
                try
                {
                    using System.Drawing.Icon? icon = ShellIcon.GetBestQualityIcon(filePath);
                    if (icon != null)
                    {
                        var dpi = VisualTreeHelper.GetDpi(Application.Current.MainWindow);

                        int pixelWidth  = icon.Width;
                        int pixelHeight = icon.Height;

                        int targetWidthPx  = (int)(pixelWidth  / dpi.DpiScaleX);
                        int targetHeightPx = (int)(pixelHeight / dpi.DpiScaleY);

                        BitmapSource bmp = Imaging.CreateBitmapSourceFromHIcon(
                            icon.Handle,
                            new Int32Rect(0, 0, pixelWidth, pixelHeight),
                            BitmapSizeOptions.FromWidthAndHeight(targetWidthPx, targetHeightPx)
                        );

                        Image iconImage = new()
                        {
                            Source = bmp,
                            Width  = 72,
                            Height = 72,
                            Margin = new Thickness(20, 30, 0, 10)
                        };
                        iconPanel.Children.Add(iconImage);
                    }
                }
                catch { }
            }

            Grid.SetColumn(iconPanel, 0);
            mainGrid.Children.Add(iconPanel);

            Grid confirmGrid = new()
            {
                Margin = new Thickness(10)
            };
            // Two auto rows: the prompt in row 0 and the buttons in row 1.
            confirmGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            confirmGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });

            TextBlock promptTextBlock = new()
            {
                Text = prompt,
                Margin = new Thickness(0, 0, 0, 10),
                Foreground = new SolidColorBrush(ColorsConstants.ForegroundColor),
                FontSize = 18,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetRow(promptTextBlock, 0);
            confirmGrid.Children.Add(promptTextBlock);

            StackPanel buttonPanel = new()
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0)
            };
            Grid.SetRow(buttonPanel, 1);
            confirmGrid.Children.Add(buttonPanel);

            Button yesButton = new()
            {
                Content = "Yes",
                Width = 120,
                Height = 40,
                Margin = new Thickness(0, 0, 10, 0),
                Style = ButtonStyleHelper.GetOverriddenButtonStyle()
            };
            Button noButton = new()
            {
                Content = "No",
                Width = 120,
                Height = 40,
                Style = ButtonStyleHelper.GetOverriddenButtonStyle()
            };
            buttonPanel.Children.Add(yesButton);
            buttonPanel.Children.Add(noButton);

            // Starts false, so any way of closing other than the Yes click reports no.
            bool result = false;
            yesButton.Click += (_, __) =>
            {
                result = true;
                confirmWindow.DialogResult = true;
                confirmWindow.Close();
            };
            noButton.Click += (_, __) =>
            {
                confirmWindow.DialogResult = false;
                confirmWindow.Close();
            };

            Grid.SetColumn(confirmGrid, 1);
            mainGrid.Children.Add(confirmGrid);
            confirmWindow.Content = mainGrid;

            // Escape and Return are both sent to the false outcome, so pressing Return never
            // confirms through this handler.
            confirmWindow.KeyDown += (_, e) =>
            {
                switch (e.Key)
                {
                    case Key.Escape:
                    case Key.Return:
                        confirmWindow.DialogResult = false;
                        confirmWindow.Close();
                        break;
                }
            };
            MainWindow? mw = MainWindow.Instance;
            mw?.BeginModalDialogHold();
            try
            {
                confirmWindow.ShowDialog();
            }
            finally
            {
                mw?.EndModalDialogHold();
            }
            return result;
        }
    }

    internal static class ParentProcessUtilities
    {
        /// <summary>
        /// Asks WMI's Win32_Process for the parent id of the given process and opens that process.
        /// Returns null when no row matches or when any step throws, for example when
        /// GetProcessById cannot find a parent that has already exited.
        /// </summary>
        public static Process? GetParentProcess(int pid)
        {
            try
            {
                using ManagementObjectSearcher searcher = new (
                    "SELECT ParentProcessId FROM Win32_Process WHERE ProcessId=" + pid
                );
                // Only the first row is used, since a process id matches at most one
                // Win32_Process. The result set and the row hold WMI COM objects and are disposed.
                using ManagementObjectCollection rows = searcher.Get();
                foreach (ManagementObject mo in rows)
                {
                    uint ppid;
                    // ParentProcessId comes back boxed as a uint. It must be unboxed as uint
                    // first, because unboxing straight to int would throw, and is then narrowed to
                    // int for GetProcessById.
                    using (mo) ppid = (uint)mo["ParentProcessId"];
                    return Process.GetProcessById((int)ppid);
                }
            }
            catch {}
            return null;
        }
    }

    /// <summary>
    /// Each effect owns one bit, so several can be combined. POP_BOUNCE | GLOW_PULSE is 2 | 8 = 10,
    /// and None (0) means no effect; the uint base leaves room for 32 bits.
    /// </summary>
    [Flags]
    public enum CellAnimationBits : uint
    {
        None            = 0,
        ORIGINAL_MAGNIFY = 1u << 0,
        POP_BOUNCE      = 1u << 1,
        JELLY_WOBBLE    = 1u << 2,
        GLOW_PULSE      = 1u << 3,
        FLIP_Y_360      = 1u << 4,
        FLIP_X_360      = 1u << 5,
        SPIN_Z          = 1u << 6,
        BOB             = 1u << 7,
        TILT_WOBBLE     = 1u << 8,
        LIFT_TRANSLATE  = 1u << 9
    }
    /// <summary>
    /// Single source of truth for tweening all cell animations.
    /// Tweak the public static fields (thread-safe reads at animation time).
    /// </summary>
    public static class CellAnimationConfig
    {
        /// <summary>
        /// Bitmask of active animations. 0 = none.
        /// Tray/cell code can read this to decide both overlay + transform behavior.
        /// </summary>
        public static CellAnimationBits Active;
        public static class General
        {
            /// <summary>
            /// If true, the animation style will set RenderTransformOrigin automatically
            /// when the caller leaves it at the default (0,0).
            /// Neutral defaults: leave true.
            /// </summary>
            public static bool ToggleOverlayVisibility = true;
            public static bool AutoCenterRenderTransformOriginIfUnset = true;
        }
        /// <summary>
        /// Durations are in milliseconds. Each Accel/Decel pair currently sums to less than one:
        /// 0.1 + 0.8 = 0.9 for enter and 0.0 + 0.95 = 0.95 for leave.
        /// </summary>
        public static class OriginalMagnify
        {
            /// <summary>Slower zoom-in (120ms medium, 260 slower option)</summary>
            public static double EnterMs = 110;
            /// <summary>Snappy zoom-out (100 fast, 140 default, 180 gentler snap)</summary>
            public static double LeaveMs = 666;

            /// <summary>Medium ease-in</summary>
            public static double EnterAccel = 0.1;
            /// <summary>Often 0; if overshoot feels superfluous set EnterDecel = 0.0</summary>
            public static double EnterDecel = 0.8;

            /// <summary>Snappy ease-out</summary>
            public static double LeaveAccel = 0.0;
            /// <summary>Snappy ease-out</summary>
            public static double LeaveDecel = 0.95;

            /// <summary>Do not play leave animation if another hover declared before it ends (typical)</summary>
            public static bool ComposeOnLeave = true;

            /// <summary>Keep the app's Z-lift above others while hovered/animating</summary>
            public static int HoverLiftZ = 5000;
        }

        /// <summary>
        /// Plain fractions rather than percents: 0.08 is eight percent, and 0.55 is a little over
        /// halfway.
        /// </summary>
        public static class PopBounce
        {
            public static double OvershootPct = 0.08;
            public static double TotalEnterMultiplier = 1.3;
            public static double OvershootAt = 0.55;
            public static double BackEaseAmplitude = 0.2;
        }

        public static class JellyWobble
        {
            // As a percent of the target scale (0.02 = 2% of size). Start subtle and increase in 1% steps until you see a "wobble".
            public static double AmplitudePct = 0.035;
            // The time between  "wobbles".
            public static double PeriodMs     = 420;  // try 380..560
            /// <summary>
            /// The X and Y delays differ by 40 ms (110 against 150), so the two axes do not start
            /// together.
            /// </summary>
            public static double StartDelayMsX = 110;
            public static double StartDelayMsY = 150;
            public static double YAmplitudeScale = 0.6;

            /// <summary>
            /// One SineEase instance is stored here and shared by every reader of this field.
            /// </summary>
            public static System.Windows.Media.Animation.IEasingFunction Ease =
                new System.Windows.Media.Animation.SineEase() { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut };
        }

		public static class GlowPulse
		{
			// Enter/leave durations
			public static double EnterMs = 140;        // ramp-in to highlight
			public static double LeaveMs = 350;        // ramp-out (quicker/slower as you like)

			// Highlight strength
			public static double MaxBlur    = 30.0;     // peak blur radius (px)
			public static double MaxOpacity = 1.0;     // peak opacity (0..1)

			// Easing
			public static double EnterAccel = 0.2;     // ease-in
			public static double EnterDecel = 0.8;
			public static double LeaveAccel = 0.0;     // ease-out
			public static double LeaveDecel = 0.9;

			// Color
			public static System.Windows.Media.Color GlowColor = System.Windows.Media.Colors.White;

			// Keep the effect instance so the Bitmap cache isn't invalidated on first enter
			public static bool KeepEffectAttachedWhenHidden = true;
		}

        /// <summary>
        /// FlipY360 and FlipX360 start with identical values. Each class owns its own fields and
        /// its own SineEase, so changing one leaves the other as it is.
        /// </summary>
        public static class FlipY360
        {
            // Entry
            public static double PeriodMs    = 666;                       // 360° in ~666ms
            public static double StartDelayMs= 0;
            public static bool   Continuous  = false;                     // true = spin while hovered
            public static System.Windows.Media.Animation.IEasingFunction Ease =
                new System.Windows.Media.Animation.SineEase() { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut };
        }
        public static class FlipX360
        {
            // Entry
            public static double PeriodMs    = 666;                       // 360° in ~666ms
            public static double StartDelayMs= 0;
            public static bool   Continuous  = false;                     // true = spin while hovered
            public static System.Windows.Media.Animation.IEasingFunction Ease =
                new System.Windows.Media.Animation.SineEase() { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut };
        }

        /// <summary>
        /// Unlike the flip settings, Ease here may be null and starts as null.
        /// </summary>
        public static class SpinZ
        {
            // Entry
            public static double PeriodMs     = 666;                      // 360° in ~666ms
            public static double StartDelayMs = 0;
            public static bool   Continuous   = false;                    // true = spin while hovered
            public static bool   Reverse      = false;                    // true = counter-clockwise
            public static System.Windows.Media.Animation.IEasingFunction? Ease = null; // null = linear (best for 360° spins)
        }

        public static class Bob
        {
            public static double AmplitudePx = 6;        // vertical travel each way
            public static double PeriodMs     = 820;      // one down+up loop
            /// <summary>
            /// This equals OriginalMagnify.EnterMs (110), in line with the note about letting the
            /// magnify settle; keep the two in step if either changes.
            /// </summary>
            public static double StartDelayMs = 110;      // let the magnify settle first
            public static System.Windows.Media.Animation.IEasingFunction Ease =
                new System.Windows.Media.Animation.SineEase() { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut };
        }

        public static class TiltWobble
        {
            public static double SkewXDeg   = 4;          // wobble around X: appears to rock up/down
            public static double SkewYDeg   = 2.5;        // wobble around Y: appears to rock left/right
            public static double PeriodMs   = 900;
            public static double StartDelayMs = 130;
            public static System.Windows.Media.Animation.IEasingFunction Ease =
                new System.Windows.Media.Animation.SineEase() { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut };
        }

        /// <summary>
        /// The leave duration (220 ms) is nearly twice the enter duration (120 ms), and the enter
        /// easing pair sums to exactly one (0.15 + 0.85).
        /// </summary>
        public static class LiftTranslate
        {
            // Raw Y up from resting position (positive moves up visually in screen coords)
            public static double LiftPx = 10.0;

            // Durations for Enter / Leave
            public static double EnterMs = 120;
            public static double LeaveMs = 220;

            // SmoothStep‐style easing (same AccelRatio/DecelRatio you already use elsewhere):
            public static double EnterAccel = 0.15;
            public static double EnterDecel = 0.85;
            public static double LeaveAccel = 0.0;
            public static double LeaveDecel = 0.9;
        }
    }
}

namespace IWshRuntimeLibrary
{
    /// <summary>
    /// Members are reached through IDispatch by their DispId at run time, so these ids, not the
    /// order of declaration, must match the COM object. TypeIdentifier lets this local declaration
    /// count as the same type as any other declaration of this interface Guid.
    /// </summary>
    [ComImport, Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifier]
    [DefaultMember("FullName")]
    public interface IWshShortcut
    {
        [DispId(0)]
        string FullName
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [DispId(0)]
            get;
        }

        /// <summary>
        /// Both the getter and the setter use DispId 1005 and marshal the path as a BSTR.
        /// </summary>
        [DispId(1005)]
        string TargetPath
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [DispId(1005)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            [DispId(1005)]
            set;
        }

        /// <summary>
        /// Writes the shortcut's current properties back to the .lnk path it was created for.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2001)]
        void Save();
    }

    /// <summary>
    /// The WSH shell object (its class is WshShellClass); only CreateShortcut is called, which
    /// returns an IWshShortcut for the given .lnk path.
    /// </summary>
    [ComImport, Guid("41904400-BE18-11D3-A28B-00104BD35090")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [CoClass(typeof(WshShellClass))]
    public interface WshShell
    {
        /// <summary>
        /// Returns a raw IDispatch object, which a caller casts to IWshShortcut to read or set the
        /// target and save.
        /// </summary>
        [DispId(1002)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object CreateShortcut([In, MarshalAs(UnmanagedType.BStr)] string PathLink);
    }

    /// <summary>
    /// An empty class that only carries the CLSID. Because WshShell names it in CoClass, writing
    /// new WshShell() in C# creates the COM object with this Guid and returns the interface.
    /// </summary>
    [ComImport, Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")]
    public class WshShellClass
    {
    }
}

namespace IconDockWpf
{
    /// <summary>
    /// All three methods take the element and a string-keyed dictionary. When a caller passes the
    /// same dictionary for an element each time, an implementation can keep values from one call to
    /// the next.
    /// </summary>
    public interface ICellAnimationStyle
    {
        string Name { get; }
        void ApplyHover(FrameworkElement element, IDictionary<string, object> tag, bool entering, bool isGridMode, double sizeIncreasePercentage);
        void Lift(FrameworkElement element, IDictionary<string, object> tag);
        void RestoreZ(FrameworkElement element, IDictionary<string, object> tag);
    }
}
