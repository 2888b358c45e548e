using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Input.StylusPlugIns;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Management;
using System.Threading;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Windows.Markup;
using System.Windows.Baml2006;

namespace IconDockWpf
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The base file is applied first and the override second, so on a key in both the override
        /// value wins.
        /// </summary>
        public void LoadConfig(string path)
        {
            // First, load the primary INI (the one you passed in)
            if (File.Exists(path))
            {
                var dict = GetConfigDictionary(path);
                foreach (string key in dict.Keys)
                    ApplyConfigValue(key, dict[key]);
            }

            // Then apply overrides ONLY when we are loading the primary INI
            // (we keep overrideIniPath and iniPath separate)
            if (!string.IsNullOrEmpty(overrideIniPath) &&
                string.Equals(path, iniPath, StringComparison.OrdinalIgnoreCase) &&
                File.Exists(overrideIniPath))
            {
                var overrideDict = GetConfigDictionary(overrideIniPath);
                foreach (string key in overrideDict.Keys)
                    ApplyConfigValue(key, overrideDict[key]);

                LogMessage($"Applied overrides from {overrideIniPath}");
            }

            // After all config has been applied, update the cell glow color from the config values.
            ApplyCellGlowColorFromConfig();

            // Ensure 3D color reflects current config
            UpdateThreeDColorFromCurrentConfig();

            // Load fruit mode from config
            fruitMode = GetInt("fruitMode");
        }

        private void ApplyConfigValue(string key, string value)
        {
            // Group-based mapping helps keep behavior deterministic and easy to read.

            var stringKeys = new HashSet<string>(new[]
            {
                // These are "raw INI strings" (no numeric parsing done here)
                "windowTitle", "dotColor", "titlebarIconPath", "rollAnimationEasing",
                "borderRadius", "titlebarBorderRadius",
                "explorerProgram", "separatorRadius", "separatorMargins",
                "cellAnimationModes", "cellCornerRadius", "cellMargins",
                "threeDEffects"
            });

            var doubleKeys = new HashSet<string>(new[]
            {
                // Doubles are parsed with InvariantCulture (INI always uses '.' for decimals)
                "windowWidthPercentage", "windowHorizontalPosition", "windowOpacity",
                "iconSizePercentage", "overlayOpacity", "iconSizeIncreasePercentage",
                "backgroundOpacity", "rolloutSpeed", "rollupSpeed",
                "titlebarWaveOpacity", "iconTextBackgroundOpacity", "cellBackgroundOpacity",
                "rippleOpacity",
                "cellPaddingTop", "cellPaddingMiddle", "cellPaddingBottom",
                "borderThickness", "titlebarBorderThickness", "gridLineThickness",
                "separatorThickness", "titlebarWaveSpeed",
                "iconSaturation"
            });

            var intKeys = new HashSet<string>(new[]
            {
                // Ints
                "windowVerticalPosition", "titlebarFontSize", "iconTextFontSize",
                "gridColumns", "titleHeight",
                "alwaysOnTop", "listModeRowHeight", "winSpaceOption",
                "titlebarOnTop", "windowSeperation", "clickMode", "windowOvershoot",
                "slideIconsWithWindow", "rowJustification",
                "separatorFontSize", "fruitMode"
            });

            var colorKeys = new HashSet<string>(new[]
            {
                // Checked with IsValidRgbColor before storing
                "overlayColor", "backgroundColor", "borderColor", "titlebarTextColor",
                "gridLineColor", "titleBackgroundColor", "iconTextColor", "windowLockedColor",
                "titlebarWaveColor", "iconTextBackground", "titlebarBorderColor",
                "cellBackgroundColor", "rippleColor",
                "threeDColor",
                "separatorTextColor", "separatorBackgroundColor",
                "cellGlowColor"
            });

            if (stringKeys.Contains(key))
            {
                // Store the raw INI string as-is (e.g. paths, easing names, comma lists)
                currentConfig[key] = value;
                return;
            }

            if (doubleKeys.Contains(key))
            {
                // A value that fails to parse is dropped and the previously stored value stays in
                // place.
                if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                    currentConfig[key] = d;

                return;
            }

            if (intKeys.Contains(key))
            {
                // Integers are parsed with the current culture. A value such as "1.0" fails to
                // parse and leaves the old value.
                if (int.TryParse(value, out int i))
                    currentConfig[key] = i;

                return;
            }

            // An invalid colour is ignored silently. The key falls through to the font check and
            // then does nothing.
            if (colorKeys.Contains(key) && IsValidRgbColor(value))
            {
                currentConfig[key] = value;
                return;
            }

            // Font fields are treated as a family string, but we normalize the style portion.
            // This keeps backwards compatibility if a user writes "titlebarFont=Open Sans" with no style.
            if (key == "titlebarFont" || key == "iconTextFont" || key == "separatorFont")
            {
                // Example: "Open Sans [Bold]" is stored as "Open Sans [Bold]", and "Open Sans []"
                // as "Open Sans [Regular]".
                var m = FontStyleBracketRegex.Match(value);

                // If we match "Font [Style]", normalize to "Font [Style]"
                if (m.Success)
                {
                    string fam = (m.Groups["family"].Value ?? "").Trim();
                    string style = (m.Groups["style"].Value ?? "").Trim();

                    if (string.IsNullOrWhiteSpace(style))
                        style = "Regular";

                    currentConfig[key] = $"{fam} [{style}]";
                }
                else
                {
                    // No bracket at all: treat the raw string as the family and default to Regular.
                    string fam = (value ?? "").Trim();
                    // A blank font value leaves the previous font unchanged.
                    if (!string.IsNullOrEmpty(fam))
                        currentConfig[key] = $"{fam} [Regular]";
                }

                return;
            }

            // Everything else is ignored (unknown keys, invalid values, etc.)
        }

        private string BuildKeyValueLine(string k)
        {
            // Builds the exact line we write back to INI:
            // - If key isn't present in currentConfig: return null (caller skips).
            // - Normalizes certain values (fonts, radii, 4-way margins, 3D token) to make INI output stable.
            // - Otherwise: "key=value" with simple ToString() formatting.

            if (!currentConfig.TryGetValue(k, out _))
                return null;

            // Font fields may be stored in multiple "shapes" - normalize to Family [Style].
            if (k == "titlebarFont" || k == "iconTextFont" || k == "separatorFont")
            {
                string s = currentConfig[k]?.ToString() ?? "";

                var m = FontStyleBracketRegex.Match(s);
                if (m.Success)
                {
                    string fam = (m.Groups["family"].Value ?? "").Trim();
                    string style = (m.Groups["style"].Value ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(style)) style = "Regular";

                    // Spacing inside brackets is cosmetic, but we write it nicely for readability.
                    return $"{k}={fam} [ {style} ]".Replace(" [  ", " [ ").Replace("  ]", " ]");
                }

                // No bracket: treat string as the family and default style to Regular.
                string family = (s ?? "").Trim();
                // A stored empty string still produces a line, written as "key= [Regular]".
                return $"{k}={family} [Regular]";
            }

            // 4-way style values that may be stored as either 2 or 4 numbers in memory.
            // We normalize BEFORE writing so INI always has 4 values.
            if (k == "borderRadius" || k == "titlebarBorderRadius" || k == "separatorRadius" ||
                k == "cellCornerRadius" || k == "cellMargins")
            {
                string vs = currentConfig[k].ToString();
                // Empty entries are dropped, so "4,,8" counts as two parts.
                var parts = vs.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                // Examples: "6" becomes "6,6,6,6", "4,8" becomes "4,8,4,8" and "1,2,3" becomes
                // "1,2,3,3". Five or more parts, or none, are written as stored.
                if (parts.Length == 1)
                    vs = $"{parts[0]},{parts[0]},{parts[0]},{parts[0]}";
                else if (parts.Length == 2)
                    vs = $"{parts[0]},{parts[1]},{parts[0]},{parts[1]}";
                else if (parts.Length == 3)
                    vs = $"{parts[0]},{parts[1]},{parts[2]},{parts[2]}";
                else if (parts.Length == 4)
                    vs = $"{parts[0]},{parts[1]},{parts[2]},{parts[3]}";

                return $"{k}={vs}";
            }

            // Write 3D effects as named tokens (not numeric indexes).
            if (k == "threeDEffects")
            {
                // The value is rebuilt from the nine current effect option properties, not from
                // the stored string, so the order and token names are fixed on every save.
                string csv =
                    "Separator:" + Separator3DEffectOption.ToString(CultureInfo.InvariantCulture) + "," +
                    "TextBackground:" + TextBackground3DEffectOption.ToString(CultureInfo.InvariantCulture) + "," +
                    "TitleBarBackground:" + TitleBarBackground3DEffectOption.ToString(CultureInfo.InvariantCulture) + "," +
                    "WindowBackground:" + WindowBackground3DEffectOption.ToString(CultureInfo.InvariantCulture) + "," +
                    "TitleBarBorder:" + TitleBarBorder3DEffectOption.ToString(CultureInfo.InvariantCulture) + "," +
                    "WindowBorder:" + WindowBorder3DEffectOption.ToString(CultureInfo.InvariantCulture) + "," +
                    "CellBackground:" + CellBackground3DEffectOption.ToString(CultureInfo.InvariantCulture) + "," +
                    "CellOverlay:" + CellOverlay3DEffectOption.ToString(CultureInfo.InvariantCulture) + "," +
                    "CellBorder:" + CellBorder3DEffectOption.ToString(CultureInfo.InvariantCulture);

                return $"{k}={csv}";
            }

            // Default path: generic string conversion for simple keys, invariant like the reader.
            return $"{k}={Convert.ToString(currentConfig[k], CultureInfo.InvariantCulture)}";
        }


        private void SaveConfig(string path, bool skipOverrideWrite = false, bool forceTouchBothFiles = false)
        {
            // Single, unified writer for the base INI and the optional override INI.
            //
            // When the override INI is present, keys that exist in the override file are written to the override,
            // and keys not in the override are written to the base INI.
            //
            // The skipOverrideWrite parameter allows callers to bypass the override write
            // when they want to write the base file only.
            // forceTouchBothFiles (default false) ensures both INI files get LastWriteTime bumped
            // so the watchers trigger a reload even when the file content is unchanged.
            LogMessage($"Saving configuration to {path}");
            // fruitMode lives in a field, not in currentConfig, so it is copied in before the
            // lines are built. Otherwise the saved value would be stale.
            currentConfig["fruitMode"] = fruitMode;
            string[] keys = new[]
            {
                "windowTitle", "alwaysOnTop", "winSpaceOption", "gridColumns",
                "listModeRowHeight", "windowOpacity",
                "titlebarBorderThickness", "titlebarBorderRadius", "titlebarFont", "titlebarFontSize",
                "titleHeight", "titlebarIconPath", "titlebarOnTop", "titlebarWaveOpacity", "titlebarWaveSpeed",
                "titleBackgroundColor", "titlebarBorderColor", "titlebarWaveColor", "titlebarTextColor",
                "windowSeperation", "windowOvershoot",
                "windowWidthPercentage", "windowHorizontalPosition", "windowVerticalPosition",
                "backgroundOpacity", "backgroundColor", "borderColor", "borderThickness", "borderRadius",
                "rollAnimationEasing", "rolloutSpeed", "rollupSpeed", "windowLockedColor", "dotColor",
                "iconSaturation", "iconTextColor", "iconTextBackground", "iconTextBackgroundOpacity",
                "iconSizePercentage", "iconSizeIncreasePercentage",
                "iconTextFont", "iconTextFontSize",
                "cellPaddingTop", "cellPaddingMiddle", "cellPaddingBottom",
                "cellBackgroundColor", "cellBackgroundOpacity",
                "cellCornerRadius", "cellMargins", "cellAnimationModes", "cellGlowColor",
                "overlayOpacity", "overlayColor",
                "gridLineColor", "gridLineThickness",
                "rippleColor", "rippleOpacity",
                "separatorFont", "separatorFontSize", "separatorTextColor", "separatorBackgroundColor",
                "separatorMargins", "separatorRadius", "separatorThickness",
                "explorerProgram",
                "clickMode",
                "slideIconsWithWindow",
                "rowJustification",
                "threeDEffects",
                "threeDColor",
                "fruitMode"
            };
            var lineByKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (string k in keys)
            {
                // BuildKeyValueLine returns null for keys never loaded or set. Those keys are left
                // out of both files instead of being written empty.
                string line = BuildKeyValueLine(k);
                if (!string.IsNullOrEmpty(line))
                    lineByKey[k] = line;
            }

            // Determine override membership against the REAL override file on disk if present.
            // Rule: when writing a key back, if the key currently exists in the override file,
            // we write it to the override; otherwise, we write it to the base INI.
            var overrideKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            bool overridePresent = !string.IsNullOrEmpty(overrideIniPath) && File.Exists(overrideIniPath);
            if (overridePresent)
            {
                try
                {
                    // Routing uses the keys found in the override file on disk right now, not the
                    // keys that were loaded. A key added to the override by hand since the last
                    // load therefore goes there.
                    foreach (string k in GetConfigDictionary(overrideIniPath).Keys)
                        overrideKeys.Add(k);
                }
                catch
                {
                    // If override can't be read, default it to "not present" so we still save to base.
                    overridePresent = false;
                }
            }

            // Build the two output sets
            var baseOut = new List<string>();
            var overrideOut = new List<string>();
            foreach (string k in keys)
            {
                if (!lineByKey.ContainsKey(k)) continue;

                // Keys written to the override are left out of the base file. The base INI is
                // rewritten in full, so such a key disappears from the base.
                if (overridePresent && overrideKeys.Contains(k))
                    overrideOut.Add(lineByKey[k]);
                else
                    baseOut.Add(lineByKey[k]);
            }

            // Save primary INI
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                WriteIniFile(path, baseOut);
            }
            catch (Exception ex)
            {
                LogMessage($"Error saving base INI: {ex.Message}");
                // If the base directory cannot be created, the override write and the touch step
                // are skipped too. Failures inside WriteIniFile are logged there and do not reach
                // this catch.
                return;
            }

            // Save override if required
            if (!skipOverrideWrite && overridePresent && overrideOut.Count > 0)
            {
                try
                {
                    string dir = Path.GetDirectoryName(overrideIniPath);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                        Directory.CreateDirectory(dir);

                    WriteIniFile(overrideIniPath, overrideOut);
                }
                catch (Exception ex)
                {
                    LogMessage($"Error saving override INI: {ex.Message}");
                }
            }

            // Force LastWriteTime bump if requested
            if (forceTouchBothFiles)
            {
                try
                {
                    if (File.Exists(path))
                    {
                        // WriteIniFile skips identical content, so the file watchers would see no
                        // change. Bumping the timestamp makes them reload anyway.
                        File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
                    }
                    else
                    {
                        // If the base file is missing it is recreated with the same lines before
                        // the timestamp is set.
                        WriteIniFile(path, baseOut); // recreate same content
                        File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
                    }
                }
                catch (Exception ex) { LogMessage("Touch base INI failed: " + ex.Message); }

                if (!skipOverrideWrite && !string.IsNullOrEmpty(overrideIniPath))
                {
                    try
                    {
                        string dir = Path.GetDirectoryName(overrideIniPath);
                        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                            Directory.CreateDirectory(dir);

                        // When forced, a missing override file is created, even with no lines when
                        // no key belongs to it.
                        if (!File.Exists(overrideIniPath))
                            WriteIniFile(overrideIniPath, overrideOut);
                        File.SetLastWriteTimeUtc(overrideIniPath, DateTime.UtcNow);
                    }
                    catch (Exception ex) { LogMessage("Touch override INI failed: " + ex.Message); }
                }
            }
        }

        private void WriteIniFile(string path, IEnumerable<string> lines)
        {
            try
            {
                var newLines = lines?.ToList() ?? new List<string>();

                // If file exists and content is identical, skip writing.
                if (File.Exists(path))
                {
                    var cur = File.ReadAllLines(path).ToList();
                    // Lines are compared ordinally and as a whole, so a change in order alone
                    // counts as a difference and triggers a write.
                    if (cur.SequenceEqual(newLines, StringComparer.Ordinal))
                        return;
                }

                // Encoding.UTF8 writes a byte-order mark at the start of the file.
                File.WriteAllLines(path, newLines, System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                LogMessage($"WriteIniFile error: {ex.Message}");
            }
        }

        private string GetString(string key)
        {
            return currentConfig.TryGetValue(key, out var val) ? (val?.ToString() ?? "") : "";
        }

        private bool GetBool(string key)
        {
            // Any non-zero integer counts as true. Missing or unparsable keys are false.
            return GetInt(key) != 0;
        }

        private int GetInt(string key)
        {
            if (currentConfig.TryGetValue(key, out var val))
            {
                var str = val?.ToString() ?? "";
                // Keys stored as doubles, such as "0.5", do not parse as int and return 0.
                if (int.TryParse(str, out int result))
                    return result;
            }
            return 0;
        }

        private double GetDouble(string key)
        {
            if (currentConfig.TryGetValue(key, out var val))
            {
                var str = Convert.ToString(val, CultureInfo.InvariantCulture) ?? "";
                if (double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out double result))
                    return result;
            }
            return 0;
        }

        /// <summary>
        /// Stores one setting, takes the window's current position and size, and saves the INI;
        /// the INI watcher then refreshes the dock.
        /// </summary>
        private void Set(string key, object value)
        {
            currentConfig[key] = value;
            UpdateCurrentConfigFromWindow();
            SaveConfig(iniPath, false, false);
        }

        // Invariant, trimmed text for a number, so 0.15000000000000002 is written as "0.15".
        private static string PrettyFloat(double value)
        {
            string text = value.ToString("0.###", CultureInfo.InvariantCulture);
            return text == "-0" ? "0" : text;
        }

        private void UpdateCurrentConfigFromWindow()
        {
            // Before the window is loaded its Left, Top and Width are not final, so nothing is
            // stored.
            if (!this.IsLoaded) return;

            // Always store "Left edge" in config
            double leftEdgeDip = Left;

            // Convert left edge -> percent across entire virtual screen
            double globalPercent = ConvertDIPLeftToGlobalPercent(leftEdgeDip);

            // Store Left edge percent
            currentConfig["windowHorizontalPosition"] = globalPercent;

            // Store top position
            currentConfig["windowVerticalPosition"] = (int)this.Top;

            // Convert current width in DIPs to our percentage using Left edge as anchor
            double widthPercent = ConvertWidthDipToPercentForLeft(Width, leftEdgeDip);

            // Store width percentage
            currentConfig["windowWidthPercentage"] = widthPercent;
        }

        // Set when the window was moved or resized in memory; the INI is written later (Ctrl/Shift release, mouse up).
        private bool configSaveNeeded = false;

        private void UpdateWindowConfig()
        {
            UpdateCurrentConfigFromWindow();
            // Only a flag is set here, so callers on every mouse move do not write the INI each
            // time.
            configSaveNeeded = true;
        }

        private void ApplyCellGlowColorFromConfig()
        {
            try
            {
                // A missing, blank or malformed value resets the glow to white, so clearing the
                // key in the INI restores the default.
                string raw = GetString("cellGlowColor");
                if (!string.IsNullOrWhiteSpace(raw) && TryParseRgbStringToColor(raw, out var col))
                {
                    CellAnimationConfig.GlowPulse.GlowColor = col;
                }
                else
                {
                    // keep default (White)
                    CellAnimationConfig.GlowPulse.GlowColor = System.Windows.Media.Colors.White;
                }
            }
            catch (Exception ex)
            {
                LogMessage("ApplyCellGlowColorFromConfig error: " + ex.Message);
            }
        }

        private static bool TryParseRgbStringToColor(string s, out System.Windows.Media.Color color)
        {
            color = System.Windows.Media.Colors.White;
            if (string.IsNullOrWhiteSpace(s)) return false;
            var parts = s.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            // Exactly three comma-separated parts are needed. "255,0" and "1,2,3,4" are both
            // rejected.
            if (parts.Length != 3) return false;
            try
            {
                var success = true;
                var r = 255; var g = 255; var b = 255;
                success &= int.TryParse(parts[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out r);
                success &= int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out g);
                success &= int.TryParse(parts[2].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out b);
                if (!success) return false;
                // Parsed values are clamped, not rejected. For example "300,-5,10" becomes
                // 255,0,10. A number too large for int fails the parse instead.
                r = Math.Max(0, Math.Min(255, r));
                g = Math.Max(0, Math.Min(255, g));
                b = Math.Max(0, Math.Min(255, b));
                color = System.Windows.Media.Color.FromRgb((byte)r, (byte)g, (byte)b);
                return true;
            }
            catch
            {
                return false;
            }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            _hookID = SetHook(_proc);
        }

        protected override void OnClosed(EventArgs e)
        {
            // The hook is removed first so no callback reaches a closing window.
            UnhookWindowsHookEx(_hookID);

            if (iniWatcher != null)
            {
                iniWatcher.EnableRaisingEvents = false;
                iniWatcher.Dispose();
            }
            if (overrideIniWatcher != null)
            {
                overrideIniWatcher.EnableRaisingEvents = false;
                overrideIniWatcher.Dispose();
            }
            if (redirectFolderWatcher != null)
            {
                redirectFolderWatcher.EnableRaisingEvents = false;
                redirectFolderWatcher.Dispose();
            }
            if (folderWatcher != null)
            {
                folderWatcher.EnableRaisingEvents = false;
                folderWatcher.Dispose();
            }
            if (_iniDebounceTimer != null)
            {
                _iniDebounceTimer.Stop();
                // Stopping the timers keeps a pending debounce tick from reloading into a closed
                // window.
                _iniDebounceTimer = null;
            }
            if (_folderDebounceTimer != null)   
            {
                _folderDebounceTimer.Stop();
                _folderDebounceTimer = null;
            }
            pointerPollTimer?.Stop();
            base.OnClosed(e);
        }

        private static IntPtr SetHook(LowLevelKeyboardProc proc)
        {
            // WH_KEYBOARD_LL with no module and thread 0 is a global low-level hook. Its callback
            // runs on the thread that installed it, here the window's UI thread from
            // OnSourceInitialized, and that thread must keep pumping messages.
            return SetWindowsHookEx(WH_KEYBOARD_LL, proc, IntPtr.Zero, 0);
        }

        private static IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0)
            {
                int wParamValue = wParam.ToInt32();
                // lParam points to a KBDLLHOOKSTRUCT owned by the system for the duration of this
                // call only, so it is copied out here.
                var kbdHookStruct = (KBDLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(KBDLLHOOKSTRUCT));

                // --- Key DOWN handling ---
                if (wParamValue == WM_KEYDOWN || wParamValue == WM_SYSKEYDOWN)
                {
                    // Windows keys
                    if (kbdHookStruct.vkCode == VK_LWIN || kbdHookStruct.vkCode == VK_RWIN)
                    {
                        // Win is only recorded here. WinSpace turns on when Space goes down while
                        // Win is already held.
                        _isWinDown = true;
                    }
                    // Space key
                    else if (kbdHookStruct.vkCode == VK_SPACE)
                    {
                        _isSpaceDown = true;

                        // Only turn WinSpace ON when both Win and Space are down
                        if (_isWinDown)
                        {
                            // Set desired state (deduped; applies on UI thread)
                            SetDesiredWinSpaceActive(true);
                        }
                    }
                }
                // --- Key UP handling ---
                else if (wParamValue == WM_KEYUP || wParamValue == WM_SYSKEYUP)
                {
                    // Windows keys (release)
                    if (kbdHookStruct.vkCode == VK_LWIN || kbdHookStruct.vkCode == VK_RWIN)
                    {
                        // Releases are acted on only when the matching press was seen, which
                        // ignores key-ups whose key-down happened before the hook existed.
                        if (_isWinDown)
                        {
                            _isWinDown = false;

                            // If we were in WinSpace mode, end it when Windows is released
                            if (_desiredWinSpaceActive || (Instance != null && Instance._winSpaceActive))
                            {
                                // Releasing Win also forgets Space, so a later Win press cannot
                                // pair with a Space press left over from this one.
                                _isSpaceDown = false;
                                SetDesiredWinSpaceActive(false);
                            }
                        }
                    }
                    // Space key (release)
                    else if (kbdHookStruct.vkCode == VK_SPACE)
                    {
                        if (_isSpaceDown)
                        {
                            _isSpaceDown = false;

                            // If we were in WinSpace mode, end it when Space is released
                            if (_desiredWinSpaceActive || (Instance != null && Instance._winSpaceActive))
                            {
                                SetDesiredWinSpaceActive(false);
                            }
                        }
                    }
                }
            }

            // Every event goes on to the next hook whether or not it was used, so Win, Space and
            // Win+Space still reach the shell and other apps.
            return CallNextHookEx(_hookID, nCode, wParam, lParam);
        }

        private static void SetDesiredWinSpaceActive(bool active)
        {
            _desiredWinSpaceActive = active;
            ScheduleApplyWinSpaceState();
        }

        private static void ScheduleApplyWinSpaceState()
        {
            var inst = Instance;
            if (inst == null) return;

            // Coalesce: if a dispatch is already pending, we don't need another one.
            // (We'll re-read _desiredWinSpaceActive when we do run.)
            if (Interlocked.Exchange(ref _winSpaceApplyPosted, 1) == 1)
                return;

            inst.Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
            {
                // Clear pending flag first so future events can schedule again
                Interlocked.Exchange(ref _winSpaceApplyPosted, 0);

                bool desired = _desiredWinSpaceActive;
                bool current = inst._winSpaceActive;

                // Repeated key-down events from auto-repeat, or a release that comes after the
                // state already settled, end here without touching the window.
                if (desired == current) return; // dedupe

                if (desired)
                {
                    inst._winSpaceActive = true;
                    inst._winSpaceReentryArmed = false;

                    inst.ForceOpacity(true);
                    inst.Topmost = true;
                    inst.BringWindowToFront();
                    inst.TitlebarWaveAnimation();

                    // If we're collapsing, abort the collapse and expand now.
                    if (!AbortCollapsingAndForceExpandIfNeeded())
                    {
                        if (inst.WinSpaceOptionAlwaysRollout && inst.currentAnimationState != AnimationState.Expanded)
                        {
                            inst.ExpandWindowNow(true, force: false);
                        }
                        else if (inst.WinSpaceOptionHorizontalRange &&
                                 inst.currentAnimationState != AnimationState.Expanded)
                        {
                            if (GetCursorPos(out CursorPoint mousePos))
                            {
                                double mouseScreenX = mousePos.X;
                                double left = inst.Left;
                                double right = left + inst.ActualWidth;
                                if (mouseScreenX >= left && mouseScreenX <= right)
                                    inst.ExpandWindowNow(true, force: false);
                            }
                        }
                    }
                }
                else
                {
                    inst._winSpaceActive = false;
                    inst._winSpaceReentryArmed = false;

                    if (inst.WinSpaceOptionAlwaysRollout)
                    {
                        // When Rollout Always is turning off but the mouse is still inside the window,
                        // or a modal dialog is open, just drop out of peek mode.
                        if (inst.IsMouseInsideWindow() || inst._modalDialogDepth > 0)
                        {
                            inst.pendingCollapse = false;
                            inst.Topmost = inst.GetBool("alwaysOnTop");
                        }
                        else
                        {
                            ToggleAlwaysRolloutEnd();
                        }
                    }
                    else
                    {
                        // A locked window keeps its opacity, so only its z-order is restored. An
                        // unlocked one also drops back to the configured windowOpacity.
                        if (inst.windowLocked)
                        {
                            inst.Topmost = inst.GetBool("alwaysOnTop");
                            if (!inst.GetBool("alwaysOnTop") && !inst.IsMouseInsideWindow())
                                inst.PushWindowToBottom();
                        }
                        else
                        {
                            inst.ForceOpacity(false);
                            inst.Topmost = inst.GetBool("alwaysOnTop");
                            if (!inst.GetBool("alwaysOnTop") && !inst.IsMouseInsideWindow())
                                inst.PushWindowToBottom();
                        }
                    }
                }
            }));
        }

        private static bool AbortCollapsingAndForceExpandIfNeeded()
        {
            if (Instance == null)
                return false;

            bool handled = false;
            // Callers already run on the UI thread, and Dispatcher.Invoke from the owning thread
            // runs the delegate at once, so handled is set before it is returned.
            Instance.Dispatcher.Invoke(new Action(() =>
            {
                if (Instance.currentAnimationState == AnimationState.Collapsing)
                {
                    // Clearing the Height animation first stops the running collapse; its current
                    // value is kept as the local Height, so the forced expand starts from there.
                    // State is set to Collapsed so the forced expand starts from a consistent state.
                    double currentHeight = Instance.Height;
                    Instance.BeginAnimation(FrameworkElement.HeightProperty, null);
                    Instance.Height = currentHeight;
                    Instance.currentAnimationState = AnimationState.Collapsed;
                    Instance.ApplyUncroppedImagePolicy();
                    Instance.ExpandWindowNow(animate: true, force: true);
                    handled = true;
                }
            }));

            return handled;
        }

        private static void ToggleAlwaysRolloutEnd()
        {
            if (Instance == null)
                return;

            // With the pointer inside or a dialog open, the collapse is deferred through
            // pendingCollapse instead of run now. A locked window is never marked for collapse.
            if (Instance.IsMouseInsideWindow() || Instance._modalDialogDepth > 0)
            {
                // Only schedule deferred collapse if not locked; locked stays expanded anyway.
                if (!Instance.windowLocked)
                {
                    Instance.pendingCollapse = true;
                }

                Instance.Dispatcher.Invoke(new Action(() =>
                {
                    Instance.Topmost = Instance.GetBool("alwaysOnTop");
                }));
            }
            else
            {
                if (Instance.windowLocked)
                {
                    // A locked window is snapped straight to its expanded height with full opacity
                    // instead of being animated.
                    Instance.currentAnimationState = AnimationState.Expanded;

                    double restoreH = Instance.windowExpandedHeight;
                    if (restoreH <= 0)
                    {
                        // Fallback when no expanded height was recorded: the collapsed height plus
                        // the top and bottom border thickness plus 50. For example 30 + 1 + 1 + 50
                        // = 82.
                        restoreH = Instance.CollapsedHeight
                                   + Instance.contentBorder.BorderThickness.Top
                                   + Instance.contentBorder.BorderThickness.Bottom
                                   + 50;
                    }

                    Instance.BeginAnimation(FrameworkElement.HeightProperty, null);
                    Instance.Height = restoreH;
                    Instance.Opacity = 1.0;
                    if (Instance.borderTitle != null)
                        Instance.borderTitle.Opacity = 1.0;

                    Instance.Dispatcher.Invoke(new Action(() =>
                    {
                        Instance.Topmost = Instance.GetBool("alwaysOnTop");
                        if (!Instance.GetBool("alwaysOnTop") && !Instance.IsMouseInsideWindow())
                        {
                            Instance.PushWindowToBottom();
                        }
                    }));
                }
                else
                {
                    Instance.CollapseWindowNow(animate: true);
                }
            }
        }

        private void ForceOpacity(bool toOpaque)
        {
            // Stay opaque while the mouse is inside or WinSpace is active.
            bool effectiveToOpaque = toOpaque || IsMouseInsideWindow() || _winSpaceActive;

            // A missing or unparsable windowOpacity reads as 0 through GetDouble.
            double opacity = effectiveToOpaque ? 1.0 : GetDouble("windowOpacity");
            this.Opacity = opacity;
            if (borderTitle != null) borderTitle.Opacity = opacity;
        }

        // Number of open modal dialogs (BeginModalDialogHold / EndModalDialogHold).
        private int _modalDialogDepth = 0;

        // --- PUBLIC API: call when starting a modal/file-dialog interaction ---
        public void BeginModalDialogHold()
        {
            // The depth counter lets nested dialogs share one hold. Roll-up stays suppressed until
            // the last one ends.
            _modalDialogDepth++;
            suppressRollUp = true;
            BringWindowToFront();

            // The window is forced open so the dialog's owner is visible while the dialog is
            // shown.
            if (currentAnimationState != AnimationState.Expanded)
            {
                ApplyUncroppedImagePolicy();
                ExpandWindowNow(animate: true, force: true);
            }
        }

        public void EndModalDialogHold()
        {
            // The depth never goes below zero, so an extra End call is harmless.
            if (_modalDialogDepth > 0) _modalDialogDepth--;
            if (_modalDialogDepth == 0)
            {
                suppressRollUp = false;
            }
        }

        // ===== Uncropped image policy =====
        private void ApplyUncroppedImagePolicy()
        {
            try
            {
                // Clipping keeps images from drawing outside the rounded border while the height
                // animates.
                if (contentBorder != null) contentBorder.ClipToBounds = true;

                if (folderContentPanel != null)
                {
                    folderContentPanel.ClipToBounds = true;
                }

                // Make sure all Images scale uniformly with high quality
                if (folderContentPanel != null)
                {
                    foreach (var img in FindVisualChildren<System.Windows.Controls.Image>(folderContentPanel))
                    {
                        // Uniform stretch keeps the aspect ratio of icons as the cells change
                        // size.
                        img.Stretch = System.Windows.Media.Stretch.Uniform; // never distort
                        System.Windows.Media.RenderOptions.SetBitmapScalingMode(img, System.Windows.Media.BitmapScalingMode.HighQuality);
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage("ApplyUncroppedImagePolicy error: " + ex.Message);
            }
        }

        // Helper to find all visual children of a type
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject root) where T : DependencyObject
        {
            if (root == null) yield break;
            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                if (child is T t) yield return t;
                // The walk is depth-first over the whole subtree. Matches nested inside a match
                // are returned as well.
                foreach (var gc in FindVisualChildren<T>(child)) yield return gc;
            }
        }

        // Shift centre-resize: geometry in DIPs and the cursor X in screen pixels at its start.
        private bool _isShiftResizingWindow = false;
        private double _shiftStartLeftDip;
        private double _shiftStartWidthDip;
        private double _shiftCenterXDip;
        private int _shiftStartMouseXScreenPx;
        // Set when Shift was held at start-up: the resize is armed before the title bar exists.
        private bool shiftEditableBoundaryArmed = false;

        /// <summary>
        /// Shows or hides the cue of an armed Shift resize, a west-east sizing cursor over the
        /// window. Safe before the title bar exists.
        /// </summary>
        private void ApplyShiftEditableBoundaryVisual(bool armed)
        {
            Cursor = armed ? Cursors.SizeWE : null;
        }

        private void BeginShiftCenterResize()
        {
            if (_isShiftResizingWindow) return;

            // Record anchors (DIPs) for calculations.
            _shiftStartWidthDip = Width;
            _shiftStartLeftDip = Left;
            // The centre is fixed at the start of the drag, and all later widths are laid out
            // around it.
            _shiftCenterXDip = _shiftStartLeftDip + (_shiftStartWidthDip / 2.0);

            // Record start mouse position in ABSOLUTE SCREEN PIXELS.
            if (GetCursorPos(out var pt))
            {
                // The start X is kept in screen pixels because GetCursorPos reports physical
                // pixels. Only the delta is converted to DIPs.
                _shiftStartMouseXScreenPx = pt.X;
            }
            else
            {
                // If the cursor position cannot be read, the drag measures from X = 0.
                _shiftStartMouseXScreenPx = 0;
            }

            _isShiftResizingWindow = true;

            // Capture mouse on the drag region so we get move/up events even if cursor leaves the control.
            try { borderTitle?.CaptureMouse(); } catch { }

            // Wire temporary handlers
            if (borderTitle != null)
            {
                borderTitle.MouseMove += OnShiftResizeMouseMove;
                borderTitle.MouseLeftButtonUp += OnShiftResizeMouseLeftButtonUp;
                borderTitle.LostMouseCapture += OnShiftResizeLostCapture;
            }
        }

        private void OnShiftResizeMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!_isShiftResizingWindow)
                return;

            // If Shift was released mid-drag, end the operation.
            if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
            {
                EndShiftCenterResize();
                return;
            }

            // Get current mouse position in ABSOLUTE SCREEN PIXELS.
            if (!GetCursorPos(out var pt))
                return;

            // Convert screen-pixel delta into WPF DIPs using the window's DPI scale.
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            double deltaPx = pt.X - _shiftStartMouseXScreenPx;
            double deltaDip = deltaPx / Math.Max(1.0, dpi.DpiScaleX);

            // Symmetric scaling around the center:
            // delta > 0 => widen window
            // delta < 0 => narrow window
            double newWidthDip = _shiftStartWidthDip + (2.0 * deltaDip);

            // Clamp width between a minimum and the primary screen width
            double minWidthDip = 100.0;
            // Width stays between 100 DIP and the primary screen width. If the clamp applies, Left
            // still centres the clamped width.
            double maxWidthDip = Math.Max(minWidthDip, SystemParameters.PrimaryScreenWidth);
            if (newWidthDip < minWidthDip) newWidthDip = minWidthDip;
            if (newWidthDip > maxWidthDip) newWidthDip = maxWidthDip;

            // Keep center locked: left = center - width/2
            double newLeftDip = _shiftCenterXDip - (newWidthDip / 2.0);

            // Stop/clear any running animation on these properties FIRST, otherwise WPF keeps
            // "holding" Width/Left at the old value after the animation completes (ignoring later sets).
            try { this.BeginAnimation(FrameworkElement.WidthProperty, null); } catch { }
            try { this.BeginAnimation(Window.LeftProperty, null); } catch { }

            this.Left = newLeftDip;
            this.Width = newWidthDip;

            // Keep the config synced without writing every pixel of motion.
            UpdateWindowConfig();

            // Marking the event handled keeps the titlebar's own drag-move logic from also acting
            // on it.
            e.Handled = true;
        }

        private void OnShiftResizeMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!_isShiftResizingWindow)
                return;

            EndShiftCenterResize();

            // Persist the center-locked geometry (Left + Width updated incrementally during the drag).
            SaveConfig(iniPath);
            // The save above has already persisted the geometry, so the deferred-save flag is
            // cleared to avoid a second write.
            configSaveNeeded = false;

            e.Handled = true;
        }

        private void OnShiftResizeLostCapture(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // If something stole capture, cancel our gesture to avoid stuck state.
            if (_isShiftResizingWindow)
                EndShiftCenterResize();
        }

        private void EndShiftCenterResize()
        {
            // The flag is cleared before capture is released. Releasing capture raises
            // LostMouseCapture, and the cleared flag keeps that event from running this method
            // again.
            _isShiftResizingWindow = false;

            // Detach temp handlers
            try
            {
                if (borderTitle != null)
                    borderTitle.MouseMove -= OnShiftResizeMouseMove;
            }
            catch { }

            try
            {
                if (borderTitle != null)
                    borderTitle.MouseLeftButtonUp -= OnShiftResizeMouseLeftButtonUp;
            }
            catch { }

            try
            {
                if (borderTitle != null)
                    borderTitle.LostMouseCapture -= OnShiftResizeLostCapture;
            }
            catch { }

            // Release capture if we still have it
            try
            {
                // Capture is released only when the titlebar still holds it, so capture taken by
                // another element is left alone.
                if (Mouse.Captured == borderTitle)
                    Mouse.Capture(null);
            }
            catch { }

            if (shiftEditableBoundaryArmed)
            {
                shiftEditableBoundaryArmed = false;
                ApplyShiftEditableBoundaryVisual(false);
            }

            // Sync current geometry into in-memory config (no persistence yet)
            UpdateWindowConfig();
        }
    }
}
