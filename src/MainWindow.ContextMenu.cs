/*
 * Builds the one right-click menu shared by contentBorder and borderTitle and fills it with nested
 * submenus. Most check marks start from the current config values read through GetInt, GetDouble
 * and GetBool. Most click handlers write config through Set; some then queue CleanupCaptures and
 * LoadFolderContents on the Dispatcher so the layout is rebuilt once, after the click has been
 * handled. Many items are kept in fields and lists so that other sync methods can reset their
 * check marks later. A right-click preview freezes the title-bar wave at the cursor, and closing
 * the menu releases it through ReleaseFrozenWave.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace IconDockWpf
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Creates the menu, assigns it to contextMenu, and attaches the same instance to
        /// contentBorder and borderTitle at the end. It also subscribes right-click preview
        /// handlers and Opened/Closed handlers on those elements. Items are appended in order, so
        /// the order of the Add calls below is the order the user sees.
        /// </summary>
        private void BuildContextMenu()
        {
            #region Build Context Menus

            // The FontSize set on the menu is inherited by items that do not set their own, so
            // every entry uses 18.
            contextMenu = new ContextMenu { FontSize = 18 };

            // Ensure function-key shortcuts are hooked even while the context menu is open
            EnsureFunctionKeyShortcutsHooked();

            // Add mouse render context menu to right-click
            contentBorder.PreviewMouseRightButtonDown += (s, e) =>
            {
                // Don't open it under the IconDock Editor
                if (iconDockEditorWindow != null && iconDockEditorWindow.IsLoaded && iconDockEditorWindow.Visibility == Visibility.Visible)
                {
                    // Returning here skips the wave freeze. The WPF context menu can still open,
                    // because this handler does not mark the event as handled.
                    return;
                }

                // If wave is active, freeze exactly the sampled point under the cursor
                if (titlebarWaveEnabled)
                {
                    // The flag is cleared first, so a failure partway through the sampling leaves
                    // no half-written frozen point marked as valid.
                    frozenWavePointValid = false;

                    try
                    {
                        // Where is the cursor relative to contentBorder?
                        var p = e.GetPosition(contentBorder);
                        // The cursor position is converted to the wave's u,v coordinates. The same
                        // pair is then used for the stored point, the colour sample and
                        // HoldWaveAt, so all three describe one spot.
                        GetWavePointFromContentPoint(p, out double u, out double v);

                        frozenWaveU = u;
                        frozenWaveV = v;

                        // Capture the exact point at THIS moment
                        GetWaveColorsFromUV(u, v, out Color l, out Color r);
                        // Called with the same u,v as the colour sample, so the held wave and
                        // the frozen colours describe one instant of it.
                        HoldWaveAt(u, v);

                        frozenWaveLeft = l;
                        frozenWaveRight = r;
                        // The flag is set only after frozenWaveU, frozenWaveV, frozenWaveLeft and
                        // frozenWaveRight are all written, so a reader that sees true gets one
                        // consistent sample.
                        frozenWavePointValid = true;

                        // Force a static paint now
                        ApplyWaveGradientToTitleBar(frozenWaveLeft, frozenWaveRight, wavePixelPeriod);
                    }
                    catch
                    {
                        // Ignore; menu can still open without frozen wave.
                        frozenWavePointValid = false;
                    }
                }
            };            

            // Same freeze logic as the contentBorder handler. The cursor position is still
            // measured against contentBorder, so a right-click on either border samples the wave
            // in the same coordinate space.
            borderTitle.PreviewMouseRightButtonDown += (s, e) =>
            {
                // Don't open it under the IconDock Editor
                if (iconDockEditorWindow != null && iconDockEditorWindow.IsLoaded && iconDockEditorWindow.Visibility == Visibility.Visible)
                {
                    return;
                }

                // If wave is active, freeze exactly the sampled point under the cursor.
                if (titlebarWaveEnabled)
                {
                    // Cleared before sampling for the same reason as in the contentBorder handler;
                    // the catch below clears it again if sampling throws.
                    frozenWavePointValid = false;

                    try
                    {
                        // Where is the cursor relative to contentBorder?
                        var p = e.GetPosition(contentBorder);
                        GetWavePointFromContentPoint(p, out double u, out double v);

                        frozenWaveU = u;
                        frozenWaveV = v;

                        // Capture the exact point at THIS moment
                        GetWaveColorsFromUV(u, v, out Color l, out Color r);
                        HoldWaveAt(u, v);

                        frozenWaveLeft = l;
                        frozenWaveRight = r;
                        frozenWavePointValid = true;

                        // Force a static paint now
                        ApplyWaveGradientToTitleBar(frozenWaveLeft, frozenWaveRight, wavePixelPeriod);
                    }
                    catch
                    {
                        // Ignore; menu can still open without frozen wave.
                        frozenWavePointValid = false;
                    }
                }
            };

            // Kept in a field so other code can update its check mark. Its initial state comes
            // from the windowLocked field rather than from a config key.
            lockIconDockOpenItem = new MenuItem
            {
                Header = "IconDock Remains Rolled Out",
                IsCheckable = true,
                IsChecked = windowLocked,
                StaysOpenOnClick = false  // close the menu after clicking, to avoid "stuck rolled-down" menus
            };
            lockIconDockOpenItem.Click += (s, e) =>
            {
                OnToggleLockClick(s, e);
            };
            contextMenu.Items.Add(lockIconDockOpenItem);

            // The initial check comes from the "alwaysOnTop" config value when the menu is built.
            AddMenuItem("IconDock Always on Top", (s, e) => OnToggleAlwaysOnTopClick(s, e), isCheckable: true, isChecked: GetBool("alwaysOnTop"));

            contextMenu.Items.Add(new Separator());

            // Holds the "List Mode" entry followed by the column counts 1 to 25, 26 checkable
            // items in total.
            columnsMenu = new MenuItem { Header = "Select Column Count or List Mode" };
            contextMenu.Items.Add(columnsMenu);

            // A gridColumns value of 0 means list mode, so this item is checked only when the
            // stored value is exactly 0.
            listModeItem = new MenuItem
            {
                Header = "List Mode",
                IsCheckable = true,
                IsChecked = GetInt("gridColumns") == 0
            };
            listModeItem.Click += (s, e) =>
            {
                LogMessage("Set to List Mode");
                Set("gridColumns", 0);
                // Deferred through BeginInvoke so the reload runs after this click finishes.
                // UpdateColumnsMenu comes last because checkable items do not uncheck their
                // siblings; without it the old column count would stay checked next to the new
                // one.
                _ = Dispatcher.BeginInvoke(new Action(() => { CleanupCaptures(); LoadFolderContents(); UpdateListModeFromGridColumns(); UpdateColumnsMenu(); }));
            };
            columnsMenu.Items.Add(listModeItem);

            // Builds one item per column count, 1 to 25; for example, clicking "4" stores
            // gridColumns = 4.
            for (int colIndex = 1; colIndex <= 25; colIndex++)
            {
                // The for-loop variable is a single variable shared by every iteration. Without
                // this per-iteration copy, every handler would see the final value 26.
                int colNum = colIndex;
                var colItem = new MenuItem { Header = colNum.ToString(), IsCheckable = true, IsChecked = GetInt("gridColumns") == colNum };

                colItem.Click += (s, e) =>
                {
                    LogMessage("Colum count changed to " + colNum);

                    Set("gridColumns", colNum);

                    // Same deferred sequence as List Mode: release captures, reload the folder,
                    // switch list mode from the new gridColumns, then resync the column check
                    // marks.
                    _ = Dispatcher.BeginInvoke(new Action(() => { CleanupCaptures(); LoadFolderContents(); UpdateListModeFromGridColumns(); UpdateColumnsMenu(); }));
                };

                columnsMenu.Items.Add(colItem);
            }

            // Created here but placed later in the Icon/Cell Properties submenu. The item is
            // checked only when clickMode is 1.
            singleClickMenuItem = new MenuItem
            {
                Header = "Single Click Launch (Just Like the Task Bar)",
                IsCheckable = true,
                IsChecked = GetInt("clickMode") == 1
            };
            singleClickMenuItem.Click += (s, e) =>
            {
                // Toggles between 1 and 2. Any value other than 1, including 0 or a missing value
                // read as 0, becomes 1; for example, clickMode 2 gives 1 and clickMode 1 gives 2.
                int newClickMode = (GetInt("clickMode") == 1) ? 2 : 1;
                LogMessage("Changed IconDock single-click setting to..." + newClickMode);
                Set("clickMode", newClickMode);
                // The check mark is set to match the new config value.
                singleClickMenuItem.IsChecked = newClickMode == 1;
            };
            
            // Created here and added later as the first entry of the Title Bar submenu.
            var setTitleMenuItem = new MenuItem { Header = "Set IconDock Title ..." };
            setTitleMenuItem.Click += (s, e) => OnSetTitleClick(s, e);

            // Built early but added to the top-level menu only after the Font Selection submenu.
            var saveLocationMenu = BuildPerKeySaveLocationMenu();

            contextMenu.Items.Add(new Separator());



            // InputGestureText only displays "[F1]" beside the header; it binds no key by itself.
            boldEditorItem = new MenuItem
            {
                Header = "IconDock Editor",
                FontWeight = FontWeights.Bold ,
                InputGestureText = "[F1]"
            };

            boldEditorItem.Click += (s, e) =>
            {
                LogMessage("Launch IconDock Editor");
                // Launching the editor is queued so the menu can close before the editor window is
                // created.
                _ = Dispatcher.BeginInvoke(new Action(() => LaunchIconDockEditor()));
            };

            contextMenu.Items.Add(boldEditorItem);


            // The header is a TextBlock, so the bold weight is applied to the header text itself.
            winSpaceMenu = new MenuItem
            {
                Header = new TextBlock
                {
                    Text = "WIN+SPACE Options ...",
                    FontWeight = FontWeights.Bold,                    
                }
            };

            // Each tuple pairs a label with the value stored under "winSpaceOption". An item is
            // checked only when the stored value equals its own value.
            foreach (var opt in new List<(string text, int option)>
            {
                ("Set IconDock Title Bar to Full Opacity", 1),
                ("Set IconDock Title Bar to Full Opacity and Horizontal Mouse Location Rolls Out IconDock", 2),
                ("Set IconDock Title Bar to Full Opacity and Always Rolls Out IconDock", 4)
            })
            {
                var (text, optionValue) = opt;
                var winSpaceItem = new MenuItem
                {
                    Header = text,
                    IsCheckable = true,
                    IsChecked = GetInt("winSpaceOption") == optionValue
                };
                winSpaceItem.Click += (s, e) =>
                {
                    winSpaceMenu.IsChecked = false;
                    // Stores this item's value; for example, clicking the third entry stores 4.
                    Set("winSpaceOption", optionValue);
                };
                winSpaceMenu.Items.Add(winSpaceItem);
            }
            contextMenu.Items.Add(winSpaceMenu);

            // Presets submenu

            presetsMenu = new MenuItem
            {
                Header = new TextBlock
                {
                    Text = "Theme Presets ...",
                    FontWeight = FontWeights.Bold,
                }
            };
            // This method adds no items to presetsMenu; it only places the bold header in the
            // top-level menu.
            contextMenu.Items.Add(presetsMenu);

            // Title Bar submenu
            var titleBarMenu = new MenuItem
            {
                Header = new TextBlock
                {
                    Text = "Title Bar ...",
                    FontWeight = FontWeights.Bold,
                }
            };
            contextMenu.Items.Add(titleBarMenu);
            // The title-setting item built earlier becomes the first entry of this submenu.
            titleBarMenu.Items.Add(setTitleMenuItem);
            

            // Title Bar Pinned to the Top
            titleBarPinnedItem = new MenuItem
            {
                Header = "Title Bar Pinned to the Top of IconDock",
                IsCheckable = true,
                IsChecked = GetInt("titlebarOnTop") == 1,
                StaysOpenOnClick = true
            };
            titleBarPinnedItem.Click += (s, e) =>
            {
                // Toggles titlebarOnTop between 0 and 1. For example, a stored 1 gives 0 and the
                // check mark is cleared; any other value gives 1.
                int newVal = GetInt("titlebarOnTop") == 1 ? 0 : 1;
                if (titleBarPinnedItem != null)
                    titleBarPinnedItem.IsChecked = (newVal == 1);

                LogMessage("Set title bar pinned to top of window to " + (newVal == 1 ? "True" : "False"));
                // The check mark is already set to the new value before the config is written, so
                // the item matches the config even if Set triggers other handlers.
                Set("titlebarOnTop", newVal);
            };
            titleBarMenu.Items.Add(titleBarPinnedItem);

            // Title Bar Text Underline
            titleBarUnderlineItem = new MenuItem
            {
                Header = "Title Bar Text Underline",
                IsCheckable = true,
                IsChecked = GetInt("titleHeight") > 0,  // >0 means underline
                StaysOpenOnClick = true
            };
            titleBarUnderlineItem.Click += (s, e) =>
            {
                // The new state is on when titleHeight is currently 0 or negative. For example,
                // titleHeight 3 gives false (turn the underline off).
                bool newState = GetInt("titleHeight") <= 0;
                if (titleBarUnderlineItem != null)
                    titleBarUnderlineItem.IsChecked = newState;

                LogMessage("Set title bar text underline to " + (newState ? "True" : "False"));

                // The sign of titleHeight carries the underline flag; its magnitude is the height.
                OnTitleBarUnderlineClick(s, e);
            };
            titleBarMenu.Items.Add(titleBarUnderlineItem);

            // Title Bar Opacity
            opacitySubMenu = new MenuItem { Header = "Title Bar Opacity" };
            titleBarMenu.Items.Add(opacitySubMenu);

            // Eleven opacity steps, 0% to 100%. Dividing the integer counter gives each value
            // directly instead of summing 0.1 steps, so drift cannot build up.
            for (int tenths = 0; tenths <= 10; tenths++)
            {
                // For example, 3 tenths give the label "30%" and store 0.3.
                int percent = tenths * 10; // 0..100
                double decimalValue = tenths / 10.0;

                // Only the ends get descriptive labels; 0% warns that the title bar becomes
                // invisible.
                string itemLabel = percent == 100
                    ? "100%   Fully visible"
                    : percent == 0
                        ? "0%      Invisible - Use WIN+SPACE to show IconDock fully visible"
                        : $"{percent}%";

                var opacityItem = new MenuItem
                {
                    Header = itemLabel,
                    IsCheckable = true,
                    Tag = decimalValue,
                    IsChecked = Math.Abs(GetDouble("windowOpacity") - decimalValue) < 0.001
                };
                opacityItem.Click += (s, e) =>
                {
                    Set("windowOpacity", decimalValue);
                    // The same value is also written under the key held in keyWinSpaceOpacity, so
                    // both settings stay equal after a click here.
                    Set(keyWinSpaceOpacity, decimalValue);
                    // Resyncs the opacity check marks, because the clicked item has toggled only
                    // itself.
                    UpdateTitleBarOpacityMenu();
                };
                opacitySubMenu.Items.Add(opacityItem);
            }

            // Wave Opacity and Wave Speed submenus
            var waveOpacityMenu = new MenuItem { Header = "Title Bar Wave Opacity" };
            titleBarMenu.Items.Add(waveOpacityMenu);

            // Both lists are reset here. waveSpeedItems is filled by the speed loop that follows.
            waveOpacityItems = new List<MenuItem>();
            waveSpeedItems = new List<MenuItem>();
            for (int tenths = 0; tenths <= 10; tenths++)
            {
                int opacityPercent = tenths * 10;        // 0..100
                // For example, tenths 7 gives 0.7 with the label "70%".
                double opacityDecimal = tenths / 10.0;  // 0..1

                // even for opacity = 0 => "0% Invisible (disabled)"
                string label = (opacityPercent == 0)
                    ? "0% Invisible"
                    : $"{opacityPercent}%";

                var wOpItem = new MenuItem
                {
                    Header = label,
                    IsCheckable = true,
                    Tag = opacityDecimal
                };

                // Check if current titlebarWaveOpacity is near this
                double currentOpacity = GetDouble("titlebarWaveOpacity");
                // Clamps the stored value to 0..1, so an out-of-range value still checks an end
                // item. For example, 1.4 becomes 1 and checks 100%, and -0.2 checks 0%.
                if (currentOpacity < 0) currentOpacity = 0;
                if (currentOpacity > 1) currentOpacity = 1;

                if (Math.Abs(currentOpacity - opacityDecimal) < 0.001)
                    wOpItem.IsChecked = true;

                wOpItem.Click += (s, e) =>
                {
                    // Set new wave opacity
                    Set("titlebarWaveOpacity", opacityDecimal);
                    // Re-applies the check marks from config across the wave menus, so only the
                    // chosen opacity stays checked.
                    SyncWaveMenuChecks();
                };

                waveOpacityItems.Add(wOpItem);
                waveOpacityMenu.Items.Add(wOpItem);
            }

            var waveSpeedMenu = new MenuItem { Header = "Title Bar Wave Speed" };
            titleBarMenu.Items.Add(waveSpeedMenu);

            for (int spd = 0; spd <= 10; spd++)
            {
                // Speeds run from 0.0 to 5.0 seconds in 0.5 steps, giving 11 items; for example,
                // spd 3 gives 1.5.
                double speedSeconds = spd * 0.5; // 0..5.0 range
                // If speed=0 => "Off". If > 0 => e.g. "1.5 s"
                string label = (Math.Abs(speedSeconds) < 0.0001) ? "Off" : $"{speedSeconds:0.0} s";

                var wSpeedItem = new MenuItem
                {
                    Header = label,
                    IsCheckable = true,
                    Tag = speedSeconds
                };

                // Compare absolute speed to 'spd * 0.5'
                if (Math.Abs(Math.Abs(GetDouble("titlebarWaveSpeed")) - speedSeconds) < 0.5)
                    wSpeedItem.IsChecked = true;

                wSpeedItem.Click += (s, e) =>
                {
                    // Keeps the sign (the direction); a speed of 0 (Off) counts as horizontal.
                    OnWaveSpeedClick(s, e);
                    SyncWaveMenuChecks();
                };

                waveSpeedItems.Add(wSpeedItem);

                waveSpeedMenu.Items.Add(wSpeedItem);
            }

            
            // Wave Direction (Horizontal or Vertical):
            var waveDirMenu = new MenuItem { Header = "Title Bar Wave Direction" };
            titleBarMenu.Items.Add(waveDirMenu);

            // StaysOpenOnClick lets the user switch direction and watch the wave without reopening
            // the menu.
            waveHorizontalItem = new MenuItem { Header = "Horizontal", IsCheckable = true, StaysOpenOnClick = true };
            waveVerticalItem = new MenuItem { Header = "Vertical", IsCheckable = true, StaysOpenOnClick = true };

            // Initialize horizontal/vertical checks from param titlebarWaveSpeed sign
            double twSpeed = GetDouble("titlebarWaveSpeed");
            // The sign carries the direction: negative means horizontal and positive means
            // vertical. Zero is speed Off, which is shown as horizontal.
            if (twSpeed < 0)
            {
                waveHorizontalItem.IsChecked = true;
                waveVerticalItem.IsChecked = false;
            }
            else if (twSpeed > 0)
            {
                waveHorizontalItem.IsChecked = false;
                waveVerticalItem.IsChecked = true;
            }
            else
            {
                // If 0 => off => default to horizontal
                waveHorizontalItem.IsChecked = true;
                waveVerticalItem.IsChecked = false;
            }

            waveHorizontalItem.Click += (s, e) =>
            {
                float curSpeed = (float)GetDouble("titlebarWaveSpeed");
                float absSpeed = Math.Abs(curSpeed);
                // Keeps the magnitude and forces a negative sign. For example, 1.5 is stored as
                // -1.5, and -1.5 stays -1.5.
                Set("titlebarWaveSpeed", PrettyFloat(-absSpeed)); // negative => horizontal
                // Resyncs the direction and speed checks from the value just stored, so the other
                // direction item loses its check.
                SyncWaveMenuChecks();
            };

            waveVerticalItem.Click += (s, e) =>
            {
                float curSpeed = (float)GetDouble("titlebarWaveSpeed");
                float absSpeed = Math.Abs(curSpeed);
                // Forces a positive sign on the same magnitude; for example, -2.0 becomes 2.0.
                Set("titlebarWaveSpeed", PrettyFloat(absSpeed)); // positive => vertical
                SyncWaveMenuChecks();
            };

            waveDirMenu.Items.Add(waveHorizontalItem);
            waveDirMenu.Items.Add(waveVerticalItem);
            // =====================================================

            rippleOpacityMenu = new MenuItem { Header = "Ripple Opacity" };
            for (int tenths = 0; tenths <= 10; tenths++)
            {
                int percent = tenths * 10; // 0..100
                double decimalValue = tenths / 10.0; // store as 0..1

                // A ripple opacity of 0 is labelled "Off"; other steps show their percentage.
                string itemLabel = percent == 0 ? "0%      Off" : $"{percent}%";

                var ripItem = new MenuItem
                {
                    Header = itemLabel,
                    IsCheckable = true,
                    Tag = decimalValue,
                    IsChecked = Math.Abs(GetDouble("rippleOpacity") - decimalValue) < 0.001
                };
                ripItem.Click += (s, e) =>
                {
                    Set("rippleOpacity", decimalValue);
                    // Resyncs the ripple check marks after the new value is stored.
                    UpdateRippleOpacityMenu();
                };
                rippleOpacityMenu.Items.Add(ripItem);
            }

            // Holds the base easing styles, the slide/accordion/fade toggles, the two speed
            // submenus and a Done item, in that order.
            var rolloutRollupMenu = new MenuItem
            {
                Header = new TextBlock
                {
                    Text = "Rollout/Rollup Animation ...",
                    FontWeight = FontWeights.Bold,
                }
            };

            // Base Style submenu
            // Read current config
            GetAnimationConfig(out baseStyleSel, out bool addAcc, out bool addFade);

            // Add hybrid toggles
            additiveAccordion = new MenuItem
            {
                Header = "Add Accordion (Squeeze)",
                IsCheckable = true,
                IsChecked = addAcc,
                StaysOpenOnClick = true
            };
            // Both additive toggles start from the flags returned by GetAnimationConfig. Each one
            // is independent of the base style chosen.
            additiveFade = new MenuItem
            {
                Header = "Add Fade in/Fade Out",
                IsCheckable = true,
                IsChecked = addFade,
                StaysOpenOnClick = true
            };

            // Build base style items
            string[] baseOptions = { "None", "Linear", "CubicEase", "ElasticEase", "BackEase", "BounceEase" };
            // Filled so other code can keep only one base style checked. Each item's Tag holds the
            // raw style name, while "None" is shown as "None/Instant".
            baseItems = new List<MenuItem>();
            foreach (var b in baseOptions)
            {
                string header = (b == "None") ? "None/Instant" : b;
                var mi = new MenuItem
                {
                    Header = header,
                    IsCheckable = true,
                    IsChecked = string.Equals(baseStyleSel, b, StringComparison.OrdinalIgnoreCase),
                    Tag = b,
                    StaysOpenOnClick = true
                };
                // The other base items are cleared by hand because MenuItem has no radio grouping
                // of its own. baseStyleSel is updated before persisting.
                mi.Click += (s, e) =>
                {
                    baseStyleSel = b;
                    OnBaseEasingClick(s, e);
                    LogMessage("Set base rollout/rollup animation style to: " + b);
                };
                baseItems.Add(mi);
                rolloutRollupMenu.Items.Add(mi);
            }

            // Separator
            rolloutRollupMenu.Items.Add(new Separator());

            // Toggle: Slide icons with rollout
            slideIconsMenuItem = new MenuItem
            {
                Header = "Slide Icons with Window Rollout",
                IsCheckable = true,
                IsChecked = GetInt("slideIconsWithWindow") != 0,
                StaysOpenOnClick = true
            };
            // Rolling-out behaviour affects icon placement, so the folder view is reloaded after
            // the toggle is handled.
            slideIconsMenuItem.Click += (s, e) =>
            {
                OnSlideIconsClick(s, e);
                _ = Dispatcher.BeginInvoke(new Action(() => { CleanupCaptures(); LoadFolderContents(); }));
            };
            rolloutRollupMenu.Items.Add(slideIconsMenuItem);

            // Hook up toggles
            additiveAccordion.Click += (s, e) =>
            {
                // The checkable item has already flipped its own check mark.
                OnAccordionClick(s, e);
                // Logged after the toggle handler runs, so the log line follows any config change
                // it made.
                LogMessage("Toggled accordion squeeze animation modifier");
            };
            rolloutRollupMenu.Items.Add(additiveAccordion);            

            additiveFade.Click += (s, e) =>
            {
                OnFadeClick(s, e);
                LogMessage("Toggled transparency/opacity fade in and out animation modifier");
            };
            rolloutRollupMenu.Items.Add(additiveFade);

            // StaysOpenOnClick on both speed submenus lets the user set rollout and rollup speeds
            // in one visit.
            var rolloutSpeedMenu = new MenuItem { Header = "Rollout Speed (seconds)", StaysOpenOnClick = true };
            var rollupSpeedMenu = new MenuItem { Header = "Rollup  Speed (seconds)", StaysOpenOnClick = true };

            // These local lists are captured by the submenu handlers, and each handler clears only
            // the items of its own submenu.
            var rolloutItems = new List<MenuItem>();
            var rollupItems = new List<MenuItem>();                       

            // Helper: build one submenu (0.0..5.0 in 0.5 increments)
            Action<MenuItem, List<MenuItem>, bool> BuildAnimSubmenu = (parent, items, isRollout) =>
            {
                // 0.5 steps are exact in binary, so this yields 11 values from 0.0 to 5.0. The
                // bound of 5.01 makes sure 5.0 is included.
                for (double i = 0.0; i <= 5.01; i += 0.5)
                {
                    // Copied per iteration, so each handler keeps its own value instead of the
                    // final loop value.
                    double val = i;
                    // Only the first step is exactly 0.0, and it gets the "Instant" suffix.
                    string display = (i == 0.0) ? $"{val:0.0}   Instant" : $"{val:0.0}";
                    var mi = new MenuItem
                    {
                        Header = display,
                        IsCheckable = true,
                        Tag = val,
                        StaysOpenOnClick = true // let them modify both
                    };
                    mi.Click += (s, e) =>
                    {
                        // Radio within this submenu only (other submenu is independent)
                        for (int k = 0; k < items.Count; k++) items[k].IsChecked = false;
                        // Set explicitly because a checkable item flips its own check before Click
                        // fires. Clicking an already checked item would otherwise leave it
                        // unchecked after the clearing loop.
                        mi.IsChecked = true;

                        // Save to config:
                        if (isRollout)
                        {
                            // Rollout and rollup speeds are stored under separate keys, so each
                            // submenu changes only its own value.
                            Set("rolloutSpeed", val);
                            LogMessage("Rollout animation speed set to: " + val);
                        }
                        else
                        {
                            Set("rollupSpeed", val);
                            LogMessage("Rollup animation speed set to: " + val);
                        }
                    };
                    items.Add(mi);
                    parent.Items.Add(mi);
                }
            };

            // Build both submenus
            BuildAnimSubmenu(rolloutSpeedMenu, rolloutItems, true);
            BuildAnimSubmenu(rollupSpeedMenu, rollupItems, false);

            // After building the items, pick the closest match from config (instead of expecting checked defaults)
            Action<List<MenuItem>, double> PickClosest = (items, target) =>
            {
                MenuItem best = null;
                double bestDist = double.MaxValue;

                foreach (var mi in items)
                {
                    // Every item built by BuildAnimSubmenu stores a double in Tag, so this
                    // unboxing cast holds for these lists.
                    double val = (double)mi.Tag;
                    double d = Math.Abs(val - target);
                    if (d < bestDist)
                    {
                        bestDist = d;
                        best = mi;
                    }
                }

                // Clear, then select closest
                foreach (var mi in items)
                    mi.IsChecked = false;

                if (best != null)
                    best.IsChecked = true;
            };

            // Select from current config
            PickClosest(rolloutItems, GetDouble("rolloutSpeed"));
            PickClosest(rollupItems, GetDouble("rollupSpeed"));

            rolloutRollupMenu.Items.Add(new Separator());

            rolloutRollupMenu.Items.Add(rolloutSpeedMenu);
            rolloutRollupMenu.Items.Add(rollupSpeedMenu);

            // =========================================== Done (Close)
            rolloutRollupMenu.Items.Add(new Separator());
            // The click only logs. Closing comes from the default MenuItem behaviour, because this
            // item does not set StaysOpenOnClick.
            var doneRolloutItem = new MenuItem { Header = "Done (Close)" };
            doneRolloutItem.Click += (s, e) =>
            {
                LogMessage("Done (rollout/rollup animation close)");
            };
            rolloutRollupMenu.Items.Add(doneRolloutItem);

            contextMenu.Items.Add(rolloutRollupMenu);

            var iconCellPropertiesMenu = new MenuItem
            {
                Header = new TextBlock { Text = "Icon/Cell Properties ...", FontWeight = FontWeights.Bold }
            };

            contextMenu.Items.Add(iconCellPropertiesMenu);

            // The single-click item built near the top of the method becomes the first entry here.
            iconCellPropertiesMenu.Items.Add(singleClickMenuItem);

            // Fruit Mode (F2)
            fruitModeMenuItem = new MenuItem
            {
                Header = "Fruit Mode (IOS look)",
                IsCheckable = true,
                IsChecked = GetInt("fruitMode") != 0,   // 0 = off, 1 = on
                StaysOpenOnClick = true,                // <-- keep open so user can try other things
                InputGestureText = "[F2]"
            };
            // The click only calls ToggleFruitMode, and "[F2]" is shown as the matching key.
            fruitModeMenuItem.Click += (s, e) =>
            {
                ToggleFruitMode();
            };
            iconCellPropertiesMenu.Items.Add(fruitModeMenuItem);

            iconCellPropertiesMenu.Items.Add(rippleOpacityMenu);

            var hoverMagnificationMenu = new MenuItem { Header = "Hover Magnification", StaysOpenOnClick = true };

            // Each label maps to the value stored in "iconSizeIncreasePercentage"; for example,
            // "Normal" stores 0.33.
            var opts = new (string label, double increase)[] {
                ("None", 0.0),
                ("Small", 0.1),
                ("Normal", 0.33),
                ("Large", 0.5),
                ("Extra Large", 0.75),
                ("Way Too Big", 1.0)
            };

            // Keep a local list of (MenuItem, value) so we can re-check them later
            magnifySizeItems = new List<(MenuItem mi, double val)>();
            // Read once, so every option's initial check is tested against the same value.
            double currentIncrease = GetDouble("iconSizeIncreasePercentage");
            foreach (var opt in opts)
            {
                var optItem = new MenuItem
                {
                    Header = opt.label,           // "Small", "Normal", etc.
                    IsCheckable = true,
                    IsChecked = Math.Abs(currentIncrease - opt.increase) < 0.001,
                    StaysOpenOnClick = true,
                    ToolTip = $"iconSizeIncreasePercentage={opt.increase}"
                };
                optItem.Click += (s, e) =>
                {
                    // Read "before" to avoid competing races
                    double before = Math.Max(0.0, GetDouble("iconSizeIncreasePercentage"));
                    double after = Math.Max(0.0, opt.increase);

                    LogMessage("Changed iconSizeIncreasePercentage from " + PrettyFloat(before) + " to " + PrettyFloat(after));

                    Set("iconSizeIncreasePercentage", PrettyFloat(opt.increase));

                    // Do not recompute layout inside config-changed handling; redraw here once.
                    _ = Dispatcher.BeginInvoke(new Action(() => { CleanupCaptures(); LoadFolderContents(); }));
                };
                magnifySizeItems.Add((optItem, opt.increase));
                hoverMagnificationMenu.Items.Add(optItem);
            }

            // "Icon Size" parent menu
            var iconScaleMenu = new MenuItem { Header = "Icon Size", StaysOpenOnClick = true };

            // Disabled, non-clickable read-only header that shows the CURRENT iconSizePercentage
            currentIconSizeHeaderItem = new MenuItem
            {
                IsEnabled = false,   // greyed/info-only
                Focusable = false
            };

            UpdateIconSizeHeader();

            // Refresh when the submenu opens (covers ESC/outside click that we didn't "see")
            iconScaleMenu.SubmenuOpened += OnIconSizeMenuOpened;

            // Insert at the top of the submenu
            iconScaleMenu.Items.Insert(0, currentIconSizeHeaderItem);

            // Separator after the header
            iconScaleMenu.Items.Add(new Separator());

            // "Make Icon Cell Square"
            var makeIconCellSquareItem = new MenuItem
            {
                Header = "Make Icon Cell Square", 
                InputGestureText = "[F3]"
            };
            // The F3 gesture text is display only; the click calls MakeIconCellSquare.
            makeIconCellSquareItem.Click += (s, e) => MakeIconCellSquare();
            iconScaleMenu.Items.Add(makeIconCellSquareItem);

            iconScaleMenu.Items.Add(new Separator()); // Add separator after "Make Icon Cell Square"

            // 0..20 steps (0%, 5%, ..., 100%)
            iconSizeItems = new List<MenuItem>();

            // Builds 21 values from 0 to 1 in 0.05 steps by multiplying an integer. Products such
            // as 3 * 0.05 are not exact in binary, which is why the checks and label thresholds
            // below use small tolerances.
            foreach (var perc in Enumerable.Range(0, 21).Select(i => i * 0.05))
            {
                // menu label
                string header = (perc <= 0.0001) ? "0% - Invisible" : (perc >= 0.9999 ? "100% - Full Size" : $"{(int)(perc * 100)}%");

                var miItem = new MenuItem
                {
                    Header = header,
                    IsCheckable = true,
                    StaysOpenOnClick = true,
                    // Set initial check state directly here:
                    IsChecked = Math.Abs(GetDouble("iconSizePercentage") - perc) < 0.0001,
                    Tag = perc
                };

                miItem.Click += (s, e) =>
                {
                    // Freeze title bar motion while the user is clicking menu items
                    titlebarInteractionFreezeUntilUtc = DateTime.UtcNow.AddMilliseconds(1500);

                    // Single source of truth: key 'iconSizePercentage' (0..1). Keep iconScalePercentage behavior for legacy.
                    Set("iconSizePercentage", PrettyFloat(perc));

                    // Also writes the 0..100 form of the same size, so the 25% item stores 25
                    // here.
                    Set("iconScalePercentage", perc * 100.0); // legacy compat (0..100)

                    // Do not recompute layout inside config-changed handling; redraw here once.
                    _ = Dispatcher.BeginInvoke(new Action(() => { CleanupCaptures(); LoadFolderContents(); }));

                    LogMessage("Changed iconSizePercentage from " + GetDouble("iconSizePercentage") + " to " + PrettyFloat(perc));
                };

                iconSizeItems.Add(miItem);
                iconScaleMenu.Items.Add(miItem);
            }

            // Compute SQUARE-CELL PERCENT for the CURRENT grid and cell width,
            // then insert it at its sorted position (or mark the matching existing entry).
            // It accounts for icon transform scaling and text height.

            // width of one cell = wpf window - non-cell margins from left edge to first cell and from last cell to right edge.
            try
            {
                // Only grid mode (columns above 0) gets a square-cell entry; list mode (0) skips
                // it.
                int columns = GetInt("gridColumns");
                if (columns > 0)
                {
                    // Results outside 0..100 are ignored, and no extra item is added for them.
                    int squarePerc = GetSquareCellIconPercent(columns);
                    if (squarePerc >= 0 && squarePerc <= 100)
                    {
                        // For example, a square-cell result of 37 becomes 0.37, which falls
                        // between the 35% and 40% items.
                        double squarePct = squarePerc / 100.0;
                        var squareCellItem = new MenuItem
                        {
                            Header = $"{squarePerc}% [SQUARE CELL]",
                            IsCheckable = true,
                            StaysOpenOnClick = true,
                            IsChecked = Math.Abs(GetDouble("iconSizePercentage") - squarePct) < 0.0001,
                            Tag = squarePct,
                            ToolTip = "Auto (square) for current grid/width"
                        };
                        // Unlike the plain size items, this item calls MakeIconCellSquare instead
                        // of writing iconSizePercentage directly.
                        squareCellItem.Click += (s, e) => MakeIconCellSquare();

                        // If an existing item has exactly this percent, relabel it as the square-cell entry;
                        // otherwise insert the new item at its sorted position.
                        bool mergedIntoExisting = false;

                        // try to find an existing item with exactly the same Tag
                        for (int i = 0; i < iconSizeItems.Count; i++)
                        {
                            var mi = iconSizeItems[i];

                            // Defensive in case some tags were null or something unexpected:
                            if (mi == null || mi.Tag == null) continue;

                            // Only items whose Tag is a double are compared; other Tag types are
                            // skipped.
                            if (mi.Tag is double tagVal)
                            {
                                // compare with small epsilon
                                if (Math.Abs(tagVal - squarePct) < 0.0001)
                                {
                                    // We found an existing item that has exactly the same %.
                                    // => rename that item to show "[SQUARE CELL]" appended
                                    mi.Header = $"{squarePerc}% [SQUARE CELL]";
                                    mi.ToolTip = "Auto (square) for current grid/width";

                                    // This item will show the check mark if it matches config
                                    mi.IsChecked = (Math.Abs(GetDouble("iconSizePercentage") - squarePct) < 0.0001);

                                    mergedIntoExisting = true;
                                    break;
                                }
                            }
                        }

                        if (!mergedIntoExisting)
                        {
                            // no matching item => insert the new special item at sorted position
                            for (int i = 0; i < iconSizeItems.Count; i++)
                            {
                                var mi = iconSizeItems[i];

                                // Defensive in case some tags were null or something unexpected:
                                if (mi == null || mi.Tag == null) continue;

                                if (mi.Tag is double tagVal)
                                {
                                    // The items are in ascending order, so the first one at or
                                    // above the square value is where the new item goes. For 0.37
                                    // this is the 40% item, so the new entry appears between 35%
                                    // and 40%.
                                    if (tagVal >= squarePct)
                                    {
                                        iconSizeItems.Insert(i, squareCellItem);
                                        // The menu position is found with IndexOf, because the
                                        // submenu begins with the header, separators and the Make
                                        // Icon Cell Square item. A list index would not match the
                                        // menu index.
                                        iconScaleMenu.Items.Insert(iconScaleMenu.Items.IndexOf(mi), squareCellItem);
                                        mergedIntoExisting = true;
                                        break;
                                    }
                                }
                            }
                            if (!mergedIntoExisting) // if not inserted earlier => put at end
                            {
                                // Used only when no existing item has a Tag at or above the square
                                // value.
                                iconSizeItems.Add(squareCellItem);
                                iconScaleMenu.Items.Add(squareCellItem);
                            }
                        }
                    }
                }
            }
            catch { /* non-fatal */ }


            // Icon Saturation submenu
            var saturationMenu = new MenuItem { Header = "Icon Saturation", StaysOpenOnClick = true };

            // Nine saturation steps from 0% to 200% in 25% steps, stored as factors from 0 to 2.
            iconSaturationItems = new List<MenuItem>();
            // 0..200 steps of 25 => [0..8]
            for (int p = 0; p <= 200; p += 25)
            {
                // For example, p 75 gives the factor 0.75 with the plain label "75%". Only 0, 100
                // and 200 get descriptive labels.
                double factor = p / 100.0;
                string label = p == 0
                    ? "0% - Grayscale"
                    : p == 100
                        ? "100% - Normal"
                        : p == 200
                            ? "200% - Extra Vibrant"
                            : $"{p}%";

                var miSat = new MenuItem
                {
                    Header = label,
                    IsCheckable = true,
                    StaysOpenOnClick = true,
                    // Set initial check based on how close config is to 'factor'
                    IsChecked = Math.Abs(GetDouble("iconSaturation") - factor) < 0.0001,
                    Tag = factor
                };
                miSat.Click += (s, e) =>
                {
                    Set("iconSaturation", PrettyFloat(factor));
                    // The icons are reloaded so the new saturation is applied to the redrawn
                    // cells.
                    _ = Dispatcher.BeginInvoke(new Action(() => { CleanupCaptures(); LoadFolderContents(); }));
                };
                iconSaturationItems.Add(miSat);
                saturationMenu.Items.Add(miSat);
            }

            // Add them to the Icon/Cell Properties menu
            iconCellPropertiesMenu.Items.Add(iconScaleMenu);
            iconCellPropertiesMenu.Items.Add(saturationMenu);
            iconCellPropertiesMenu.Items.Add(hoverMagnificationMenu);

            // Row Justification submenu

            var rowJustificationMenu = new MenuItem { Header = "Row Justification", StaysOpenOnClick = true };

            // We store references so we can toggle them afterwards
            rowJustItems = new List<MenuItem>();

            // Tags 0, 1 and 2 match the values each item writes to "rowJustification": Left,
            // Center and Right.
            var itemLeft = new MenuItem
            {
                Header = "Left",
                IsCheckable = true,
                StaysOpenOnClick = true,
                Tag = 0
            };
            // After each write, SyncRowJustificationChecks resets the three check marks so only
            // the matching one stays checked.
            itemLeft.Click += (s, e) => { Set("rowJustification", 0); SyncRowJustificationChecks(); };

            var itemCenter = new MenuItem
            {
                Header = "Center",
                IsCheckable = true,
                StaysOpenOnClick = true,
                Tag = 1
            };
            itemCenter.Click += (s, e) => { Set("rowJustification", 1); SyncRowJustificationChecks(); };

            var itemRight = new MenuItem
            {
                Header = "Right",
                IsCheckable = true,
                StaysOpenOnClick = true,
                Tag = 2
            };
            itemRight.Click += (s, e) => { Set("rowJustification", 2); SyncRowJustificationChecks(); };

            // The list must hold all three items before the initial sync below, which sets their
            // checks from config.
            rowJustItems.Add(itemLeft);
            rowJustItems.Add(itemCenter);
            rowJustItems.Add(itemRight);

            // Initialize check states:
            SyncRowJustificationChecks();

            rowJustificationMenu.Items.Add(itemLeft);
            rowJustificationMenu.Items.Add(itemCenter);
            rowJustificationMenu.Items.Add(itemRight);

            iconCellPropertiesMenu.Items.Add(rowJustificationMenu);

            iconCellPropertiesMenu.Items.Add(new Separator());

            // 3D Effects

            // Add a few handy animation presets (2D/3D)
            effects = new[]
{
                ("Magnify", "ORIGINAL_MAGNIFY"),
                ("Pop Bounce", "POP_BOUNCE"),
                ("Jelly Wobble", "JELLY_WOBBLE"),
                ("Glow", "GLOW_PULSE"),
                ("Horizontal Spin", "FLIP_Y_360"),
                ("Vertical Spin", "FLIP_X_360"),
                ("Rotation Spin", "SPIN_Z"),
                ("Hover and Float", "BOB"),
                ("Tilt Wobble", "TILT_WOBBLE"),
                ("Lift", "LIFT_TRANSLATE"),
            };

            // Keyed by animation token and compared case-insensitively, so a stored "bob" matches
            // the "BOB" item.
            effectItems = new Dictionary<string, MenuItem>(StringComparer.OrdinalIgnoreCase);

            // Read current selection as a SET (order-independent)
            var currentTokens = GetCellAnimationTokenSetFromConfig();
            // Each effect is a checkable toggle placed directly in the Icon/Cell Properties
            // submenu. A checked item means its token is in the stored set, and the effects are
            // not exclusive.
            foreach (var eff in effects)
            {
                var mi = new MenuItem
                {
                    Header = eff.label,
                    IsCheckable = true,
                    IsChecked = currentTokens.Contains(eff.key),
                    Tag = eff.key,
                    StaysOpenOnClick = true
                };
                mi.Click += (s, e) =>
                {
                    // The set is read again from config on every click rather than taken from the
                    // snapshot above, so changes made since the menu was built are kept.
                    var tokens = GetCellAnimationTokenSetFromConfig();

                    // Toggle this token on/off
                    if (tokens.Contains(eff.key)) tokens.Remove(eff.key);
                    else tokens.Add(eff.key);

                    // Re-apply as a List<string> in multi-mode ("," delimiter)
                    ApplyCellAnimationTokenSet(tokens);

                    // Refresh all checkmarks to reflect the set
                    RefreshEffectCheckStates();
                };
                // Assigned through the indexer, so a repeated key would replace the earlier item
                // instead of throwing.
                effectItems[eff.key] = mi;
                iconCellPropertiesMenu.Items.Add(mi);
            }
            iconCellPropertiesMenu.Items.Add(new Separator());
            var doneIconCellPropertiesItem = new MenuItem { Header = "Done (Close)" };
            // The empty handler relies on the default click behaviour to close the menu.
            doneIconCellPropertiesItem.Click += (s, e) => { };
            iconCellPropertiesMenu.Items.Add(doneIconCellPropertiesItem);

            // 3D context menu
            var threeDEffectsMenu = BuildThreeDEffectsMenu();
            contextMenu.Items.Add(threeDEffectsMenu);


            contextMenu.Items.Add(new Separator());

            // Open Special Folders:            
            var openSpecialFoldersMenu = new MenuItem { Header = "Open Special Folders ..." };
            var openFolderItem = new MenuItem { Header = "IconDock Folder" };
            openFolderItem.Click += (s, e) =>
            {
                // Opens the application's base directory, taken from the current AppDomain.
                var folder = AppDomain.CurrentDomain.BaseDirectory;
                LogMessage("Open IconDock folder => " + folder);
                // A failed launch is only logged; the menu carries on.
                try { Process.Start("explorer.exe", folder); }
                catch (Exception ex) { LogMessage("Error launching explorer: " + ex.Message); }
            };
            openSpecialFoldersMenu.Items.Add(openFolderItem);

            var winAppItem = new MenuItem { Header = "Windows Applications Folder" };
            winAppItem.Click += (sender, args) =>
            {
                LogMessage("Open Windows Apps folder (shell:AppsFolder)");
                try { Process.Start("explorer.exe", "shell:AppsFolder"); }
                catch (Exception ex) { LogMessage("Error launching explorer: " + ex.Message); }
            };
            openSpecialFoldersMenu.Items.Add(winAppItem);

            var desktopItem = new MenuItem { Header = "Merged (System & User) Desktop" };
            desktopItem.Click += (sender, args) =>
            {
                LogMessage("Open Merged Desktop (shell:Desktop)");
                try { Process.Start("explorer.exe", "shell:Desktop"); }
                catch (Exception ex) { LogMessage("Error launching explorer: " + ex.Message); }
            };
            openSpecialFoldersMenu.Items.Add(desktopItem);

            var systemItem = new MenuItem { Header = "Master Windows Settings" };
            systemItem.Click += (sender, args) =>
            {
                LogMessage("Open God Mode (shell:::{ED7BA470-8E54-465E-825C-99712043E01C})");
                try { Process.Start("explorer.exe", "shell:::{ED7BA470-8E54-465E-825C-99712043E01C}"); }
                catch (Exception ex) { LogMessage("Error launching explorer: " + ex.Message); }
            };
            openSpecialFoldersMenu.Items.Add(systemItem);

            var themePresetsItem = new MenuItem { Header = "Theme Presets" };
            themePresetsItem.Click += (sender, args) =>
            {
                // The Presets folder is found next to the executing assembly's file, not through
                // the AppDomain base directory.
                var folder = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Presets");
                LogMessage("Open Presets folder => " + folder);
                // The array overload passes the folder as one argument, so a path with spaces
                // reaches explorer.exe as a single argument.
                try { Process.Start("explorer.exe", new[] { folder }); }
                catch (Exception ex) { LogMessage("Error launching explorer: " + ex.Message); }
            };
            openSpecialFoldersMenu.Items.Add(themePresetsItem);

            contextMenu.Items.Add(openSpecialFoldersMenu);

            // Fonts ...
            var fontsMenu = new MenuItem { Header = "Font Selection ..." };

            var globalFontMenuItem = new MenuItem { Header = "Global Font Family ..." };
            // Each font entry calls its own dialog handler.
            globalFontMenuItem.Click += (s, e) => OnChooseFontFamilyClick(s, e);
            fontsMenu.Items.Add(globalFontMenuItem);

            var titleFontMenuItem = new MenuItem { Header = "Title Bar Font/Size/Style ..." };
            titleFontMenuItem.Click += (s, e) => OnTitlebarFontClick(s, e);
            fontsMenu.Items.Add(titleFontMenuItem);

            var sectionFontMenuItem = new MenuItem { Header = "Section Font/Size/Style ..." };
            sectionFontMenuItem.Click += (s, e) => OnSeparatorFontClick(s, e);
            fontsMenu.Items.Add(sectionFontMenuItem);

            var iconTextFontMenuItem = new MenuItem { Header = "Icon Text Font/Size/Style ..." };
            iconTextFontMenuItem.Click += (s, e) => OnIconTextFontClick(s, e);
            fontsMenu.Items.Add(iconTextFontMenuItem);

            contextMenu.Items.Add(fontsMenu);

            #region After fonts

            // Build the single Save Location (File Save) drop-down item
            contextMenu.Items.Add(saveLocationMenu);
            #endregion

            // Build the tail menu items with saved references
            sepTailTop = new Separator();
            sepBetweenSaveAndAbout = new Separator();

            miSaveRefresh = new MenuItem { Header = "Save/Refresh" };
            miSaveRefresh.Click += (s, e) => OnSaveClick(s, e);

            miApplyDefaults = new MenuItem { Header = "Apply Factory Defaults (excluding size, position and column count)" };
            miApplyDefaults.Click += (s, e) => ResetConfig();

            miAbout = new MenuItem { Header = "About IconDock" };
            miAbout.Click += (s, e) =>
            {
                _ = Dispatcher.BeginInvoke(new Action(ShowAboutDialog));
            };

            miExit = new MenuItem { Header = "Exit/Quit/Close IconDock" };
            miExit.Click += (s, e) =>
            {
                // Exit is queued so the menu's click handling finishes before OnExitClick runs.
                // The handler receives null for both sender and args.
                _ = Dispatcher.BeginInvoke(new Action(() => OnExitClick(null, null)));
            };



            // Handlers run in subscription order, so OnContextMenuOpened runs before the logging
            // handler, and OnContextMenuClosed runs before ReleaseFrozenWave.
            contextMenu.Opened += OnContextMenuOpened;
            contextMenu.Closed += OnContextMenuClosed;

            contextMenu.Opened += (_, __) =>
            {
                LogSubmenuStates("ContextMenu Opened");                
            };

            contextMenu.Closed += (_, __) =>
            {
                // Release cached wave snapshot for next menu open
                //    => Next open picks a new "random" sample, etc.
                //    => and the title bar gets back what the frozen wave painted over it.
                ReleaseFrozenWave();
            };

            // Both borders share this one instance, so a check mark changed from either place is
            // shown from both.
            contentBorder.ContextMenu = contextMenu;
            borderTitle.ContextMenu = contextMenu;

        }
        #endregion

    }

}
