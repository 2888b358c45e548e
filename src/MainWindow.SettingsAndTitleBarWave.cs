using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;
using Color = System.Windows.Media.Color;
using Rectangle = System.Windows.Shapes.Rectangle;
using Brushes = System.Windows.Media.Brushes;

namespace IconDockWpf
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        int iconDockEditProcessId = 0;  // ID of IconDock-Edit

        // ——— Settings fields (wave animation) ———
        // Height of the wave band in percent of the title bar.
        private int waveBandHeightPercent = 40;
        private Storyboard currentStoryboard;
        private bool waveInProgress = false;

        // Wave frozen on the title bar while a right-click menu is open: the sampled point and
        // the gradient colours painted for it.
        private double frozenWaveU;
        private double frozenWaveV;
        private Color frozenWaveLeft;
        private Color frozenWaveRight;
        private bool frozenWavePointValid = false;
        // No wave runs until then (set while menu items are being clicked).
        private DateTime titlebarInteractionFreezeUntilUtc = DateTime.MinValue;

        private const string INI_FILENAME = "IconDock.ini";

        // Optional override ini (next to EXE or in Shortcuts path; we search similar to main ini)
        private const string OVERRIDE_INI_FILENAME = "IconDock-Override.ini";

        // INI key that the Title Bar Opacity menu also writes, for the opacity during WIN+SPACE.
        private const string keyWinSpaceOpacity = "winSpaceOpacity";

        private ContextMenu? contextMenu;

        private readonly Dictionary<string, object> currentConfig = new Dictionary<string, object>();
        private readonly string iniPath;
        // Path to alternate override settings file (optional; searched in same places)
        private readonly string overrideIniPath;
        private Grid? titleBarGrid;
        private Process? iconDockEditProcess;
        // An editor window owned by this process; while it is shown the dock's menu stays closed over it.
        private Window? iconDockEditorWindow;

        private readonly Dictionary<string, object> defaultConfig = new Dictionary<string, object>
        {
            { "windowTitle", "IconDock" },
            { "alwaysOnTop", 0 },
            { "winSpaceOption", 1 },
            { "gridColumns", 6 },
            { "listModeRowHeight", 32 },
            { "windowOpacity", 1.0 },
            { "titlebarBorderThickness", 1.0 },
            { "titlebarBorderRadius", "6,6,6,6" },
            { "titlebarFont", GLOBAL_FONT_FAMILY + " [Regular]" },
            { "titlebarFontSize", 14 },
            // Title bar height in DIP; positive shows the underline, negative hides it.
            { "titleHeight", 24 },
            { "titlebarIconPath", "" },
            { "titlebarOnTop", 1 },
            { "titlebarWaveOpacity", 0.5 },
            // Seconds; the sign is the direction (negative = horizontal).
            { "titlebarWaveSpeed", "-2" },
            { "titleBackgroundColor", "45,45,48" },
            { "titlebarBorderColor", "70,70,74" },
            { "titlebarWaveColor", "0,120,215" },
            { "titlebarTextColor", "255,255,255" },
            { "windowSeperation", 2 },
            { "windowOvershoot", 0 },
            // Fractions of the monitor width; the window starts centred at the top of the primary
            // monitor.
            { "windowWidthPercentage", 0.2 },
            { "windowHorizontalPosition", 0.4 },
            { "windowVerticalPosition", 0 },
            { "backgroundOpacity", 1.0 },
            { "backgroundColor", "32,32,32" },
            { "borderColor", "70,70,74" },
            { "borderThickness", 1.0 },
            { "borderRadius", "6,6,6,6" },
            { "rollAnimationEasing", "BackEase" },
            { "rolloutSpeed", 0.5 },
            { "rollupSpeed", 0.5 },
            { "windowLockedColor", "0,120,215" },
            { "dotColor", "255,200,0" },
            { "iconSaturation", "1" },
            { "iconTextColor", "255,255,255" },
            { "iconTextBackground", "0,0,0" },
            { "iconTextBackgroundOpacity", 0.0 },
            { "iconSizePercentage", "0.6" },
            { "iconSizeIncreasePercentage", "0.33" },
            { "iconTextFont", GLOBAL_FONT_FAMILY + " [Regular]" },
            { "iconTextFontSize", 11 },
            // 1 or more is DIP; below 1 is a fraction of the icon size.
            { "cellPaddingTop", 4.0 },
            { "cellPaddingMiddle", 2.0 },
            { "cellPaddingBottom", 4.0 },
            { "cellBackgroundColor", "48,48,48" },
            { "cellBackgroundOpacity", 0.0 },
            { "cellCornerRadius", "0,0,0,0" },
            { "cellMargins", "1,1,1,1" },
            { "cellAnimationModes", "ORIGINAL_MAGNIFY" },
            { "cellGlowColor", "255,255,255" },
            { "overlayOpacity", 0.2 },
            { "overlayColor", "255,255,255" },
            { "gridLineColor", "70,70,74" },
            { "gridLineThickness", 0.0 },
            { "rippleColor", "255,255,255" },
            { "rippleOpacity", 0.5 },
            { "separatorFont", GLOBAL_FONT_FAMILY + " [Regular]" },
            { "separatorFontSize", 11 },
            { "separatorTextColor", "255,255,255" },
            { "separatorBackgroundColor", "70,70,74" },
            { "separatorMargins", "0,0,0,0" },
            { "separatorRadius", "4,4,4,4" },
            { "separatorThickness", 1.0 },
            { "explorerProgram", "Explorer.exe" },
            { "clickMode", 2 },
            { "slideIconsWithWindow", 0 },
            { "rowJustification", 1 },
            { "threeDEffects", "" },
            { "threeDColor", "255,255,255" },
            { "fruitMode", 0 },
            // Read only by the Icon Size menu; not loaded from or saved to the INI.
            { "gridTextOutsideCell", 0 },
            { "gridTextExtraPixels", 0.0 }
        };
        private static readonly string APP_TITLE = "IconDock v" + GetAppMajorMinorVersion();
        private static readonly string ICONDOCK_EDIT_PATH = @"Assets\BUILD-IconDockEdit\IconDock-Edit.exe";

        /// <summary>
        /// Adds a single MenuItem to the context menu.
        /// </summary>
        private void AddMenuItem(string header, RoutedEventHandler click,
            bool isCheckable = false, bool isChecked = false)
        {
            var menuItem = new MenuItem
            {
                Header = header,
                IsCheckable = isCheckable,
                IsChecked = isChecked
            };
            if (click != null)
            {
                menuItem.Click += click;
            }

            contextMenu.Items.Add(menuItem);
        }

        private void LaunchIconDockEditor()
        {
            // Prevent multiple instances of IconDockEdit.
            if (TryActivateOwnedEditor())
                return;

            // Determine whether shift is currently held on the MainWindow keyboard.
            bool shiftHeld = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);

            // Default editor path from constant, under the program's own folder
            string editorPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ICONDOCK_EDIT_PATH);

            // If the user is holding SHIFT, we look for "IconDock-Edit2.exe" in the editor's folder
            if (shiftHeld && !string.IsNullOrEmpty(editorPath))
            {
                try
                {
                    string baseDir;
                    // GetDirectoryName gives the editor's "Assets\BUILD-IconDockEdit" folder under
                    // the program's folder. The alternate exe is looked for in that same folder.
                    try { baseDir = Path.GetDirectoryName(editorPath); } catch { baseDir = ""; }
                    if (string.IsNullOrEmpty(baseDir))
                        baseDir = AppDomain.CurrentDomain.BaseDirectory;

                    editorPath = Path.Combine(baseDir, "IconDock-Edit2.exe");
                }
                catch
                {
                    // If something goes wrong reading paths, we just keep the default editorPath.
                }
            }

            // Validate that the chosen editor exists
            if (!File.Exists(editorPath))
            {
                string editorName = Path.GetFileName(editorPath);
                LogMessage($"{editorName} not found at: {editorPath}");
                MessageBox.Show(
                    $"{editorName} was not found.\nExpected at:\n{editorPath}",
                    "IconDock", MessageBoxButton.OK, MessageBoxImage.Warning
                );
                return;
            }

            // Resolve absolute paths to ensure the editor receives valid files
            ResolveEditorIniPaths(out var baseIniAbs, out var overrideIniAbs);
            // Each file is passed only if it exists, so the editor may get just the override file.
            bool baseExists = !string.IsNullOrEmpty(baseIniAbs) && File.Exists(baseIniAbs);
            bool overrideExists = !string.IsNullOrEmpty(overrideIniAbs) && File.Exists(overrideIniAbs);

            // Build argument list: quote each path; append show switch last
            var parts = new List<string>(2);
            if (baseExists) parts.Add($"\"{baseIniAbs}\"");
            if (overrideExists) parts.Add($"\"{overrideIniAbs}\"");

            // Launching with no ini arguments is refused. The editor needs at least one settings
            // file to edit.
            if (parts.Count == 0)
            {
                LogMessage($"IconDock-Edit launch aborted: neither INI file was found near {shortcutsFolder}");
                MessageBox.Show(
                    "IconDock-Edit could not find either INI file.\n\n" +
                    $"Searched for:\n{(baseIniAbs ?? "(null)")}\n{(overrideIniAbs ?? "(null)")}",
                    "IconDock", MessageBoxButton.OK, MessageBoxImage.Warning
                );
                return;
            }

            // The show switch always comes after the quoted ini paths. Since parts is non-empty
            // here, the else branch cannot run.
            string argsString = string.Join(" ", parts);
            if (!string.IsNullOrEmpty(argsString))
                argsString += " -SHOW=windowTitle";
            else
                argsString = "-SHOW=windowTitle";

            // Ensure the working directory is the EXE's own folder so ini:"Filename.ini" resolves correctly
            string workDir;
            try
            {
                workDir = Path.GetDirectoryName(editorPath);
            }
            catch
            {
                workDir = "";
            }
            // The base directory is used only when editorPath has no folder part.
            if (string.IsNullOrEmpty(workDir))
                workDir = AppDomain.CurrentDomain.BaseDirectory;

            LogMessage($"Launching {Path.GetFileName(editorPath)}");
            LogMessage($"  Editor Path: {editorPath}");
            LogMessage($"  Working Dir: {workDir}");
            LogMessage($"  Args: {argsString}");
            LogMessage($"  Exists?  baseIni={baseExists}  overrideIni={overrideExists}");

            var psi = new ProcessStartInfo
            {
                FileName = editorPath,
                Arguments = argsString,
                UseShellExecute = true,
                WorkingDirectory = workDir
            };

            try
            {
                // With UseShellExecute, Process.Start can return null without throwing. -1 then
                // marks a launch whose process is unknown, which differs from 0, meaning never
                // launched.
                iconDockEditProcess = Process.Start(psi); // Returns Process or null
                if (iconDockEditProcess != null)
                {
                    iconDockEditProcessId = iconDockEditProcess.Id;
                }
                else
                {
                    iconDockEditProcessId = -1;
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Failed to launch {Path.GetFileName(editorPath)}: {ex.Message}");
                MessageBox.Show(
                    $"Failed to launch {Path.GetFileName(editorPath)}:\n{ex.Message}",
                    "IconDock", MessageBoxButton.OK, MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// Brings an editor this dock started (or owns) to the front. False when none is running,
        /// so the caller starts one.
        /// </summary>
        private bool TryActivateOwnedEditor()
        {
            if (iconDockEditorWindow != null && iconDockEditorWindow.IsLoaded)
            {
                iconDockEditorWindow.Show();
                iconDockEditorWindow.Activate();
                return true;
            }
            if (iconDockEditProcess == null) return false;
            try
            {
                iconDockEditProcess.Refresh();
                if (!iconDockEditProcess.HasExited)
                {
                    IntPtr h = iconDockEditProcess.MainWindowHandle;
                    if (h != IntPtr.Zero)
                    {
                        if (IsIconic(h)) ShowWindow(h, SW_RESTORE);
                        SetForegroundWindow(h);
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogMessage("TryActivateOwnedEditor error: " + ex.Message);
            }
            iconDockEditProcess.Dispose();
            iconDockEditProcess = null;
            iconDockEditProcessId = 0;
            return false;
        }

        private void ResolveEditorIniPaths(out string baseIniAbs, out string overrideIniAbs)
        {
            // Prefer the already-discovered absolute ini path.
            string iniAbs = iniPath;

            // If not present, also check TOOLS near the shortcuts folder (parent/TOOLS) and the shortcutsFolder itself.
            try
            {
                // Fallback order when the discovered ini is missing: parent\TOOLS, then the parent
                // folder, then the shortcuts folder. If none exists, iniAbs keeps the original
                // path, so the caller must still check File.Exists.
                if (!File.Exists(iniAbs))
                {
                    string? parentOfShortcuts = null;
                    try { parentOfShortcuts = Directory.GetParent(shortcutsFolder)?.FullName; } catch { parentOfShortcuts = null; }

                    // With no parent (for example a drive root), none of the fallbacks are tried,
                    // not even the shortcuts folder.
                    if (!string.IsNullOrEmpty(parentOfShortcuts))
                    {
                        string toolsIni = Path.Combine(parentOfShortcuts, "TOOLS", INI_FILENAME);
                        string parentIni = Path.Combine(parentOfShortcuts, INI_FILENAME);
                        if (File.Exists(toolsIni)) { iniAbs = toolsIni; }
                        else if (File.Exists(parentIni)) { iniAbs = parentIni; }
                        else
                        {
                            string shortcutsIni = Path.Combine(shortcutsFolder, INI_FILENAME);
                            if (File.Exists(shortcutsIni)) { iniAbs = shortcutsIni; }
                        }
                    }
                }
            }
            catch { /* ignore—we will still pass absolute path; editor can fall back to filename */ }

            // Now resolve optional override ini near the parent of Shortcuts or in the shortcutsFolder
            string overrideAbs = overrideIniPath;
            try
            {
                string? parentOfShortcuts = null;
                try { parentOfShortcuts = Directory.GetParent(shortcutsFolder)?.FullName; } catch { parentOfShortcuts = null; }

                // The override search runs only when no override path is set, or when it is
                // missing and a parent of the shortcuts folder exists; the parent candidate is
                // tried before the shortcuts folder itself.
                if (string.IsNullOrEmpty(overrideAbs) || (!File.Exists(overrideAbs) && !string.IsNullOrEmpty(parentOfShortcuts)))
                {
                    // first candidate: parent of shortcuts
                    string parentCandidate = Path.Combine(parentOfShortcuts ?? "", OVERRIDE_INI_FILENAME);
                    if (File.Exists(parentCandidate)) { overrideAbs = parentCandidate; }
                    else
                    {
                        string shortcutsCandidate = Path.Combine(shortcutsFolder, OVERRIDE_INI_FILENAME);
                        if (File.Exists(shortcutsCandidate)) { overrideAbs = shortcutsCandidate; }
                    }
                }
            }
            catch { /* ignore */ }

            // Normalize to absolute
            try { baseIniAbs = Path.GetFullPath(iniAbs); } catch { baseIniAbs = iniAbs; }
            // GetFullPath throws on null or invalid paths, so the raw value is kept instead; the
            // result may therefore be null or relative.
            try { overrideIniAbs = Path.GetFullPath(overrideAbs); } catch { overrideIniAbs = overrideAbs; }
        }
        /// <summary>
        /// Recursively populates a menu (or submenu) with folders and .ini files.
        /// Folders appear at the top; .ini files after a divider if folders exist.
        /// Only folders that (recursively) contain at least one .ini are included.
        /// </summary>
        private void PopulatePresetsMenu(MenuItem targetMenu, string folderPath)
        {
            try
            {
                // Clearing first makes repeated population idempotent when the menu is rebuilt.
                targetMenu.Items.Clear();

                string[] subDirs = Array.Empty<string>();
                string[] iniFiles = Array.Empty<string>();

                // Unreadable folders count as empty instead of failing the whole menu.
                try { subDirs = Directory.GetDirectories(folderPath); } catch { }
                try { iniFiles = Directory.GetFiles(folderPath, "*.ini", SearchOption.TopDirectoryOnly); } catch { }

                // Sort each group alphabetically (case-insensitive)
                Array.Sort(subDirs, StringComparer.CurrentCultureIgnoreCase);
                Array.Sort(iniFiles, StringComparer.CurrentCultureIgnoreCase);

                bool addedSubmenus = false;

                // 1) Add folders that (recursively) have at least one .ini
                foreach (var dir in subDirs)
                {
                    // This prunes folders with no .ini anywhere below them. The submenu is still
                    // attached only if recursion added items, because a nested folder that fails
                    // to enumerate can still come back empty.
                    if (!FolderContainsIni(dir))
                        continue; // skip empty branches

                    var submenu = new MenuItem
                    {
                        Header = new TextBlock
                        {
                            Text = Path.GetFileName(dir),
                            FontWeight = FontWeights.Bold
                        }
                    };

                    PopulatePresetsMenu(submenu, dir);

                    // Only attach if something got added
                    if (submenu.Items.Count > 0)
                    {
                        targetMenu.Items.Add(submenu);
                        addedSubmenus = true;
                    }
                }

                // 2) Add a single divider if both groups exist
                if (addedSubmenus && iniFiles.Length > 0)
                    targetMenu.Items.Add(new Separator());

                // 3) Add .ini files (normal weight)
                foreach (var iniFile in iniFiles)
                {
                    var fileName = Path.GetFileNameWithoutExtension(iniFile);
                    var fileItem = new MenuItem
                    {
                        Header = fileName,
                        FontWeight = FontWeights.Normal
                    };

                    fileItem.Click += (s, e) =>
                    {

                        // Order matters here. The preset is loaded into the config, the derived
                        // cell-animation state is refreshed, and window values are folded back in
                        // before the result is saved over the main ini. The preset file itself is
                        // never written.
                        LoadConfig(iniFile);                // Load selected preset
                        UpdateCellAnimationActiveFromConfig();   // Refresh cell animation state
                        UpdateCurrentConfigFromWindow();    // Apply to window
                        SaveConfig(iniPath);                // Save to default ini
                    };


                    targetMenu.Items.Add(fileItem);
                }
            }
            catch (Exception ex)
            {
                // On failure the partly built level is replaced by a single disabled item that
                // shows the error.
                targetMenu.Items.Clear();
                targetMenu.Items.Add(new MenuItem { Header = $"Error loading presets: {ex.Message}", IsEnabled = false });
            }
        }

        /// <summary>
        /// True if the folder contains at least one .ini at this level or somewhere beneath it.
        /// </summary>
        private bool FolderContainsIni(string path)
        {
            try
            {
                // Any() stops at the first match, but the recursive scan still runs again for each
                // nesting level as the menu recurses.
                return Directory.EnumerateFiles(path, "*.ini", SearchOption.AllDirectories).Any();
            }
            catch
            {
                // Access errors anywhere in the subtree hide the whole folder.
                return false;
            }
        }

        private void TitlebarWaveAnimation()
        {
            // A new wave cancels a running one. Its Completed handler does not fire on Stop, so
            // CleanupWaveAnimation removes the old canvas here.
            if (waveInProgress && currentStoryboard != null)
            {
                currentStoryboard.Stop();
                CleanupWaveAnimation();
            }
            // waveBandHeightPercent is the wave band height as a percentage of the title border height; 0
            // disables the wave.
            if (waveBandHeightPercent == 0)
                return;
            // The wave stays still while it is frozen under a menu or menu items are clicked.
            if (frozenWavePointValid || DateTime.UtcNow < titlebarInteractionFreezeUntilUtc)
                return;

            if (borderTitle != null)
            {
                // The sign of titlebarWaveSpeed selects the direction (positive is vertical,
                // negative is horizontal), and its magnitude is the duration in seconds. For
                // example, -2.5 gives a 2.5 s left-to-right sweep.
                double waveSpeed = GetDouble("titlebarWaveSpeed");
                if (Math.Abs(waveSpeed) <= 0.0)
                    return;

                bool waveIsVertical = waveSpeed > 0;
                double duration = Math.Abs(waveSpeed);
                if (duration <= 0)
                    duration = 1.0;

                // This is set before the canvas is added, so a re-entrant call finds the flag and
                // storyboard consistent only after Begin below.
                waveInProgress = true;

                // Use a Canvas instead of a Grid so we can clip to the inside of the border.
                Canvas waveCanvas = new()
                {
                    ClipToBounds = true,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch
                };

                Grid.SetRow(waveCanvas, 0);
                Grid.SetColumn(waveCanvas, 0);
                Grid.SetColumnSpan(waveCanvas, 3);
                titleBarGrid.Children.Add(waveCanvas);
                // A negative Z-index keeps the wave behind the title bar content in the same grid
                // cell.
                Panel.SetZIndex(waveCanvas, -1);

                // Re-clip whenever the size or corner radius changes
                waveCanvas.SizeChanged += (s, e) => ApplyTitlebarWaveClip(waveCanvas);
                ApplyTitlebarWaveClip(waveCanvas);

                // Get the dimensions of the Grid within the Border
                double gridActualWidth = titleBarGrid.ActualWidth;
                double titleBorderActualHeight = borderTitle.ActualHeight;
                // For example, a 30 px border with waveBandHeightPercent 40 gives a 12 px band.
                double waveBandHeight = titleBorderActualHeight * waveBandHeightPercent / 100;

                double opacity = GetDouble("titlebarWaveOpacity");
                if (opacity < 0.0) opacity = 0.0;
                if (opacity > 1.0) opacity = 1.0;

                // The background color is used at alpha 0 so that the gradient ends fade into the
                // bar color without dark fringes.
                Color transparentBackgroundColor =
                    Color.FromArgb(0,
                        ParseColorString(GetString("titleBackgroundColor")).R,
                        ParseColorString(GetString("titleBackgroundColor")).G,
                        ParseColorString(GetString("titleBackgroundColor")).B);

                LinearGradientBrush gradientBrush = new()
                {
                    MappingMode = BrushMappingMode.RelativeToBoundingBox
                };
                // For the vertical sweep the gradient runs top to bottom; for the horizontal one,
                // left to right. The peak color sits at 0.9, so the band's leading edge is
                // brightest.
                if (waveIsVertical)
                {
                    gradientBrush.StartPoint = new System.Windows.Point(0, 0); // Top
                    gradientBrush.EndPoint = new System.Windows.Point(0, 1);   // Bottom
                }
                else
                {
                    gradientBrush.StartPoint = new System.Windows.Point(0, 0); // Left
                    gradientBrush.EndPoint = new System.Windows.Point(1, 0);   // Right
                }
                gradientBrush.GradientStops.Add(new GradientStop(transparentBackgroundColor, 0.0));
                gradientBrush.GradientStops.Add(new GradientStop(ParseColorString(GetString("titlebarWaveColor")), 0.9));
                gradientBrush.GradientStops.Add(new GradientStop(transparentBackgroundColor, 1.0));

                Rectangle waveRect = new()
                {
                    Opacity = opacity,
                    Fill = gradientBrush
                };

                RenderOptions.SetEdgeMode(waveRect, EdgeMode.Aliased);            
                Thickness titleBorderThickness = borderTitle.BorderThickness;

                DoubleAnimation waveAnimation;
                if (waveIsVertical)
                {
                    // Vertical wave inside the border
                    waveRect.Width = gridActualWidth + 2;
                    waveRect.Height = waveBandHeight + 2;

                    double borderInsideTop = titleBorderThickness.Top;
                    double borderInsideBottom = titleBorderActualHeight - titleBorderThickness.Bottom;

                    // Start just above the inside top of the border, end at its inside bottom
                    var fromTop = borderInsideTop - waveRect.Height;
                    var toTop = borderInsideBottom;

                    Canvas.SetLeft(waveRect, -1);
                    Canvas.SetTop(waveRect, fromTop);

                    waveAnimation = new DoubleAnimation()
                    {
                        From = fromTop,
                        To = toTop,
                        Duration = TimeSpan.FromSeconds(duration),
                        FillBehavior = FillBehavior.Stop
                    };
                    Storyboard.SetTargetProperty(waveAnimation, new System.Windows.PropertyPath("(Canvas.Top)"));
                }
                else
                {
                    // Horizontal wave inside the border
                    waveRect.Width = gridActualWidth + 2;
                    waveRect.Height = waveBandHeight;

                    // The corner radius is taken as twice the titlebarBorderThickness setting. top
                    // centres the band in the remaining height plus 1 px.
                    double titleCornerRadius = GetDouble("titlebarBorderThickness") * 2;
                    double top = (titleBorderActualHeight - titleCornerRadius - waveBandHeight) / 2 + 1;

                    Canvas.SetLeft(waveRect, -gridActualWidth - 1);
                    Canvas.SetTop(waveRect, top);

                    // The band runs from fully off the left edge to just past the right edge.
                    // FillBehavior.Stop releases Canvas.Left after completion.
                    waveAnimation = new DoubleAnimation()
                    {
                        From = -gridActualWidth - 1,
                        To = titleBarGrid.ActualWidth,
                        Duration = TimeSpan.FromSeconds(duration),
                        FillBehavior = FillBehavior.Stop
                    };
                    Storyboard.SetTargetProperty(waveAnimation, new System.Windows.PropertyPath("(Canvas.Left)"));
                }

                waveCanvas.Children.Add(waveRect);

                // Completion clears the state and removes the canvas, so finished waves do not
                // accumulate in the grid.
                waveAnimation.Completed += (s, e) =>
                {
                    CleanupWaveAnimation();
                    titleBarGrid.Children.Remove(waveCanvas);
                };

                Storyboard.SetTarget(waveAnimation, waveRect);
                currentStoryboard = new Storyboard();
                currentStoryboard.Children.Add(waveAnimation);
                currentStoryboard.Begin();
            }
        }

        // Same gate as TitlebarWaveAnimation: a band height, a speed and a visible opacity.
        private bool titlebarWaveEnabled => waveBandHeightPercent != 0 && GetDouble("titlebarWaveSpeed") != 0 && GetDouble("titlebarWaveOpacity") > 0;

        // One colour period of the frozen gradient: the title bar's width.
        private double wavePixelPeriod => borderTitle?.ActualWidth ?? 0;

        /// <summary>
        /// Maps a point in contentBorder to (u, v) in 0..1; 0.5 where the border has no size.
        /// </summary>
        private void GetWavePointFromContentPoint(System.Windows.Point p, out double u, out double v)
        {
            double w = contentBorder?.ActualWidth ?? 0;
            double h = contentBorder?.ActualHeight ?? 0;
            u = w > 0 ? Math.Max(0, Math.Min(1, p.X / w)) : 0.5;
            v = h > 0 ? Math.Max(0, Math.Min(1, p.Y / h)) : 0.5;
        }

        /// <summary>
        /// Samples the wave at (u, v): the title background blended toward the wave colour by the
        /// wave opacity times a sine of u (horizontal wave, negative speed) or of v (vertical).
        /// The left end takes that share and the right end the rest.
        /// </summary>
        private void GetWaveColorsFromUV(double u, double v, out Color left, out Color right)
        {
            Color bg = ParseColorString(GetString("titleBackgroundColor"));
            Color wave = ParseColorString(GetString("titlebarWaveColor"));
            double opacity = Math.Max(0, Math.Min(1, GetDouble("titlebarWaveOpacity")));
            double t = GetDouble("titlebarWaveSpeed") < 0 ? u : v;
            double f = 0.5 * (1 + Math.Sin(2 * Math.PI * t));
            left = BlendColor(bg, wave, opacity * f);
            right = BlendColor(bg, wave, opacity * (1 - f));
        }

        private static Color BlendColor(Color from, Color to, double amount)
        {
            byte Mix(byte a, byte b) => (byte)Math.Round(a + (b - a) * amount);
            return Color.FromRgb(Mix(from.R, to.R), Mix(from.G, to.G), Mix(from.B, to.B));
        }

        /// <summary>
        /// Holds the wave at the sampled instant: a running sweep is stopped, so the frozen
        /// gradient is all that shows while the menu is open.
        /// </summary>
        private void HoldWaveAt(double u, double v)
        {
            if (waveInProgress && currentStoryboard != null)
            {
                currentStoryboard.Stop();
                CleanupWaveAnimation();
            }
        }

        /// <summary>
        /// Paints the title bar with a left-to-right gradient that repeats (mirrored) every
        /// periodPx DIPs, or spans the bar once when periodPx is not positive. The lock colour of
        /// a locked window is left alone. ReleaseFrozenWave puts the normal background back.
        /// </summary>
        private void ApplyWaveGradientToTitleBar(Color left, Color right, double periodPx)
        {
            if (borderTitle == null || windowLocked) return;
            var brush = new LinearGradientBrush(left, right, 0)
            {
                SpreadMethod = GradientSpreadMethod.Reflect
            };
            if (periodPx > 0)
            {
                brush.MappingMode = BrushMappingMode.Absolute;
                brush.StartPoint = new System.Windows.Point(0, 0);
                brush.EndPoint = new System.Windows.Point(periodPx, 0);
            }
            brush.Freeze();
            borderTitle.Background = brush;
        }

        // Ends a wave freeze, putting back the title bar background it painted over.
        private void ReleaseFrozenWave()
        {
            if (!frozenWavePointValid) return;
            frozenWavePointValid = false;
            UpdateTitleBarBackground();
        }

        private void ApplyTitlebarWaveClip(Canvas waveCanvas)
        {
            if (waveCanvas == null || borderTitle == null)
                return;

            double width = waveCanvas.ActualWidth;
            double height = waveCanvas.ActualHeight;

            // Before layout the size is 0. The clip is dropped until SizeChanged delivers real
            // dimensions.
            if (width <= 0 || height <= 0)
            {
                waveCanvas.Clip = null;
                return;
            }

            Thickness th = borderTitle.BorderThickness;
            double left = th.Left;
            double top = th.Top;
            double right = th.Right;
            double bottom = th.Bottom;

            double innerWidth = Math.Max(0, width - left - right);
            double innerHeight = Math.Max(0, height - top - bottom);

            // Nothing inside the border -> no visible wave
            if (innerWidth <= 0 || innerHeight <= 0)
            {
                waveCanvas.Clip = null;
                return;
            }

            // Approximate inner corner radius by subtracting border thickness from the border’s radius
            CornerRadius cr = borderTitle.CornerRadius;
            // Each inner radius subtracts the thicker of the two adjoining sides, clamped at 0.
            // For example, radius 8 with sides 2 and 3 gives 5.
            var innerCr = new CornerRadius(
                Math.Max(0, cr.TopLeft - Math.Max(left, top)),
                Math.Max(0, cr.TopRight - Math.Max(right, top)),
                Math.Max(0, cr.BottomRight - Math.Max(right, bottom)),
                Math.Max(0, cr.BottomLeft - Math.Max(left, bottom))
            );

            // Clip to the inside of the border (rounded to match the border’s corners)
            Geometry clip;
            try
            {
                clip = GetRoundRectangleGeometry(new Rect(left, top, innerWidth, innerHeight), innerCr);
            }
            catch
            {
                // The fallback can round only uniformly, so it uses the top-left radius for all
                // corners.
                clip = new RectangleGeometry(new Rect(left, top, innerWidth, innerHeight), innerCr.TopLeft, innerCr.TopLeft);
            }

            waveCanvas.Clip = clip;
        }

        private void CleanupWaveAnimation()
        {
            // The wave's canvas is the parent of the band its storyboard animates.
            if (currentStoryboard?.Children.Count > 0 && Storyboard.GetTarget(currentStoryboard.Children[0]) is FrameworkElement band && band.Parent is Canvas waveCanvas)
                titleBarGrid.Children.Remove(waveCanvas);
            waveInProgress = false;
            currentStoryboard = null;
        }

        private void ResetConfig()
        {
            if (!ConfirmBox.Show("Are you sure you want to RESET to default settings?", "Confirm Reset"))
                return;

            LogMessage("ResetConfig => restoring default config (except window pos).");
            // Title, position and gridColumns keep their current values. Every other default
            // overwrites the config before the window state is merged and saved.
            foreach (var kvp in defaultConfig)
            {
                // We skip resetting window position keys
                if (kvp.Key != "windowTitle" &&
                    kvp.Key != "windowHorizontalPosition" &&
                    kvp.Key != "gridColumns" &&
                    kvp.Key != "windowVerticalPosition")
                {
                    currentConfig[kvp.Key] = kvp.Value;
                }
            }
            UpdateCurrentConfigFromWindow();
            // SaveConfig copies the fruitMode field over the config, so the field takes the default.
            fruitMode = GetInt("fruitMode");
            SaveConfig(iniPath);
            RedrawTopBarDot();
        }

        private void DeleteItemFromIconDock_UNUSED(string path)
        {
            if (File.Exists(path))
            {
                try
                {
                    File.Delete(path);
                    LogMessage("File removed from IconDock => " + path);
                    this.Dispatcher.BeginInvoke(new Action(() => RefreshWindow(true)));
                }
                catch (Exception ex)
                {
                    LogMessage("Error deleting file: " + ex.Message);
                }
            }
        }

        private void ShowAboutDialog()
        {
            Window aboutWindow = new()
            {
                Title = "About",
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Background = new SolidColorBrush(ColorsConstants.BackgroundColor),
                WindowStyle = WindowStyle.SingleBorderWindow,
                Topmost = true,
                Width = 800
            };
            DialogHelpers.PrepareDialog(aboutWindow);

            var panel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(10)
            };

            var titleText = new TextBlock
            {
                Text = APP_TITLE,
                FontSize = 28,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10),
                Foreground = new SolidColorBrush(ColorsConstants.ForegroundColor)
            };
            panel.Children.Add(titleText);

            // --- Icon fetch and usage ---
            try
            {
                using Icon? icon = ShellIcon.GetBestQualityIcon(Assembly.GetExecutingAssembly().Location);
                if (icon != null)
                {
                    // This reads the application's main window DPI, not the About window's, which
                    // is not shown yet.
                    var dpi = VisualTreeHelper.GetDpi(Application.Current.MainWindow);

                    int iconWidth = icon.Width;
                    int iconHeight = icon.Height;
                    // The pixel size is divided by the DPI scale to get the decode size in
                    // device-independent units. For example, 256 px at 150% gives 170.
                    int scaledWidth = (int)(iconWidth / dpi.DpiScaleX);
                    int scaledHeight = (int)(iconHeight / dpi.DpiScaleY);

                    var bitmapSource = Imaging.CreateBitmapSourceFromHIcon(
                        icon.Handle,
                        new Int32Rect(0, 0, iconWidth, iconHeight),
                        BitmapSizeOptions.FromWidthAndHeight(scaledWidth, scaledHeight));

                    aboutWindow.Icon = bitmapSource;
                    var iconImage = new System.Windows.Controls.Image
                    {
                        Source = bitmapSource,
                        Width = 120,
                        Height = 120,
                        Margin = new Thickness(0, -10, 0, 0)
                    };
                    panel.Children.Add(iconImage);
                }
            }
            catch { /* Ignore — icon extraction failed */ }
            // --- End icon code ---

            var copyrightBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(60, 60, 60)),
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(30, 10, 30, 20)
            };

            var copyrightText = new TextBlock
            {
                Text = "Copyright Notice\r\n\r\nIconDock © 2025 Alex Sample. All rights reserved.\r\n\r\nThis software and its contents are the property of Alex Sample and are protected by international copyright laws.\r\nUnauthorized reproduction, distribution, or modification of any part of this software is strictly prohibited.\r\n\r\nFor inquiries or permissions, please contact: contact@alexsample.example",
                FontSize = 16,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(15),
                Foreground = new SolidColorBrush(ColorsConstants.ForegroundColor)
            };

            copyrightBorder.Child = copyrightText;
            panel.Children.Add(copyrightBorder);

            var okButton = new Button
            {
                Content = "OK",
                Width = 120,
                Height = 40,
                HorizontalAlignment = HorizontalAlignment.Center,
                Style = ButtonStyleHelper.GetOverriddenButtonStyle()
            };
            okButton.Click += (s, e) => aboutWindow.Close();

            panel.Children.Add(okButton);

            aboutWindow.Content = panel;
            // The hold is paired with a finally block, so it is released even if ShowDialog
            // throws.
            BeginModalDialogHold();
            try
            {
                aboutWindow.ShowDialog();
            }
            finally
            {
                EndModalDialogHold();
            }
        }

        private bool WinSpaceOptionOpacity { get { return GetInt("winSpaceOption") == 1; } }

        private bool WinSpaceOptionHorizontalRange { get { return GetInt("winSpaceOption") == 2; } }

        private bool WinSpaceOptionAlwaysRollout { get { return GetInt("winSpaceOption") == 4; } }

        /// <summary>
        /// The absolute value is used, so a negative titleHeight still gives a positive collapsed
        /// height.
        /// </summary>
        private double CollapsedHeight { get { return Math.Abs((double)GetInt("titleHeight")); } }

        /// <summary>
        /// True when the titlebarOnTop setting is 0, which puts the title bar in the bottom row.
        /// </summary>
        private bool titlebarAtBottom { get { return GetInt("titlebarOnTop") == 0; } }

        private bool SlideIconsWithWindow { get { return GetInt("slideIconsWithWindow") != 0; } }

        private static string GetAppMajorMinorVersion()
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();

                // Prefer the informational version (often "2.0.0" or "2.0.0+<sha>")
                var infoAttr = asm.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
                                  .OfType<AssemblyInformationalVersionAttribute>()
                                  .FirstOrDefault();
                if (infoAttr != null && !string.IsNullOrWhiteSpace(infoAttr.InformationalVersion))
                {
                    // Grab leading "x.y" digits from the informational string
                    var m = Regex.Match(infoAttr.InformationalVersion, @"^\s*(\d+)\.(\d+)");
                    if (m.Success) return $"{m.Groups[1].Value}.{m.Groups[2].Value}";
                }

                // Fallback: AssemblyFileVersion (e.g., "2.0.0.0")
                var fileAttr = asm.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false)
                                  .OfType<AssemblyFileVersionAttribute>()
                                  .FirstOrDefault();
                if (fileAttr != null && Version.TryParse(fileAttr.Version, out var v))
                {
                    return $"{v.Major}.{v.Minor}";
                }

                // Last resort: assembly version
                var ver = asm.GetName().Version;
                if (ver != null) return $"{ver.Major}.{ver.Minor}";
            }
            catch { /* ignore */ }

            // "0.0" is returned when no attribute yields a version or reflection throws. The title
            // then reads "IconDock v0.0".
            return "0.0";
        }
    }
}
