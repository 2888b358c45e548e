/*
 * Builds the behaviour of the main window's context menu. Most handlers write one key into
 * currentConfig and call SaveConfig(iniPath, false, false). The matching Sync and Update methods
 * read those keys back into check marks, and OnContextMenuOpened runs them each time the menu
 * opens. Radio groups are kept by hand: a handler clears every item in a list, then checks the
 * clicked or matching one, comparing numeric Tags within a small tolerance. The font handlers
 * prime a FontSelectionDialog from the stored "Family [Style]" strings and show it between
 * BeginModalDialogHold and EndModalDialogHold. MakeIconCellSquare and its two helpers solve the
 * cell layout for the icon size that makes a grid cell square.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace IconDockWpf
{
    public partial class MainWindow : Window
    {
        // Context menu items and state shared by the menu handlers below.
        private MenuItem columnsMenu;
        /// <summary>
        /// Checked only when gridColumns is 0, which this code treats as List Mode.
        /// </summary>
        private MenuItem listModeItem;
        private MenuItem singleClickMenuItem;
        private MenuItem winSpaceMenu;
        private MenuItem titleBarPinnedItem;
        private MenuItem titleBarUnderlineItem;
        private MenuItem opacitySubMenu;
        /// <summary>
        /// Items whose Tag is a double opacity from 0 to 1; they form one radio group, kept by
        /// OnWaveOpacityClick and SyncWaveMenuChecks.
        /// </summary>
        private List<MenuItem> waveOpacityItems;
        /// <summary>
        /// Items whose Tag is a speed magnitude; the direction is kept apart, as the sign of
        /// titlebarWaveSpeed.
        /// </summary>
        private List<MenuItem> waveSpeedItems;
        private MenuItem waveVerticalItem;
        private MenuItem waveHorizontalItem;
        private MenuItem rippleOpacityMenu;
        /// <summary>
        /// Radio group of base easing items, each with a string Tag that is passed to
        /// ComposeRollAnimationEasingValue.
        /// </summary>
        private List<MenuItem> baseItems;
        /// <summary>
        /// Independent toggles whose states are combined with the base easing into one
        /// rollAnimationEasing value.
        /// </summary>
        private MenuItem additiveAccordion;
        private MenuItem additiveFade;
        private MenuItem slideIconsMenuItem;
        /// <summary>
        /// Base easing tag used by OnAccordionClick and OnFadeClick when no base item is checked.
        /// </summary>
        private string baseStyleSel;
        private MenuItem fruitModeMenuItem;
        // Fruit mode (0 = off, 1 = on), read from the "fruitMode" key.
        private int fruitMode;
        /// <summary>
        /// Each item is paired with its magnification value, which is matched against
        /// iconSizeIncreasePercentage within 0.001.
        /// </summary>
        private List<(MenuItem, double)> magnifySizeItems;
        private MenuItem currentIconSizeHeaderItem;
        /// <summary>
        /// Items whose Tag is a double icon size fraction, matched within 0.0001.
        /// </summary>
        private List<MenuItem> iconSizeItems;
        private List<MenuItem> iconSaturationItems;
        /// <summary>
        /// Items whose Tag is an int: 0 left, 1 center, 2 right.
        /// </summary>
        private List<MenuItem> rowJustItems;
        /// <summary>
        /// Effect label and key pairs; their order sets the order of keys that
        /// SaveCellAnimationModes writes.
        /// </summary>
        private (string label, string key)[] effects;
        /// <summary>
        /// Effect menu items looked up by effect key.
        /// </summary>
        private Dictionary<string, MenuItem> effectItems;
        /// <summary>
        /// The separator and items below it form the tail of the menu; RemoveTailMenuItems takes
        /// them out and OnContextMenuOpened adds them back.
        /// </summary>
        private Separator sepTailTop;
        private MenuItem miSaveRefresh;
        private MenuItem miApplyDefaults;
        private Separator sepBetweenSaveAndAbout;
        private MenuItem miAbout;
        private MenuItem miExit;
        /// <summary>
        /// Its check mark is copied from windowLocked each time the menu opens.
        /// </summary>
        private MenuItem lockIconDockOpenItem;
        /// <summary>
        /// Emptied and filled again from the Presets folder each time the menu opens.
        /// </summary>
        private MenuItem presetsMenu;
        private MenuItem boldEditorItem;

        /// <summary>
        /// Sets suppressRollUp on a press inside the menu and raises the window;
        /// OnContextMenuClosed is what clears the flag again.
        /// </summary>
        private void OnContextMenuPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            suppressRollUp = true;
            BringWindowToFront();
        }

        /// <summary>
        /// Release gets the same handling as the press, so the flag is set for both halves of a
        /// click.
        /// </summary>
        private void OnContextMenuPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            suppressRollUp = true;
            BringWindowToFront();
        }

        /// <summary>
        /// Marks the menu open, expands the window and brings every check mark up to date from the
        /// config. It then rebuilds Presets, next to the executing assembly; the menu is collapsed
        /// when that folder is missing or FolderContainsIni finds none. The tail is removed and
        /// added back so that each opening starts without it. With Shift held the tail is
        /// Save/Refresh, Apply Defaults, a separator, About and Exit; otherwise it is About alone.
        /// </summary>
        private void OnContextMenuOpened(object sender, RoutedEventArgs e) { contextMenuOpened = true; suppressRollUp = true; BringWindowToFront(); ExpandWindowNow(false, true); lockIconDockOpenItem.IsChecked = windowLocked; UpdateSlideIconsHeader(); RefreshEffectCheckStates(); SyncMagnifySizeChecks(); SyncIconSizeChecks(); SyncIconSaturationChecks(); SyncRowJustificationChecks(); SyncWaveMenuChecks(); presetsMenu.Items.Clear(); string presetsDir = System.IO.Path.Combine( System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "Presets"); if (!System.IO.Directory.Exists(presetsDir)) presetsMenu.Visibility = System.Windows.Visibility.Collapsed; else if (!FolderContainsIni(presetsDir)) presetsMenu.Visibility = System.Windows.Visibility.Collapsed; else { presetsMenu.Visibility = System.Windows.Visibility.Visible; PopulatePresetsMenu(presetsMenu, presetsDir); } RemoveTailMenuItems(); bool shiftDown = (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)); contextMenu.Items.Add(sepTailTop); if (shiftDown) { contextMenu.Items.Add(miSaveRefresh); contextMenu.Items.Add(miApplyDefaults); contextMenu.Items.Add(sepBetweenSaveAndAbout); contextMenu.Items.Add(miAbout); contextMenu.Items.Add(miExit); } else { contextMenu.Items.Add(miAbout); } }
        /// <summary>
        /// suppressRollUp stays set while _modalDialogDepth is above 0, so a dialog started from
        /// the menu keeps the hold after the menu closes.
        /// </summary>
        private void OnContextMenuClosed(object sender, RoutedEventArgs e) { contextMenuOpened = false; if (_modalDialogDepth == 0) suppressRollUp = false; }

        /// <summary>
        /// Diagnostic: logs each top-level item of the menu with its open state, its number of
        /// items and the headers of its checked items.
        /// </summary>
        private void LogSubmenuStates(string context)
        {
            // A header may be a TextBlock or any other object; the second case is turned into text
            // with Convert.ToString.
            static string HeaderText(MenuItem mi) => mi.Header is TextBlock tb ? tb.Text : Convert.ToString(mi.Header);
            foreach (MenuItem mi in contextMenu.Items.OfType<MenuItem>())
            {
                // Only direct children that are MenuItems are checked; separators and nested
                // levels are skipped.
                string checkedItems = string.Join(", ", mi.Items.OfType<MenuItem>().Where(c => c.IsChecked).Select(HeaderText));
                LogMessage(context + ": " + HeaderText(mi) + " open=" + mi.IsSubmenuOpen + " items=" + mi.Items.Count + " checked=[" + checkedItems + "]");
            }
        }

        private void OnToggleLockClick(object sender, RoutedEventArgs args)
        {
            // Locking also expands the window right away; unlocking leaves the window as it is.
            windowLocked = !windowLocked;
            UpdateTitleBarBackground();
            if (windowLocked) ExpandWindowNow(true, false);
        }

                private void OnToggleAlwaysOnTopClick(object sender, RoutedEventArgs args)
        {
            LogMessage("Toggling AlwaysOnTop");
            // Toggles between 0 and 1; any stored nonzero value counts as on and becomes 0.
            currentConfig["alwaysOnTop"] = GetInt("alwaysOnTop") == 0 ? 1 : 0;
            Topmost = GetBool("alwaysOnTop");
            // The sender's check mark is set from the config, not from the click, so the two
            // cannot drift apart.
            if (sender is MenuItem item) item.IsChecked = GetBool("alwaysOnTop");
            UpdateCurrentConfigFromWindow();
            SaveConfig(iniPath, false, false);
            RedrawTopBarDot();
        }

                private void OnListModeClick(object sender, RoutedEventArgs args)
        {
            // Clears every item in the Columns menu, including the other column counts, before
            // checking List Mode.
            foreach (MenuItem item in columnsMenu.Items) item.IsChecked = false;
            listModeItem.IsChecked = true;
            currentConfig["gridColumns"] = 0;
            SaveConfig(iniPath, false, false);
        }

        private void UpdateListModeFromGridColumns()
        {
            listModeItem.IsChecked = GetInt("gridColumns") == 0;
        }

        /// <summary>
        /// Checks the column-count item whose header is the stored gridColumns value and clears
        /// the others; the List Mode item is left to UpdateListModeFromGridColumns.
        /// </summary>
        private void UpdateColumnsMenu()
        {
            // Headers are compared as strings, so an item whose Header is not a string never gets
            // checked here.
            string cols = GetInt("gridColumns").ToString();
            foreach (MenuItem item in columnsMenu.Items)
                if (item != listModeItem) item.IsChecked = (item.Header as string) == cols;
        }

                private void OnClickModeClick(object sender, RoutedEventArgs args)
        {
            // Reads the item's check state as it stands when Click is raised: checked stores 1,
            // unchecked stores 2.
            currentConfig["clickMode"] = singleClickMenuItem.IsChecked ? 1 : 2;
            SaveConfig(iniPath, false, false);
        }

                private void OnSetTitleClick(object sender, RoutedEventArgs args)
        {
            LogMessage("Menu => Set IconDock Title");
            string currentTitle = GetString("windowTitle");
            string newTitle = InputBox.Show("Enter a new title for this IconDock window:", "Set IconDock Title", currentTitle);
            // A null result means the box was cancelled and nothing changes; an empty title after
            // trimming is still stored.
            if (newTitle != null)
            {
                newTitle = newTitle.Trim();
                currentConfig["windowTitle"] = newTitle;
                // Errors while applying the title to the window are swallowed, and the value is
                // saved anyway.
                try { Title = newTitle; if (titleTextBlock != null) titleTextBlock.Text = newTitle; }
                catch {}
                SaveConfig(iniPath, false, false);
            }
        }

                private void OnLaunchEditorClick(object sender, RoutedEventArgs args) { LaunchIconDockEditor(); }
        private void SetWinSpaceOption(int newVal) { LogMessage("Setting winSpaceOption => " + newVal); currentConfig["winSpaceOption"] = newVal; UpdateCurrentConfigFromWindow(); SaveConfig(iniPath, false, false); }

        private void OnTitleBarPinnedClick(object sender, RoutedEventArgs args)
        {
            // Toggles titlebarOnTop between 0 and 1, with any nonzero value treated as on.
            int newVal = GetInt("titlebarOnTop") == 0 ? 1 : 0;
            currentConfig["titlebarOnTop"] = newVal;
            titleBarPinnedItem.IsChecked = (newVal == 1);
            SaveConfig(iniPath, false, false);
        }

                private void OnTitleBarUnderlineClick(object sender, RoutedEventArgs args)
        {
            // The sign of titleHeight records the underline and its magnitude records the height.
            // For example, a stored -40 becomes 40 when the item is checked; a stored 0 starts
            // from 33.
            int magnitude = Math.Abs(GetInt("titleHeight"));
            if (magnitude == 0) magnitude = 33;
            currentConfig["titleHeight"] = titleBarUnderlineItem.IsChecked ? magnitude : -magnitude;
            SaveConfig(iniPath, false, false);
        }

        // Each opacity item's Tag holds its value (0..1); the item matching the stored value is checked.
        private void UpdateTitleBarOpacityMenu() { double cur = GetDouble("windowOpacity"); foreach (MenuItem mi in opacitySubMenu.Items) mi.IsChecked = Math.Abs(((double)mi.Tag) - cur) < 0.001; }

        /// <summary>
        /// Same matching as the title bar opacity menu, against rippleOpacity; the Tags must be
        /// doubles.
        /// </summary>
        private void UpdateRippleOpacityMenu() { double cur = GetDouble("rippleOpacity"); foreach (MenuItem mi in rippleOpacityMenu.Items) mi.IsChecked = Math.Abs(((double)mi.Tag) - cur) < 0.001; }

                /// <summary>
                /// Clamps the Tag to 0..1 before storing it, while the clicked item is checked
                /// whatever its Tag.
                /// </summary>
                private void OnWaveOpacityClick(object s, RoutedEventArgs e) { double val = (double)((MenuItem)s).Tag; double clamped = val < 0.0 ? 0.0 : (val > 1.0 ? 1.0 : val); foreach (MenuItem item in waveOpacityItems) item.IsChecked = false; ((MenuItem)s).IsChecked = true; currentConfig["titlebarWaveOpacity"] = clamped; SaveConfig(iniPath, false, false); }

                /// <summary>
                /// Keeps the direction sign of the current speed and swaps in the new magnitude.
                /// For example, a current -2 and a click on 1.5 store -1.5. A current 0 counts as
                /// negative, so it stays horizontal.
                /// </summary>
                private void OnWaveSpeedClick(object s, RoutedEventArgs e) { double val = (double)((MenuItem)s).Tag; double current = GetDouble("titlebarWaveSpeed"); double sign = current > 0 ? 1.0 : -1.0; double newVal = sign * val; foreach (MenuItem item in waveSpeedItems) item.IsChecked = false; ((MenuItem)s).IsChecked = true; currentConfig["titlebarWaveSpeed"] = newVal; SaveConfig(iniPath, false, false); }

                /// <summary>
                /// Horizontal is stored as a negative speed; a stored zero magnitude becomes 1, so
                /// the direction is not lost at 0.
                /// </summary>
                private void OnWaveHorizontalClick(object s, RoutedEventArgs e) { waveVerticalItem.IsChecked = false; waveHorizontalItem.IsChecked = true; double mag = Math.Abs(GetDouble("titlebarWaveSpeed")); if (mag <= 0) mag = 1.0; currentConfig["titlebarWaveSpeed"] = -mag; SaveConfig(iniPath, false, false); }

                /// <summary>
                /// Vertical is the positive form of the same magnitude, with 0 again replaced by 1.
                /// </summary>
                private void OnWaveVerticalClick(object s, RoutedEventArgs e) { waveHorizontalItem.IsChecked = false; waveVerticalItem.IsChecked = true; double mag = Math.Abs(GetDouble("titlebarWaveSpeed")); if (mag <= 0) mag = 1.0; currentConfig["titlebarWaveSpeed"] = mag; SaveConfig(iniPath, false, false); }

                /// <summary>
                /// This mirrors the sign convention used by the click handlers: a negative or zero
                /// speed checks Horizontal, a positive speed checks Vertical. Opacity is clamped to
                /// 0..1 before comparison, so an out-of-range stored value still checks the end
                /// item. Speed items are matched within 0.25.
                /// </summary>
                private void SyncWaveMenuChecks() { try { double currentOpacity = GetDouble("titlebarWaveOpacity"); if (currentOpacity < 0) currentOpacity = 0; if (currentOpacity > 1) currentOpacity = 1; foreach (MenuItem it in waveOpacityItems) { double ov = (double)it.Tag; it.IsChecked = Math.Abs(ov - currentOpacity) < 0.001; } double rawSpeed = GetDouble("titlebarWaveSpeed"); double mag = Math.Abs(rawSpeed); foreach (MenuItem it in waveSpeedItems) { double sv = (double)it.Tag; it.IsChecked = Math.Abs(sv - mag) < 0.25; } if (rawSpeed < 0) { waveHorizontalItem.IsChecked = true; waveVerticalItem.IsChecked = false; } else if (rawSpeed > 0) { waveHorizontalItem.IsChecked = false; waveVerticalItem.IsChecked = true; } else { waveHorizontalItem.IsChecked = true; waveVerticalItem.IsChecked = false; } } catch { } }

                // ---------- ANIMATION METHODS ----------
        private void OnBaseEasingClick(object sender, RoutedEventArgs args) { foreach (MenuItem it in baseItems) it.IsChecked = false; MenuItem clicked = (MenuItem)sender; clicked.IsChecked = true; string baseTag = (string)clicked.Tag; bool addAccordion = additiveAccordion.IsChecked; bool addFade = additiveFade.IsChecked; currentConfig["rollAnimationEasing"] = ComposeRollAnimationEasingValue(baseTag, addAccordion, addFade); SaveConfig(iniPath, false, false); }

                /// <summary>
                /// Toggles slideIconsWithWindow; any stored nonzero value counts as on and becomes
                /// 0.
                /// </summary>
                private void OnSlideIconsClick(object sender, RoutedEventArgs args) { bool newState = (GetInt("slideIconsWithWindow") == 0); currentConfig["slideIconsWithWindow"] = newState ? 1 : 0; slideIconsMenuItem.IsChecked = newState; SaveConfig(iniPath, false, false); }

                /// <summary>
                /// The header wording depends on the accordion flag that GetAnimationConfig reads
                /// from the config.
                /// </summary>
                private void UpdateSlideIconsHeader() { GetAnimationConfig(out _, out bool useAccordion, out _); slideIconsMenuItem.Header = useAccordion ? "Slide Icons with Dual-Axis Scale" : "Slide Icons with Window Rollout"; }

                /// <summary>
                /// Picks the base style from the checked base item's Tag, then baseStyleSel, then
                /// "BackEase". It recomposes the easing with both additive flags, and it refreshes
                /// the slide header because that header depends on the accordion flag.
                /// </summary>
                private void OnAccordionClick(object sender, RoutedEventArgs args) { string baseStyle = baseItems.FirstOrDefault(b => b.IsChecked)?.Tag as string ?? baseStyleSel ?? "BackEase"; bool useAccordion = additiveAccordion.IsChecked; bool useFade = additiveFade.IsChecked; currentConfig["rollAnimationEasing"] = ComposeRollAnimationEasingValue(baseStyle, useAccordion, useFade); SaveConfig(iniPath, false, false); UpdateSlideIconsHeader(); }

                /// <summary>
                /// Same composition as OnAccordionClick, without the header refresh, since fade
                /// does not change that header.
                /// </summary>
                private void OnFadeClick(object sender, RoutedEventArgs args) { string baseStyle = baseItems.FirstOrDefault(b => b.IsChecked)?.Tag as string ?? baseStyleSel ?? "BackEase"; bool useAccordion = additiveAccordion.IsChecked; bool useFade = additiveFade.IsChecked; currentConfig["rollAnimationEasing"] = ComposeRollAnimationEasingValue(baseStyle, useAccordion, useFade); SaveConfig(iniPath, false, false); }

                /// <summary>
                /// Two runs of items: 0.00 to 1.00 s in steps of 0.1, then from 1.25 up
                /// to 2.00 s in steps of 0.25. The 2.000000001 bound lets
                /// an accumulated floating-point step still include 2.00. Each delegate captures
                /// its own seconds or s, never the loop variable, so every item stores its own
                /// value. All items in the bucket share one radio group.
                /// </summary>
                private void BuildDurationItems(MenuItem parent, List<MenuItem> bucket, bool isRollout) { bucket.Clear(); for (int i = 0; i <= 10; i++) { double seconds = i * 0.1; string h = seconds.ToString("0.00", CultureInfo.InvariantCulture) + " s"; MenuItem mi = new MenuItem { Header = h, IsCheckable = true, StaysOpenOnClick = true, Tag = seconds }; mi.Click += (_, _) => { foreach (MenuItem x in bucket) x.IsChecked = false; mi.IsChecked = true; currentConfig[isRollout ? "rollAnimationDurationRollout" : "rollAnimationDurationRollin"] = seconds; SaveConfig(iniPath, false, false); }; bucket.Add(mi); parent.Items.Add(mi); } for (double sec = 1.25; sec <= 2.000000001; sec += 0.25) { double s = sec; string h = s.ToString("0.00", CultureInfo.InvariantCulture) + " s"; MenuItem mi = new MenuItem { Header = h, IsCheckable = true, StaysOpenOnClick = true, Tag = s }; mi.Click += (_, _) => { foreach (MenuItem x in bucket) x.IsChecked = false; mi.IsChecked = true; currentConfig[isRollout ? "rollAnimationDurationRollout" : "rollAnimationDurationRollin"] = s; SaveConfig(iniPath, false, false); }; bucket.Add(mi); parent.Items.Add(mi); } }

                /// <summary>
                /// Closes the whole context menu, whichever item raised the event.
                /// </summary>
                private void CloseContextMenu(object sender, RoutedEventArgs e) => contextMenu.IsOpen = false;

        // ---------- FRUIT MODE ----------
        private void OnFruitModeClick(object sender, RoutedEventArgs args) => ToggleFruitMode();

        // F2 calls this too, so the menu item is not assumed to exist.
        private void ToggleFruitMode() { fruitMode = fruitMode == 0 ? 1 : 0; if (fruitModeMenuItem != null) fruitModeMenuItem.IsChecked = (fruitMode != 0); currentConfig["fruitMode"] = fruitMode; SaveConfig(iniPath, false, false); }

                // ── Icon Size menu ────────────────────────────────────────────

        /// <summary>Recalculates and writes the "Current Icon size is p%" header.</summary>
        private void UpdateIconSizeHeader()
        {
            // On any failure the header shows "?" in place of the percentage.
            try
            {
                // Math.Round rounds halves to even, so 0.625 gives 62.5 and then 62.
                int pct = (int)Math.Round(GetDouble("iconSizePercentage") * 100.0);
                currentIconSizeHeaderItem.Header = string.Format("Current Icon size is {0}%", pct);
            }
            catch
            {
                currentIconSizeHeaderItem.Header = "Current Icon size percentage is ?%";
            }
        }

                /// <summary>
                /// Runs each time the Icon Size submenu opens, so the header follows changes made
                /// elsewhere.
                /// </summary>
                private void OnIconSizeMenuOpened(object sender, RoutedEventArgs e) => UpdateIconSizeHeader();

        private void OnAutoSquareClick(object sender, RoutedEventArgs args)
        {
            // A failure is logged and goes no further than this handler.
            try { MakeIconCellSquare(); }
            catch (Exception ex) { LogMessage("Auto - Square failed: " + ex.Message); }
        }

        /// <summary>
        /// "Make Icon Cell Square" [F3], "Auto - Square" and the "[SQUARE CELL]" item: sets the
        /// icon size to the whole percent at which a grid cell is as tall as it is wide, for the
        /// current window width and column count. List Mode has no cells, so it changes nothing.
        /// </summary>
        private void MakeIconCellSquare()
        {
            int columns = GetInt("gridColumns");
            // gridColumns of 0 or below is List Mode; the method only logs and returns.
            if (columns <= 0) { LogMessage("Make Icon Cell Square: not available in List Mode"); return; }
            int squarePerc = GetSquareCellIconPercent(columns);
            // Also catches the -1 that the solver returns when no width is left; the icon size
            // stays as it was.
            if (squarePerc < 0 || squarePerc > 100) { LogMessage("Make Icon Cell Square: no icon size from 0% to 100% makes the cell square (" + squarePerc + "%)"); return; }
            double squarePct = squarePerc / 100.0;

            // Sets titlebarInteractionFreezeUntilUtc to 1500 ms from now.
            titlebarInteractionFreezeUntilUtc = DateTime.UtcNow.AddMilliseconds(1500);
            LogMessage("Changed iconSizePercentage from " + GetDouble("iconSizePercentage") + " to " + PrettyFloat(squarePct));

            // Stores the PrettyFloat form of the fraction, for example 0.67 for 67%.
            Set("iconSizePercentage", PrettyFloat(squarePct));
            // Writes the same size as a percent, for example 67, under iconScalePercentage.
            Set("iconScalePercentage", squarePct * 100.0); // legacy compatibility

            // Do not recompute layout inside config-changed handling; redraw here once.
            _ = Dispatcher.BeginInvoke(new Action(() => { CleanupCaptures(); LoadFolderContents(); }));
        }

        /// <summary>
        /// Whole icon percent that makes a grid cell square, for a column count above 0 and the
        /// current window width; the cell width is worked out as the grid layout does.
        /// </summary>
        private int GetSquareCellIconPercent(int columns)
        {
            // The border's sign is dropped, so a negative borderThickness still narrows the width.
            double borderThickness = Math.Abs(GetDouble("borderThickness"));
            double usableWidth = this.Width - 2 * borderThickness;
            double iconSizeIncrease = GetDouble("iconSizeIncreasePercentage");
            // A negative magnification is treated as none.
            double hoverIncrease = Math.Max(0.0, iconSizeIncrease);
            // This reduces to hoverIncrease/2. For example, a magnification of 0.5 reserves an extra
            // 0.25 of a cell at each edge.
            double halfExtra = (1.0 + hoverIncrease - 1.0) / 2.0; // e.g., 0.33..0.5+
            double cellMargin = CellMarginLeft + CellMarginRight;
            // Example: Width 300, border 2, 3 columns, margins 4 + 4 gives usable 296 and 296 - 24
            // = 272. A magnification of 0.5 gives halfExtra 0.25, and 272 / 3.5 is about 77.7 per
            // cell. When the margins would leave under 1, they are ignored.
            double cellWidth = usableWidth - columns * cellMargin;
            if (cellWidth < 1) cellWidth = usableWidth;
            cellWidth = cellWidth / (columns + 2 * halfExtra);

            // Text layout inputs for the spacer reservation
            bool wantsBelowBack = false;
            // Text is laid out below the cell when fruitMode or gridTextOutsideCell is on; a read
            // failure leaves it inside.
            try { wantsBelowBack = GetBool("fruitMode"); } catch { }
            if (!wantsBelowBack) { try { wantsBelowBack = GetBool("gridTextOutsideCell"); } catch { } }

            double pad = 0.0;
            // A missing or unreadable gridTextExtraPixels counts as 0 extra pixels.
            try { pad = GetDouble("gridTextExtraPixels"); } catch { pad = 0.0; }

            double fontPx = GetInt("iconTextFontSize");

            // The solved value is rounded to a whole percent.
            return (int)Math.Round(SolveIconPercentForSquareCell(cellWidth, fontPx, pad, wantsBelowBack) * 100.0);
        }

        /// <summary>
        /// Inverts the grid cell height formula, padTop + icon + padMiddle + text line + padBottom
        /// with icon = cellWidth * p, for the p that makes the height equal cellWidth. Each padding
        /// is a fraction of the icon when below 1 and DIPs otherwise (GetEffectivePadding), so it
        /// is a + f * icon. The text line is one popped line plus pad; it and the middle padding are
        /// left out when the text sits below the cell (wantsBelowBack) or there is no text
        /// (fontPx &lt;= 1). Returns -1 when no width is left to solve with.
        /// </summary>
        private double SolveIconPercentForSquareCell(double cellWidth, double fontPx, double pad, bool wantsBelowBack)
        {
            bool hasText = !wantsBelowBack && fontPx > 1;
            // Text line height is the popped font size rounded up, plus pad.
            double fixedPart = hasText ? Math.Ceiling(fontPx * TITLE_POP_SCALE) + pad : 0.0;
            double iconShare = 1.0;
            foreach (string key in hasText ? new[] { "cellPaddingTop", "cellPaddingMiddle", "cellPaddingBottom" } : new[] { "cellPaddingTop", "cellPaddingBottom" })
            {
                // Evaluating a padding at icon size 0 gives its constant part a.
                double a = GetEffectivePadding(key, 0.0);
                fixedPart += a;
                // The difference between icon size 1 and icon size 0 is the padding's
                // per-unit-icon fraction f, which adds to the icon's share of the height.
                iconShare += GetEffectivePadding(key, 1.0) - a;
            }
            if (cellWidth <= 0 || iconShare <= 0) return -1;
            // Example: cellWidth 100, fixed parts 20 and iconShare 1.2 give (100 - 20) / 1.2 /
            // 100, about 0.667, which the caller rounds to 67%.
            return (cellWidth - fixedPart) / iconShare / cellWidth;
        }

        /// <summary>Sets iconSizePercentage, radio-checks the matching preset, and saves.</summary>
        private void SetIconSizePercentage(double pct)
        {
            // A preset is checked only when its Tag is within 0.0001 of pct; otherwise none is
            // checked, but the value is still stored.
            foreach (MenuItem mi in iconSizeItems) mi.IsChecked = false;
            MenuItem match = iconSizeItems.FirstOrDefault(mi => Math.Abs(((double)mi.Tag) - pct) < 0.0001);
            if (match != null) match.IsChecked = true;
            currentConfig["iconSizePercentage"] = pct;
            SaveConfig(iniPath, false, false);
            // Header errors are ignored here, since the value is already saved.
            try { UpdateIconSizeHeader(); } catch { }
        }

        /// <summary>
        /// Called from OnContextMenuOpened; errors such as a non-double Tag leave the check marks
        /// as they were.
        /// </summary>
        private void SyncIconSizeChecks() { try { double cur = GetDouble("iconSizePercentage"); foreach (MenuItem mi in iconSizeItems) mi.IsChecked = Math.Abs(((double)mi.Tag) - cur) < 0.0001; } catch { } }

                // ---------- ICON SIZE MENU ----------

        private void SyncMagnifySizeChecks() { try { double cur = GetDouble("iconSizeIncreasePercentage"); foreach (var (mi, val) in magnifySizeItems) mi.IsChecked = Math.Abs(val - cur) < 0.001; } catch { } }

        /// <summary>
        /// Same radio-group pattern as SetIconSizePercentage, for iconSaturation, without a header
        /// update.
        /// </summary>
        private void SetIconSaturation(double factor) { foreach (MenuItem mi in iconSaturationItems) mi.IsChecked = false; var match = iconSaturationItems.FirstOrDefault(mi => Math.Abs(((double)mi.Tag) - factor) < 0.0001); if (match != null) match.IsChecked = true; currentConfig["iconSaturation"] = factor; SaveConfig(iniPath, false, false); }

                /// <summary>
                /// Called on menu open; matches within 0.0001 and ignores errors.
                /// </summary>
                private void SyncIconSaturationChecks() { try { double cur = GetDouble("iconSaturation"); foreach (MenuItem mi in iconSaturationItems) mi.IsChecked = Math.Abs(((double)mi.Tag) - cur) < 0.0001; } catch { } }

        private void SetRowJustification(int val)
        {
            foreach (MenuItem mi in rowJustItems) mi.IsChecked = false;
            // Tags are compared as ints, so a value with no matching item leaves all three
            // unchecked.
            MenuItem match = rowJustItems.FirstOrDefault(mi => ((int)mi.Tag) == val);
            if (match != null) match.IsChecked = true;
            currentConfig["rowJustification"] = val; SaveConfig(iniPath, false, false);
        }

                /// <summary>
                /// Called on menu open; a read or cast failure leaves the check marks as they were.
                /// </summary>
                private void SyncRowJustificationChecks() { try { int cur = GetInt("rowJustification"); foreach (MenuItem mi in rowJustItems) mi.IsChecked = ((int)mi.Tag) == cur; } catch { } }

                // Row Justification click handlers; one per radio item.
        private void OnRowJustifyLeftClick(object s, RoutedEventArgs e) => SetRowJustification(0);

                private void OnRowJustifyCenterClick(object s, RoutedEventArgs e) => SetRowJustification(1);

                private void OnRowJustifyRightClick(object s, RoutedEventArgs e) => SetRowJustification(2);

        /// <summary>
        /// Joins the keys of checked effects with ";" in effects order. Keys without a menu item
        /// are dropped, and UpdateCellAnimationActiveFromConfig then applies the result.
        /// </summary>
        private void SaveCellAnimationModes() { string joined = string.Join(";", effects.Where(x => effectItems.TryGetValue(x.key, out MenuItem mi) && mi.IsChecked).Select(x => x.key)); currentConfig["cellAnimationModes"] = joined; SaveConfig(iniPath, false, false); UpdateCellAnimationActiveFromConfig(); }

        /// <summary>
        /// Stores a set of tokens joined with ",": the known ones first, in _cellAnimTokenMap order
        /// and spelling, then any unknown ones.
        /// </summary>
        private void ApplyCellAnimationTokenSet(IEnumerable<string> tokens)
        {
            // The case-insensitive set folds tokens that differ only in case into one.
            var set = new HashSet<string>(tokens, StringComparer.OrdinalIgnoreCase);
            // Known tokens come out in map order and map spelling. For example, with map keys
            // "Fade" and "Pop", the input "pop,x" is stored as "Pop,x".
            var ordered = _cellAnimTokenMap.Keys.Where(set.Contains).ToList();
            // Unknown tokens follow, in the set's enumeration order.
            ordered.AddRange(set.Where(t => !_cellAnimTokenMap.ContainsKey(t)));
            currentConfig["cellAnimationModes"] = string.Join(",", ordered);
            SaveConfig(iniPath, false, false);
            UpdateCellAnimationActiveFromConfig();
        }

        /// <summary>
        /// Every effect item is rewritten, so effects missing from the config become unchecked.
        /// </summary>
        private void RefreshEffectCheckStates() { HashSet<string> activeTokens = GetCellAnimationTokenSetFromConfig(); foreach (var t in effectItems) t.Value.IsChecked = activeTokens.Contains(t.Key); }

        // ---------- EFFECTS MENU ----------
        private void OnEffectClick(object s, RoutedEventArgs e) => SaveCellAnimationModes();

                /// <summary>
                /// Same effect as CloseContextMenu, wired to a different item.
                /// </summary>
                private void CloseContextMenuFromItem(object sender, RoutedEventArgs e) => contextMenu.IsOpen = false;

        // ---------- OPEN DESKTOP SHORTCUTS ----------
        private void OnOpenShortcutsFolderClick(object sender, RoutedEventArgs args) { LogMessage("Open IconDock folder => " + shortcutsFolder); try { System.Diagnostics.Process.Start("explorer.exe", new[] { shortcutsFolder }); } catch (Exception ex) { LogMessage("Error launching explorer: " + ex.Message); } }

        // ---------- FONTS ----------
        // Family-only picker: applies the chosen family to the title bar, separator and icon text fonts, keeping each one's style.
        private void OnChooseFontFamilyClick(object sender, RoutedEventArgs e)
                {
                        // The family-only dialog changes the family of all three fonts and no
                        // sizes.
                        var dlg = new FontSelectionDialog();
                        dlg.Owner = this;
            dlg.SetFamilyOnlyMode(true);

            string currentFont = "";
            // Only a non-blank string value is used; otherwise GLOBAL_FONT_FAMILY primes the
            // dialog.
            if (currentConfig.TryGetValue("titlebarFont", out var cfFont) && cfFont is string fs && !string.IsNullOrWhiteSpace(fs)) currentFont = fs;
            if (string.IsNullOrEmpty(currentFont)) currentFont = GLOBAL_FONT_FAMILY;
            int sizeT = GetInt("titlebarFontSize");
            // A title bar size below 1 primes the dialog with 12.
            if (sizeT < 1) sizeT = 12;

            string familyOnly = currentFont; string styleOnly = "Regular";
            // Splits a stored "Segoe UI [Bold]" into family "Segoe UI" and style "Bold"; without a
            // match the whole string is the family and the style is Regular.
            var match = FontStyleBracketRegex.Match(currentFont.Trim());
            if (match.Success)
            {
                familyOnly = match.Groups["family"].Value.Trim();
                string bracket = (match.Groups["style"].Value ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(bracket)) styleOnly = bracket;
            }
            dlg.PrimeFont(familyOnly, styleOnly, sizeT);

                        // The hold is released in finally, so it ends even if the dialog throws.
                        BeginModalDialogHold();
                        try
                        {
                                if (dlg.ShowDialog() == true)
                                {
                        // Only the family is taken from the dialog; each font keeps the style it
                        // already has.
                        string newFamily = dlg.ChosenFontFamily;
                        // The title bar style is read again from the config; a missing value, an
                        // unmatched value or an empty bracket gives Regular.
                        var existMatch = FontStyleBracketRegex.Match((currentConfig.TryGetValue("titlebarFont", out var titleValue) ? titleValue?.ToString() : null) ?? "");
                        string curStyle = existMatch.Success ? (existMatch.Groups["style"].Value ?? "").Trim() : "Regular";
                        if (string.IsNullOrWhiteSpace(curStyle)) curStyle = "Regular";
                        currentConfig["titlebarFont"]   = newFamily + " [" + curStyle + "]";

                        // Separator font: same style-keeping rewrite.
                        var existSeparator = FontStyleBracketRegex.Match((currentConfig.TryGetValue("separatorFont",  out var separatorValue) ? separatorValue?.ToString() : null) ?? "");
                        string curSeparatorSty = existSeparator.Success ? (existSeparator.Groups["style"].Value ?? "").Trim() : "Regular";
                        if (string.IsNullOrWhiteSpace(curSeparatorSty)) curSeparatorSty = "Regular";
                        currentConfig["separatorFont"]  = newFamily + " [" + curSeparatorSty + "]";

                        // Icon text font: same style-keeping rewrite.
                        var existText   = FontStyleBracketRegex.Match((currentConfig.TryGetValue("iconTextFont",   out var iconTextValue) ? iconTextValue?.ToString() : null) ?? "");
                        string curTextSty = existText.Success ? (existText.Groups["style"].Value ?? "").Trim() : "Regular";
                        if (string.IsNullOrWhiteSpace(curTextSty)) curTextSty = "Regular";
                        currentConfig["iconTextFont"]   = newFamily + " [" + curTextSty + "]";

                        // One save after all three keys are written.
                        SaveConfig(iniPath, false, false);
                                }
                        }
                        finally { EndModalDialogHold(); }
        }

        // Title bar font and size.
        private void OnTitlebarFontClick(object sender, RoutedEventArgs e)
        {
            var dlg = new FontSelectionDialog();
            dlg.Owner = this;

            string currentFont = "";
            // A title bar font that is not a non-blank string falls back to GLOBAL_FONT_FAMILY.
            if (currentConfig.TryGetValue("titlebarFont", out var tFont) && tFont is string fs && !string.IsNullOrWhiteSpace(fs)) currentFont = fs;
            if (string.IsNullOrEmpty(currentFont)) currentFont = GLOBAL_FONT_FAMILY;
            int sizeT = GetInt("titlebarFontSize");
            if (sizeT < 1) sizeT = 12;

            // Prime defaults
            string familyOnly = currentFont; string styleOnly = "Regular";
            var match = FontStyleBracketRegex.Match(currentFont.Trim());
            if (match.Success)
            {
                familyOnly = match.Groups["family"].Value.Trim();
                string bracket = (match.Groups["style"].Value ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(bracket)) styleOnly = bracket;
            }
            dlg.PrimeFont(familyOnly, styleOnly, sizeT);

            // The dialog result is saved only on OK; the hold is released in finally either way.
            BeginModalDialogHold();
            try
            {
                if (dlg.ShowDialog() == true)
                {
                    // Stored in the same "Family [Style]" form that the regex splits, together
                    // with the chosen size.
                    currentConfig["titlebarFont"] = dlg.ChosenFontFamily + " [" + dlg.ChosenFontStyle + "]";
                    currentConfig["titlebarFontSize"]   = dlg.ChosenFontSize;
                    SaveConfig(iniPath, false, false);
                }
            }
            finally { EndModalDialogHold(); }
        }

        // Separator font and size.
        private void OnSeparatorFontClick(object sender, RoutedEventArgs e)
        {
            var dlg = new FontSelectionDialog();
            dlg.Owner = this;

            string familyOnly = ""; string styleOnly = "Regular";
            // The stored value is parsed directly; an empty style bracket or no bracket at all
            // leaves Regular.
            if (currentConfig.TryGetValue("separatorFont", out var sFont) && sFont is string fs && !string.IsNullOrWhiteSpace(fs))
            {
                var match = FontStyleBracketRegex.Match(fs.Trim());
                if (match.Success)
                {
                    familyOnly = match.Groups["family"].Value.Trim();
                    styleOnly = string.IsNullOrWhiteSpace(match.Groups["style"].Value) ? "Regular" : match.Groups["style"].Value.Trim();
                }
                else
                {
                    familyOnly = fs.Trim();
                }
            }
            // With no usable separator font, the dialog starts from EffectiveIconTextFontFamily.
            if (string.IsNullOrEmpty(familyOnly)) familyOnly = EffectiveIconTextFontFamily;
            int sizeS = GetInt("separatorFontSize");
            // A separator size below 1 primes the dialog with 12.
            if (sizeS < 1) sizeS = 12;
            dlg.PrimeFont(familyOnly, styleOnly, sizeS);

            BeginModalDialogHold();
            try
            {
                if (dlg.ShowDialog() == true)
                {
                    // On OK the family, the style and the size all replace the stored separator
                    // values.
                    currentConfig["separatorFont"] = dlg.ChosenFontFamily + " [" + dlg.ChosenFontStyle + "]";
                    currentConfig["separatorFontSize"]   = dlg.ChosenFontSize;
                    SaveConfig(iniPath, false, false);
                }
            }
            finally { EndModalDialogHold(); }
        }

        // Icon text font and size.
        private void OnIconTextFontClick(object sender, RoutedEventArgs e)
        {
            var dlg = new FontSelectionDialog();
            dlg.Owner = this;

            string currentFont = "";
            if (currentConfig.TryGetValue("iconTextFont", out var iFont) && iFont is string fs && !string.IsNullOrWhiteSpace(fs)) currentFont = fs;
            // With no usable icon text font, the dialog starts from EffectiveFontFamily, not from
            // the global family.
            if (string.IsNullOrEmpty(currentFont)) currentFont = EffectiveFontFamily;
            int sizeI = GetInt("iconTextFontSize");
            if (sizeI < 1) sizeI = 12;

            string familyOnly = currentFont; string styleOnly = "Regular";
            // Same "Family [Style]" split as the other font handlers; the style stays Regular
            // without a bracket.
            var match = FontStyleBracketRegex.Match(currentFont.Trim());
            if (match.Success)
            {
                familyOnly = match.Groups["family"].Value.Trim();
                string bracket = (match.Groups["style"].Value ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(bracket)) styleOnly = bracket;
            }
            dlg.PrimeFont(familyOnly, styleOnly, sizeI);

            BeginModalDialogHold();
            try
            {
             if (dlg.ShowDialog() == true)
             {
                // On OK the icon text family, style and size are saved together.
                currentConfig["iconTextFont"] = dlg.ChosenFontFamily + " [" + dlg.ChosenFontStyle + "]";
                currentConfig["iconTextFontSize"]   = dlg.ChosenFontSize;
                SaveConfig(iniPath, false, false);
             }
            }
            finally { EndModalDialogHold(); }
        }

        // ---------- MENU ACTIONS ----------
        private void OnSaveClick(object sender, RoutedEventArgs args) { LogMessage("Menu => Save"); UpdateCurrentConfigFromWindow(); SaveConfig(iniPath, false, true); }

        /// <summary>
        /// Everything is delegated to ResetConfig after logging.
        /// </summary>
        private void OnResetClick(object sender, RoutedEventArgs args) { LogMessage("Menu => Reset"); ResetConfig(); }

                private void OnAboutClick(object sender, RoutedEventArgs args) { ShowAboutDialog(); }

                /// <summary>
                /// Closes the window through the normal Close path.
                /// </summary>
                private void OnExitClick(object sender, RoutedEventArgs args) { LogMessage("Menu => Exit"); Close(); }

        /// <summary>
        /// Takes out the six tail entries, so OnContextMenuOpened can add back the set that matches
        /// the Shift state.
        /// </summary>
        private void RemoveTailMenuItems() { contextMenu.Items.Remove(sepTailTop); contextMenu.Items.Remove(miSaveRefresh); contextMenu.Items.Remove(miApplyDefaults); contextMenu.Items.Remove(sepBetweenSaveAndAbout); contextMenu.Items.Remove(miAbout); contextMenu.Items.Remove(miExit); }
    }
}
