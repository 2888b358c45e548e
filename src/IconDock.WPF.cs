using System;
using IOPath = System.IO.Path;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using IOFile = System.IO.File;

namespace IconDockWpf
{
	public partial class MainWindow : Window
	{
		// The one dock window of this process; static code (the keyboard hook, dialogs) reaches it here.
		public static MainWindow? Instance { get; private set; }

		// Process that started the dock (0 = none); the dock closes when it is gone.
		private int parentProcessId = 0;
		private double screenWidth;
		private double screenHeight;

		public MainWindow()
		{
			InitializeComponent();
			Instance = this;

			// Keep layout rounding off so we can use fractional cell metrics
			this.UseLayoutRounding = false;

			// Ensure F1 works regardless of focused element inside IconDock window
			this.PreviewKeyDown += OnPreviewKeyDown;

			// Bind right-click at the window level so we can avoid opening
			// the main IconDock menu when the user right clicks a tile that
			// has its own ContextMenu.
			this.MouseRightButtonUp += MainWindow_MouseRightButtonUp;
			// Always finish custom dragging cleanly on mouse-up
			this.PreviewMouseLeftButtonUp += OnCustomDragMouseLeftButtonUp;

			this.PreviewMouseLeftButtonDown += OnWindowPreviewMouseLeftButtonDown;

            if (!Fonts.SystemFontFamilies.Any(f => f.Source.Equals(EffectiveFontFamily, StringComparison.InvariantCultureIgnoreCase)))
            {
                LogMessage($"The font '{EffectiveFontFamily}' is not installed.");
            }

            try
            {
                using var currentProcess = Process.GetCurrentProcess();
                try
                {
                    Process parent = ParentProcessUtilities.GetParentProcess(currentProcess.Id);
                    if (parent != null)
                    {
                        parentProcessId = parent.Id;
                    }
                }
                catch (Exception ex)
                {
                    LogMessage($"Error reading parent process: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Error obtaining current process: {ex.Message}");
            }

            string[] args = Environment.GetCommandLineArgs();
			if (args.Length > 1 && !string.IsNullOrWhiteSpace(args[1]))
			{
				string argDir = args[1];
				// A relative argument is resolved under DEFAULT_PATH, not the working directory.
				// With no argument, DEFAULT_PATH itself is used.
				shortcutsFolder = Path.IsPathRooted(argDir)
					? argDir
					: Path.Combine(DEFAULT_PATH, argDir);
			}
			else
			{
				shortcutsFolder = DEFAULT_PATH;
			}

			iniPath = Path.Combine(shortcutsFolder, INI_FILENAME);

			// Optional override file in the parent of the shortcuts folder
			try
			{
				// The override INI sits in the parent of the shortcuts folder. If the folder is a
				// drive root, there is no parent, and the override is disabled.
				var parent = Directory.GetParent(shortcutsFolder);
				overrideIniPath = parent != null ? Path.Combine(parent.FullName, OVERRIDE_INI_FILENAME) : null;
			}
			catch
			{
				overrideIniPath = null;
			}


			LogMessage($"Using INI file at {iniPath}");
			if (!string.IsNullOrEmpty(overrideIniPath))
			{
				LogMessage($"Override INI (if present) expected at {overrideIniPath}");
			}
			// Defaults are seeded first, so keys missing from the INI still have values after
			// LoadConfig.
			foreach (var kv in defaultConfig)
			{
				currentConfig[kv.Key] = kv.Value;
			}

			// A default INI is written before loading, so a first run leaves a complete file on
			// disk for the user to edit. The override file keeps the user's values.
			if (!IOFile.Exists(iniPath))
			{
				SaveConfig(iniPath, skipOverrideWrite: true);
			}

			LoadConfig(iniPath);
			ApplyCellGlowColorFromConfig();
			UpdateCellAnimationActiveFromConfig();

			// AllowsTransparency can only be set before the window is shown, and it requires
			// WindowStyle.None. Both are set here in the constructor.
			WindowStyle = WindowStyle.None;
			ResizeMode = ResizeMode.NoResize;
			AllowsTransparency = true;

			Opacity = GetDouble("windowOpacity");
			Topmost = GetBool("alwaysOnTop");

			screenWidth = SystemParameters.PrimaryScreenWidth;
			screenHeight = SystemParameters.PrimaryScreenHeight;

			double xPercentage = GetDouble("windowHorizontalPosition");
			double widthPercentage = GetDouble("windowWidthPercentage");
			ComputeLeftAndWidthFromPercents(xPercentage, widthPercentage, out double leftPos, out double windowW);
			Left = leftPos;
			Width = windowW;

			// Vertical remains static across right/left and up/down presets
			Top = GetInt("windowVerticalPosition");
			ShowInTaskbar = false;
			Title = GetString("windowTitle");
			// The window starts collapsed. It expands later through the mouse-enter handlers.
			Height = CollapsedHeight;

			Loaded += MainWindow_Loaded;

			MouseEnter += MainWindow_MouseEnter;
			MouseLeave += MainWindow_MouseLeave;

			// Listen for key up to detect shift release and save changes if needed
			KeyUp += MainWindow_KeyUp;

			// If user is holding Shift during double-click, arm the Editable Boundary immediately
			if ((Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)))
			{
				BeginShiftCenterResize();
				MouseLeftButtonUp += OnShiftResizeMouseLeftButtonUp;
				shiftEditableBoundaryArmed = true;
				ApplyShiftEditableBoundaryVisual(true);
			}
		}

        private DependencyObject FindParentWithContextMenu(DependencyObject source)
        {
            while (source != null)
            {
                // The walk climbs the visual tree to the first element that has its own
                // ContextMenu. Null means the click was on the dock background.
                if (source is FrameworkElement element && element.ContextMenu != null)
                    return element;

                source = VisualTreeHelper.GetParent(source);
            }
            return null;
        }
        private void UpdateThreeDColorFromCurrentConfig()
        {
            try
            {
                // If the value is missing, not a string, or not parseable as RGB, or if anything
                // throws, the color falls back to white.
                if (currentConfig.TryGetValue("threeDColor", out var o) &&
                    o is string s &&
                    TryParseRgbStringToColor(s, out var c))
                {
                    SetThreeDColor(c);
                }
                else
                {
                    SetThreeDColor(Colors.White);
                }
            }
            catch
            {
                SetThreeDColor(Colors.White);
            }
        }


        private void MainWindow_MouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Locate the concrete target
            DependencyObject src = e.OriginalSource as DependencyObject;

            // If the right-click landed on (or inside) a tile/link, let THAT element show its menu
            if (FindParentWithContextMenu(src) != null)
                return;

            // Otherwise show our IconDock window's context menu

            if (!e.Handled && contextMenu != null)
            {
                contextMenu.PlacementTarget = this;
                contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
                contextMenu.IsOpen = true;
                e.Handled = true;
            }
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only F1 is handled. The event is left unhandled, so other keys keep their normal
            // routing.
            if (e.Key == Key.F1 && boldEditorItem != null)
            {
                boldEditorItem.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            }
        }

        // The context menu whose PreviewKeyDown already handles F1/F2/F3 (the menu is rebuilt on every refresh).
        private ContextMenu _functionKeysHookedMenu;

        /// <summary>
        /// Keys pressed while the dock menu is open go to the menu, not to the window, so the menu
        /// gets its own handler: F1 opens the editor, F2 toggles Fruit Mode, F3 makes the icon cell square.
        /// </summary>
        private void EnsureFunctionKeyShortcutsHooked()
        {
            if (contextMenu == null || ReferenceEquals(_functionKeysHookedMenu, contextMenu)) return;
            _functionKeysHookedMenu = contextMenu;
            contextMenu.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.F1 && boldEditorItem != null)
                    boldEditorItem.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                else if (e.Key == Key.F2)
                    ToggleFruitMode();
                else if (e.Key == Key.F3)
                    MakeIconCellSquare();
                else
                    return;
                e.Handled = true;
            };
        }

        /// <summary>
        /// Detected when a key is pressed in our iconDock window.
        /// 
        /// Currently the only shortcuts are CTRL LEFT/RIGHT and SHIFT LEFT/RIGHT.
        /// CTRL LEFT/RIGHT moves the window one pixel left or right
        /// SHIFT LEFT/RIGHT does the same BUT modifies the window width
        /// at the same time to keep it centered
        /// </summary>
        /// <param name="sender"> </param>
        /// <param name="e"> </param>
        private void MainWindow_KeyDown(object sender, KeyEventArgs e)
        {
            bool shiftDown = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
            bool ctrlDown = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);

            if (shiftDown)
            {
                if (e.Key == Key.Left || e.Key == Key.Right)
                {
                    // Shift + Left/Right modifies the window width
                    ResizeWindowKeepCenter(e.Key == Key.Right);
                    e.Handled = true;
                    return;
                }
            }

            if (ctrlDown)
            {
                if (e.Key == Key.Left || e.Key == Key.Right)
                {
                    // Ctrl + Left/Right moves the window horizontally
                    MoveWindow(e.Key == Key.Right);
                    e.Handled = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Detected when a key is released in our iconDock window.
        /// 
        /// This is used to Save our config INI settings
        /// </summary>
        /// <param name="sender"> </param>
        /// <param name="e"> </param>
        private void MainWindow_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.LeftShift || e.Key == Key.RightShift ||
                e.Key == Key.LeftCtrl  || e.Key == Key.RightCtrl)
            {
                // Keyboard moves only set configSaveNeeded. The INI is written once, when the
                // modifier is released, not on every arrow press.
                if (configSaveNeeded)
                {
                    SaveConfig(iniPath, false, false);
                    configSaveNeeded = false;
                }
            }
        }

        // Window geometry at the last left press, so the release can tell a move or resize from a click.
        private double _mouseDownStartLeftDip;
        private double _mouseDownStartTopDip;
        private double _mouseDownStartWidthDip;
        private bool _mouseDownTrackingActive;

        /// <summary>
        /// Detected the left button pressed.
        /// 
        /// WINDOW RESIZE MODE:
        /// If SHIFT is pressed then the user has initiated a CENTERED WINDOW RESIZE
        /// of the iconDock window as its being moved.
        /// 
        /// This was implemented because before, there was only the ability to resize
        /// the LEFT side of the window. This was fine but the RIGHT side could not
        /// be resized until the entire window was LEFT-aligned then resized to the right.
        /// That was not intuitive. So, CENTERED RESIZE was implemented.
        /// 
        /// </summary>
        /// <param name="sender"> </param>
        /// <param name="e"> </param>
        private void OnWindowPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The pre-drag geometry is captured on every press, so the mouse-up handler can tell a
            // move or resize from a click.
            _mouseDownStartLeftDip = Left;
            _mouseDownStartTopDip = Top;
            _mouseDownStartWidthDip = Width;
            _mouseDownTrackingActive = true;

            // Shift resize only begins when the press lands on the title border. Elsewhere,
            // Shift+click reaches the underlying element.
            if ((Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)))
            {
                // START CENTERED WINDOW RESIZE
                if (borderTitle != null && IsMouseInsideElement(borderTitle))
                {
                    BeginShiftCenterResize();
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Detected the left button released.
        /// 
        /// CENTERED RESIZE MODE:
        /// A running CENTERED WINDOW RESIZE is finished here.
        /// 
        /// If the window was moved or resized while the button was down,
        /// the new position and width are saved to the INI config settings.
        /// </summary>
        /// <param name="sender"> </param>
        /// <param name="e"> </param>
        private void OnCustomDragMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isShiftResizingWindow)
            {
                EndShiftCenterResize();
            }

            // The 0.5 DIP tolerance ignores sub-pixel jitter, so a plain click does not rewrite
            // the INI.
            bool changed = _mouseDownTrackingActive
                        && (Math.Abs(Left - _mouseDownStartLeftDip) > 0.5
                        || Math.Abs(Top - _mouseDownStartTopDip) > 0.5
                        || Math.Abs(Width - _mouseDownStartWidthDip) > 0.5);

            _mouseDownTrackingActive = false;

            if (changed)
            {
                UpdateWindowConfig();
                SaveConfig(iniPath, false, false);
                configSaveNeeded = false;
            }
        }

        /// <summary>
        /// Handles the <i>Loaded</i> event of the <see cref="MainWindow"/> control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            bool directoryExists = false;
            // This loop retries every 5 seconds until the folder exists or can be created.
            // The wait is asynchronous, so the UI thread keeps handling messages meanwhile.
            // It exits early only when a recorded parent process can no longer be found.
            while (!directoryExists)
            {
                // Check if the shortcuts folder exists
                try
                {
                    if (!Directory.Exists(shortcutsFolder))
                    {
                        LogMessage("Creating shortcuts folder => " + shortcutsFolder);
                        Directory.CreateDirectory(shortcutsFolder);
                    }
                    // If exists, proceed
                    directoryExists = true;
                }
                catch (Exception ex)
                {
                    LogMessage("Error creating directory: " + ex.Message);
                }

                // If directory is still missing -- Retry 5 seconds later
                if (!directoryExists)
                {
                    // We can detect if the parent process is gone
                    // e.g. Desktop Shell HOST to close if needed.
                    if (parentProcessId != 0)
                    {
                        try
                        {
                            // GetProcessById throws when no process has that ID. That exception is
                            // the real "gone" case handled in the catch below.
                            var p = Process.GetProcessById(parentProcessId);
                            if (p == null)
                            {
                                LogMessage("Parent process gone, closing.");
                                Close();
                                return;
                            }
                        }
                        catch
                        {
                            LogMessage("Parent process gone, closing.");
                            Close();
                            return;
                        }
                    }
                    await System.Threading.Tasks.Task.Delay(5000);
                }
            }

            // Setup FileSystemWatchers
            SetupWatchers();

            InitializeWindow();

            // Shift held at start-up armed the centre resize before the title bar existed, so
            // it is begun again on the title bar, which now tracks the mouse.
            if (shiftEditableBoundaryArmed && _isShiftResizingWindow)
            {
                _isShiftResizingWindow = false;
                BeginShiftCenterResize();
            }

            ApplyUncroppedImagePolicy();

			// Initialize accordion state
			InitializeAccordionState();

		}

		// Roll-up holds: while any is set, leaving the window does not roll it up.
		private bool suppressRollUp = false;
		private bool contextMenuOpened = false;
		// A collapse deferred until the pointer really leaves (WIN+SPACE "always roll out" ending).
		private bool pendingCollapse = false;
		// WIN+SPACE held (set by ScheduleApplyWinSpaceState).
		private bool _winSpaceActive = false;
		// Set by a roll-up during WIN+SPACE; the horizontal-range poll waits until the pointer has left the dock's span.
		private bool _winSpaceReentryArmed = false;
		// Set by every collapse; cleared by the next MouseEnter/MouseLeave.
		private bool _reentryGateArmed = false;
		// 100 ms poll started by InitializeWindow.
		private DispatcherTimer pointerPollTimer;

		/// <summary>
		/// Polls what no mouse event reports: with WIN+SPACE "horizontal range" the dock rolls out
		/// while the pointer is within its horizontal span and rolls up when it leaves it; a dock
		/// that rolled up under a pointer that has not moved rolls out again; and a deferred
		/// collapse runs once the pointer is out and no dialog is open.
		/// </summary>
		private void PointerPollTimer_Tick(object sender, EventArgs e)
		{
			if (!_winSpaceActive && !_reentryGateArmed && !pendingCollapse) return;
			try
			{
				if (_winSpaceActive && WinSpaceOptionHorizontalRange)
				{
					if (!GetCursorPos(out CursorPoint pt)) return;
					double x = PointFromScreen(new Point(pt.X, pt.Y)).X;
					if (currentAnimationState == AnimationState.Expanded || currentAnimationState == AnimationState.Expanding)
					{
						// A pointer that never entered sends no MouseLeave, so the poll rolls the dock up.
						if ((x < 0 || x > ActualWidth) && !windowLocked && !IsMouseInsideWindow())
							CollapseWindowNow(animate: true);
						return;
					}
					if (x < 0 || x > ActualWidth)
						_winSpaceReentryArmed = false;
					else if (!_winSpaceReentryArmed)
						ExpandWindowNow(true, false);
				}
				else if (pendingCollapse)
				{
					if (!IsMouseInsideWindow() && _modalDialogDepth == 0)
					{
						pendingCollapse = false;
						if (!windowLocked) CollapseWindowNow(animate: true);
					}
				}
				else if (_reentryGateArmed && currentAnimationState == AnimationState.Collapsed
					&& !suppressRollUp && !windowLocked && IsMouseInsideWindow())
				{
					_reentryGateArmed = false;
					ExpandWindowNow(true, false);
				}
			}
			catch (Exception ex)
			{
				LogMessage("PointerPollTimer_Tick error: " + ex.Message);
			}
		}

		/// <summary>
		/// Handles the <i>MouseEnter</i> event of the <see cref="MainWindow"/> control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="System.Windows.Input.MouseEventArgs"/> instance containing the event data.</param>
		private void MainWindow_MouseEnter(object sender, MouseEventArgs e)
		{
			_winSpaceReentryArmed = false;
			_reentryGateArmed = false;

			Opacity = 1.0;
			BringWindowToFront();

			if (borderTitle != null) borderTitle.Opacity = 1.00;

			TitlebarWaveAnimation();

			// If the cursor returns while the window is collapsing, the collapse is aborted and the
			// expand starts from the current height rather than fighting the running collapse.
			if (!AbortCollapsingAndForceExpandIfNeeded())
			{
				// Suppress any expansions while a WIN+SPACE hold option is active
				if (_winSpaceActive && (WinSpaceOptionHorizontalRange || WinSpaceOptionAlwaysRollout))
					return;

				if (!suppressRollUp && !windowLocked)
				{
					ApplyUncroppedImagePolicy();
					ExpandWindowNow(true, false);
				}

					
			}
		}

        private void MainWindow_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            _reentryGateArmed = false;
            // A) If a collapse was deferred because WE WERE GROWING when mouse-out happened,
            //    execute it NOW (only for real leave, not when moving onto child elements).
            if (pendingCollapse && !IsMouseInsideWindow())
            {
                if(!windowLocked)
                    CollapseWindowNow(animate: true);

                pendingCollapse = false;
                return;
            }

            // B) Ignore WPF child-transition noise: if we are still logically inside the window,
            //    don’t treat this as a real exit (prevents “second -> direct close” wobble)
            if (IsMouseInsideWindow())
                return;

            // Stop any ongoing cell animations when the cursor really leaves the window
            try { ResetAllCellAnimations(); } catch { }

            // C) Policy selection
            if (GetInt("winSpaceOption") == 1)
            {
                if (!windowLocked && !contextMenuOpened && !suppressRollUp)
                {
                    CollapseWindowNow(animate: true);             // direct click-out with std animation
                    // Always re-arm deterministic re-entry while Win+Space active (Option 2 & 3)
                    if (_winSpaceActive)
                        _winSpaceReentryArmed = true;
                }
                return;
            }

            if (_winSpaceActive && WinSpaceOptionAlwaysRollout)
            {
                // Keep the window open; do not collapse on mouse-out
                return;
            }

            if (_winSpaceActive && WinSpaceOptionHorizontalRange)
            {
                if (!windowLocked)
                {
                    CollapseWindowNow(animate: true);
                    _winSpaceReentryArmed = true;             // Arm deterministic re-entry
                }
                return;
            }

            if(_winSpaceActive && WinSpaceOptionOpacity)
            {
                if (!windowLocked && !contextMenuOpened && !suppressRollUp)
                {
                    CollapseWindowNow(animate: true);             // direct click-out with std animation
                    // Always re-arm deterministic re-entry while Win+Space active (Option 2 & 3)
                    if (_winSpaceActive)
                        _winSpaceReentryArmed = true;
                }
                return;
            }


            // D) Normal path (everything else)
            if (!contextMenuOpened && !suppressRollUp && !windowLocked)
            {
                CollapseWindowNow(animate: true);
            }
        }


        /// <summary>
        /// Removes every cached icon image that belongs to the given path.
        /// </summary>
        /// <param name="path"> </param>
        private void InvalidateIconCacheForPath(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            if (_iconImageCache is null || _iconImageCache.Count == 0) return;

            // Cache key format: "{path}|{size}|{saturation}"
            string prefix = path + "|";
            // The matching keys are copied to a list first, because removing entries while
            // enumerating the cache's key collection would fail.
            var toRemove = _iconImageCache.Keys
                .Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (toRemove.Count == 0) return;

            foreach (string key in toRemove) _iconImageCache.Remove(key);
            LogMessage($"Icon cache invalidated for {path}  (removed {toRemove.Count} entr{(toRemove.Count == 1 ? "y" : "ies")}).");
        }
        catch (Exception ex)
        {
            LogMessage("InvalidateIconCacheForPath error: " + ex.Message);
        }
    }


    private FileSystemWatcher iniWatcher;
    private FileSystemWatcher overrideIniWatcher;
    private FileSystemWatcher folderWatcher;
    // Watches the folder that IconDock.lnk points to; _currentRedirectTarget is the folder it is bound to.
    private FileSystemWatcher redirectFolderWatcher;
    private string _currentRedirectTarget = null;

    /// <summary>
    /// Sets up the file system watchers.
    /// 
    /// FileSystemWatchers are used to detect changes to the following:
    /// 1. Our shortcuts directory
    /// 2. Our IconDock.ini
    /// 3. Any IconDock.lnk shortcut for IconDock redirections
    /// </summary>
    private void SetupWatchers()
        {
            // Watch for changes to the INI file
            iniWatcher = new FileSystemWatcher
            {
                Path = Path.GetDirectoryName(iniPath),
                Filter = Path.GetFileName(iniPath),
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.CreationTime
            };

			iniWatcher.Changed += OnIniFileChanged;
            iniWatcher.Created += OnIniFileChanged;
            iniWatcher.Deleted += OnIniFileChanged;
            iniWatcher.Renamed += OnIniFileChanged;
            iniWatcher.EnableRaisingEvents = true;

			// If override INI exists, also watch its folder/filename
			if (!string.IsNullOrEmpty(overrideIniPath))
			{
				try
				{
					var overrideDir = Path.GetDirectoryName(overrideIniPath);
					if (!string.IsNullOrEmpty(overrideDir) && Directory.Exists(overrideDir))
					{
						overrideIniWatcher = new FileSystemWatcher
						{
							Path = overrideDir,
							Filter = Path.GetFileName(overrideIniPath),
							NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.CreationTime
						};
						overrideIniWatcher.Changed += OnIniFileChanged;
						overrideIniWatcher.Created += OnIniFileChanged;
						overrideIniWatcher.Deleted += OnIniFileChanged;
						overrideIniWatcher.Renamed += OnIniFileChanged;
						overrideIniWatcher.EnableRaisingEvents = true;
					}
				}
				catch (Exception ex)
				{
					LogMessage("Could not start override INI watcher: " + ex.Message);
				}
			}


			// Watch for changes in the shortcuts folder
			folderWatcher = new FileSystemWatcher
            {
                Path = shortcutsFolder,
                Filter = "*.*",
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.CreationTime | NotifyFilters.DirectoryName | NotifyFilters.Attributes,
                IncludeSubdirectories = false
            };

			folderWatcher.Changed += OnFolderChanged;
            folderWatcher.Created += OnFolderChanged;
            folderWatcher.Deleted += OnFolderChanged;
            folderWatcher.Renamed += OnFolderChanged;
            folderWatcher.EnableRaisingEvents = true;
            RebindRedirectWatcherIfNeeded();
        }

        /// <summary>
        /// Determines whether the shortcuts folder has been redirected
        /// to another directory via an IconDock.lnk shortcut.
        /// </summary>
        /// <returns> </returns>
        private string GetRedirectTargetFolder()
        {
            try
            {
                string redirectLink = Path.Combine(shortcutsFolder, "IconDock.lnk");
                if (IOFile.Exists(redirectLink))
                {
                    string resolved = ResolveShortcut(redirectLink);
                    if (!string.IsNullOrWhiteSpace(resolved) && Directory.Exists(resolved))
                        return resolved;
                }
            }
            catch (Exception ex)
            {
                LogMessage("GetRedirectTargetFolder error: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Rebind the IconDock.lnk watcher to whatever IconDock.lnk currently points to.
        /// 
        /// In the shortcuts folder, you can place a shortcut named IconDock.lnk
        /// and its target folder will be watched for shortcut activity as well.
        /// </summary>
        private void RebindRedirectWatcherIfNeeded()
        {
            try
            {
                string latest = GetRedirectTargetFolder(); // null if no link or invalid
                // Comparing against the current target, including null against null, means an
                // unchanged or still-absent link keeps the existing watcher instead of rebuilding
                // it.
                if (string.Equals(latest, _currentRedirectTarget, StringComparison.OrdinalIgnoreCase))
                    return; // nothing to do

                // Tear down existing watcher if we had one
                if (redirectFolderWatcher != null)
                {
                    // Each teardown step is guarded on its own, so a failure in one step still
                    // lets the watcher be disposed and dropped.
                    try { redirectFolderWatcher.EnableRaisingEvents = false; } catch { }
                    try
                    {
                        redirectFolderWatcher.Changed -= OnFolderChanged;
                        redirectFolderWatcher.Created -= OnFolderChanged;
                        redirectFolderWatcher.Deleted -= OnFolderChanged;
                        redirectFolderWatcher.Renamed -= OnFolderChanged;
                    }
                    catch { }
                    try { redirectFolderWatcher.Dispose(); } catch { }
                    redirectFolderWatcher = null;
                }

                // The new target is recorded even when it is null. A later call with a valid link
                // then compares as a change and binds a watcher.
                _currentRedirectTarget = latest;

                // Create a new watcher on the new target (if any)
                if (!string.IsNullOrEmpty(latest))
                {
                    redirectFolderWatcher = new FileSystemWatcher
                    {
                        Path = latest,
                        Filter = "*.*",
                        NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.CreationTime | NotifyFilters.DirectoryName | NotifyFilters.Attributes,
                        IncludeSubdirectories = false
                    };
                    redirectFolderWatcher.Changed += OnFolderChanged;
                    redirectFolderWatcher.Created += OnFolderChanged;
                    redirectFolderWatcher.Deleted += OnFolderChanged;
                    redirectFolderWatcher.Renamed += OnFolderChanged;
                    redirectFolderWatcher.EnableRaisingEvents = true;

                    LogMessage("Redirect watcher bound to => " + latest);
                }
                else
                {
                    LogMessage("Redirect watcher unbound (no IconDock.lnk or invalid target).");
                }
            }
            catch (Exception ex)
            {
                LogMessage("RebindRedirectWatcherIfNeeded error: " + ex.Message);
            }
        }

        // Debounce timers (750 ms) and the path of the last watcher event of each kind.
        private DispatcherTimer _iniDebounceTimer;
        private DispatcherTimer _folderDebounceTimer;
        private string _lastIniChangePath;
        private string _lastFolderChangePath;

        /// <summary>
        /// Detected when the IconDock.ini file's timestamp changed.
        /// 
        /// A number of work-arounds related to redirections are in place. 
        /// </summary>
        /// <param name="sender"> </param>
        /// <param name="e"> </param>
        private void OnIniFileChanged(object sender, FileSystemEventArgs e)
        {
			_lastIniChangePath = e?.FullPath;
			// Watcher events arrive on thread-pool threads. The timer work is marshalled to the UI
			// thread because the timers and the window state belong to it.
			Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_iniDebounceTimer == null)
                {
                    _iniDebounceTimer = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(750)   // tweak 250–1000ms as you like
                    };

                    _iniDebounceTimer.Tick += (s, args) =>
                    {
                        _iniDebounceTimer.Stop();

						// The two INI watchers share one timer, so only the path of the last event
						// decides which branch runs. An override edit followed within the debounce
						// window by a base-INI edit is handled as a base change.
						bool changedOverride = !string.IsNullOrEmpty(overrideIniPath)
							&& string.Equals(_lastIniChangePath, overrideIniPath, StringComparison.OrdinalIgnoreCase);

						bool alsoRefreshFromIni = true;

						if (changedOverride)
						{
							// Override path: reload whatever the file says, regardless of delete/update.
							// Deletion naturally falls back to (unprefixed) base settings.
							if (IOFile.Exists(overrideIniPath))
								LogMessage("Override INI file changed (debounced) => reloading configuration and syncing local INI...");
							else
								LogMessage("Override INI file removed (debounced) => falling back to base settings and syncing local INI...");

							try { SynchronizeLocalIniWithOverrideChange(); } catch { }
						}
						else
						{
							// Suppress duplicate refresh if this IconDock.ini event originated from our override sync
							if (DateTime.UtcNow <= _suppressBaseIniChangeUntilUtc)
							{
								LogMessage("INI file change (debounced) originated from override sync => suppressing duplicate refresh.");
								_suppressBaseIniChangeUntilUtc = DateTime.MinValue;
								alsoRefreshFromIni = false;
							}
							else if (IOFile.Exists(iniPath))
							{
								LogMessage("INI file changed (debounced) => reloading configuration...");
							}
							else
							{
								LogMessage("INI file missing (debounced) => re-creating with defaults.");
								// If the file is missing, it is re-created from the current
								// config, and the refresh below then reads it back. The refresh
								// still runs in this case.
								SaveConfig(iniPath, false, false);
							}
						}

						if (alsoRefreshFromIni)
							SafeRefreshWindow(true);

					};
                }

                // Restart the debounce window on each event
                _iniDebounceTimer.Stop();
                _iniDebounceTimer.Start();
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Detected when a file or folder in our shortcuts folder changed.
        /// </summary>
        /// <param name="sender"> </param>
        /// <param name="e"> </param>
        private void OnFolderChanged(object sender, FileSystemEventArgs e)
        {
			Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // For a rename, this records the new path. The folder tick later compares only
                    // the file name against the INI name.
                    if (e is RenamedEventArgs ren) _lastFolderChangePath = ren.FullPath;
                    else _lastFolderChangePath = e.FullPath;
                }
                catch { }

                // Invalidate cached icon(s) for the changed target (if any)
                try
                {
                    // Both the old and new names are invalidated on a rename, so no cached icon is
                    // left under either path.
                    if (e is RenamedEventArgs ren)
                    {
                        InvalidateIconCacheForPath(ren.OldFullPath);
                        InvalidateIconCacheForPath(ren.FullPath);
                    }
                    else
                    {
                        InvalidateIconCacheForPath(e.FullPath);
                    }
                }
                catch (Exception ex)
                {
                    LogMessage("FolderChanged invalidation error: " + ex.Message);
                }


                // If the redirect link was added/renamed, we might need to rebind.
                try
                {
                    string redirectLinkPath = Path.Combine(shortcutsFolder, "IconDock.lnk");
                    // A rename counts as touching the link if either its old name or its new name
                    // is IconDock.lnk. This covers the link being added and removed by rename.
                    bool touchesRedirect = (e is not RenamedEventArgs ren)
                        ? string.Equals(e.FullPath, redirectLinkPath, StringComparison.OrdinalIgnoreCase)
                        : (string.Equals(ren.OldFullPath, redirectLinkPath, StringComparison.OrdinalIgnoreCase) || string.Equals(ren.FullPath, redirectLinkPath, StringComparison.OrdinalIgnoreCase));

                    if (touchesRedirect)
                    {
                        LogMessage("IconDock.lnk changed => rebind redirect watcher and refresh");
                        RebindRedirectWatcherIfNeeded();
                    }
                }
                catch { }

                if (_folderDebounceTimer == null)
                {
                    _folderDebounceTimer = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(750) // tweak 300–1000ms to taste
                    };

                    _folderDebounceTimer.Tick += (s, args) =>
                    {
                        _folderDebounceTimer.Stop();

                        // Skip the noisy folder event if the only thing that changed was IconDock.ini
                        string name = null;
                        try { name = Path.GetFileName(_lastFolderChangePath ?? ""); }
                        catch { name = null; }

                        // Both the INI watcher and this folder watcher see IconDock.ini, since the
                        // INI lives in the shortcuts folder. This check stops one write from
                        // triggering two refreshes. It looks only at the last event's name,
                        // though, so a real shortcut change followed within 750 ms by an INI write
                        // is skipped here.
                        if (!string.IsNullOrEmpty(name) &&
                            string.Equals(name, INI_FILENAME, StringComparison.OrdinalIgnoreCase))
                        {
                            LogMessage("Shortcuts folder change (debounced) was IconDock.ini => skipping duplicate RefreshWindow.");
                            return;
                        }

                        LogMessage("Shortcuts folder changed (debounced) => RefreshWindow(false)");
                        SafeRefreshWindow(false);
                    };
                }

                // Restart debounce window on every folder event
                _folderDebounceTimer.Stop();
                _folderDebounceTimer.Start();
            }), DispatcherPriority.Background);
        }

        // Until then, an IconDock.ini change is our own override sync and does not refresh again.
        private DateTime _suppressBaseIniChangeUntilUtc = DateTime.MinValue;

        /// <summary>
        /// Synchronize IconDock.ini (local) with the override INI (overriding settings)
        /// ensuring that when the overriding settings are removed, the local settings are immediately
        /// used. 
        /// </summary>
        private void SynchronizeLocalIniWithOverrideChange()
        {
            // Suppress the next IconDock.ini change event triggered by our save/touch
            _suppressBaseIniChangeUntilUtc = DateTime.UtcNow.AddMilliseconds(1250);
            // Reader and Computed Settings
            try
            {
                // Reload the latest settings
                LoadConfig(iniPath);
            }
            catch (Exception ex)
            {
                LogMessage("SyncAfterOverride: reload failed => " + ex.Message);
            }

            // Normalized writer outputting to the INI file
            try
            {
                // The save writes the merged in-memory config back to the local INI, so the local
                // file reflects the override's latest state, or the base values once the override
                // is gone.
                SaveConfig(iniPath, skipOverrideWrite: true);
            }
            catch (Exception ex)
            {
                LogMessage("SyncAfterOverride: save failed => " + ex.Message);
            }

            // Ensure base ini has a fresh timestamp (newer than any stale override)
            try
            {
                if (IOFile.Exists(iniPath))
                {
                    // The new timestamp is the later of now and the override's write time, plus 1
                    // ms. For example, if the override says 12:00:00.500 and the clock says
                    // 12:00:00.200, the local file gets 12:00:00.501, so it is strictly newer than
                    // the override.
                    DateTime now = DateTime.UtcNow;

                    // If override exists, ensure base is strictly newer (in case file systems round times)
                    try
                    {
                        if (!string.IsNullOrEmpty(overrideIniPath) && IOFile.Exists(overrideIniPath))
                        {
                            var overrideTime = IOFile.GetLastWriteTimeUtc(overrideIniPath);
                            if (overrideTime > now) now = overrideTime;
                        }
                    }
                    catch { /* best effort */ }

                    // Add a tiny bump to ensure our base file is later than the override
                    now = now.AddMilliseconds(1);

                    IOFile.SetLastWriteTimeUtc(iniPath, now);

                    var localTime = IOFile.GetLastWriteTime(iniPath);
                    LogMessage($"SyncAfterOverride: touched IconDock.ini => {localTime:yyyy-MM-dd HH:mm:ss}");
                }
            }
            catch (Exception ex)
            {
                LogMessage("SyncAfterOverride: touch failed => " + ex.Message);
            }
        }

        private bool _refreshInProgress = false;
        private bool _refreshQueued = false;
        private bool _refreshQueuedFromIni = false;

        /// <summary>
        /// We never want up to be more than one refresh in progress at once.
        /// N files being dropped or multi-file recursive writes to json,
        /// xml, and other weird types, are all safely multiplexed -
        /// in addition to the windows INI change and SHORTCUTS folder changes.
        /// 
        /// </summary>
        /// <param name="fromIni"> </param>
        private void SafeRefreshWindow(bool fromIni)
        {
            // Coalesces refreshes: a call that arrives while one is running only sets the queue
            // flags, so at most one extra pass runs afterwards. The queued pass keeps fromIni true
            // if any of the merged calls asked for it, because the flags are OR-ed together.
            if (_refreshInProgress)
            {
                _refreshQueued = true;
                _refreshQueuedFromIni |= fromIni;
                return;
            }

            _refreshInProgress = true;
            try
            {
                RefreshWindow(fromIni);
                // Reapply after full rebuild (which sets icons + glow + margins)
                ApplyUncroppedImagePolicy();
            }
            finally
            {
                // The in-progress flag is cleared before the queued pass starts. Otherwise the
                // recursive call would see the flag still set, queue itself again, and return
                // without refreshing.
                _refreshInProgress = false;

                // If more events arrived while we were refreshing, run once more.
                if (_refreshQueued)
                {
                    _refreshQueued = false;
                    // The queued values are copied and reset before recursing, so events that
                    // arrive during the next pass queue a new round rather than being lost.
                    bool nextFromIni = _refreshQueuedFromIni;
                    _refreshQueuedFromIni = false;
                    SafeRefreshWindow(nextFromIni);
                }
            }
        }
    }
}
