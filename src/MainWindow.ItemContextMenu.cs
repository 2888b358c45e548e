/*
 * Builds and runs the right-click menus of item tiles in the window, and reorders the shared item
 * list `finalItems` from them. `WireItemContextMenu` records the clicked tile and attaches a menu
 * from `CreateItemContextMenu`. That menu carries lazily filled "Move Icon Before/After" submenus
 * plus remove, rename and Windows Properties entries, and `AttachSeparatorMenuAugmentations` then
 * adds separator entries to it. Every move or edit changes `finalItems` and the row-start maps
 * `_rowStartSet` and `_separatorNameByRowStart` (both keyed by file name, not full path), then
 * saves and calls `LoadFolderContents` to rebuild the view. The flags `contextMenuOpened` and
 * `suppressRollUp` and the counter `_dialogGuardCount` coordinate overlay behaviour while a menu
 * or dialog is open.
 */
#pragma warning disable CS8602
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace IconDockWpf
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the menu "Move Section Before/After" listing only VISIBLE sections.
        /// Each row-start item triggers MoveSectionRelative.
        /// </summary>
        private void PopulateSectionTargetsSubmenu(MenuItem root, bool insertBefore)
        {
            // Any exception while building the submenu is logged, so the caller never sees it.
            try
            {
                // The submenu is rebuilt from scratch on each call, so it always reflects the
                // current section layout rather than the one at menu creation.
                root.Items.Clear();
                var sections = BuildSectionsFromRowStarts();
                if (sections == null || sections.Count == 0)
                {
                    root.Items.Add(new MenuItem { Header = "(no sections)", IsEnabled = false });
                    return;
                }

                // Find current section by its row-start base name
                var cur = sections.FirstOrDefault(s => string.Equals(s.RowStartBaseName, _separatorContextRowStartBaseName, StringComparison.OrdinalIgnoreCase));
                // The current section is the one whose row-start base name matches
                // `_separatorContextRowStartBaseName`, compared case-insensitively. If none
                // matches, only a disabled placeholder is shown.
                if (cur == null)
                {
                    root.Items.Add(new MenuItem { Header = "(current section not found)", IsEnabled = false });
                    return;
                }

                var visibleRows = GetVisibleSeparatorRowIndices();
                // A target must differ from the current section, have a non-negative row index,
                // and sit on a row that `GetVisibleSeparatorRowIndices` reports as visible.
                var eligible = sections.Where(s => s != cur && s.RowIndex >= 0 && visibleRows.Contains(s.RowIndex)).ToList();

                if (eligible.Count == 0)
                {
                    root.Items.Add(new MenuItem { Header = "(no visible sections)", IsEnabled = false });
                    return;
                }

                foreach (var tgt in eligible)
                {
                    var mi = new MenuItem { Header = tgt.Label };
                    // Only base names are captured, not indices. `MoveSectionRelative` looks both
                    // sections up again when clicked, so index shifts between opening the menu and
                    // clicking do not misplace the move.
                    string sourceBase = cur.RowStartBaseName;
                    string targetBase = tgt.RowStartBaseName;
                    mi.Click += (ss, ee) =>
                    {
                        // A failing move is logged instead of escaping the click handler.
                        try { MoveSectionRelative(sourceBase, targetBase, insertBefore); }
                        catch (Exception ex) { LogMessage("MoveSectionRelative error: " + ex.Message); }
                    };
                    root.Items.Add(mi);
                }
            }
            catch (Exception ex)
            {
                LogMessage("PopulateSectionTargetsSubmenu error: " + ex.Message);
            }
        }

        /// <summary>
        /// Moves the entire section identified by its row-start base name
        /// to immediately BEFORE or AFTER the target section (by row-start base name).
        /// </summary>
        private void MoveSectionRelative(string sourceRowStartBaseName, string targetRowStartBaseName, bool insertBefore)
        {
            // Empty names, moving a section relative to itself (case-insensitive), or an empty
            // list all return without saving or reloading.
            if (string.IsNullOrEmpty(sourceRowStartBaseName) || string.IsNullOrEmpty(targetRowStartBaseName)) return;
            if (string.Equals(sourceRowStartBaseName, targetRowStartBaseName, StringComparison.OrdinalIgnoreCase)) return;
            if (finalItems == null || finalItems.Count == 0) return;

            var sections = BuildSectionsFromRowStarts();
            if (sections == null || sections.Count == 0) return;

            var src = sections.FirstOrDefault(s => string.Equals(s.RowStartBaseName, sourceRowStartBaseName, StringComparison.OrdinalIgnoreCase));
            var tgt = sections.FirstOrDefault(s => string.Equals(s.RowStartBaseName, targetRowStartBaseName, StringComparison.OrdinalIgnoreCase));
            if (src == null || tgt == null) return;

            // Section bounds are inclusive. For example, StartIndex 3 and EndIndex 5 give len 3
            // and copy items 3, 4 and 5.
            int len = src.EndIndex - src.StartIndex + 1;
            var segment = new List<Dictionary<string, object>>(len);
            for (int i = src.StartIndex; i <= src.EndIndex; i++)
                segment.Add(finalItems[i]);

            // The source block is removed before the target is located again, so the insert index
            // refers to the shortened list.
            finalItems.RemoveRange(src.StartIndex, len);

            // Sections are recomputed because the removal shifts later indices. For example, a
            // source at 2..4 and a target at 7..9 leave the target at 4..6 after removal.
            sections = BuildSectionsFromRowStarts();
            tgt = sections.FirstOrDefault(s => string.Equals(s.RowStartBaseName, targetRowStartBaseName, StringComparison.OrdinalIgnoreCase));
            // If the target can no longer be found, the block is appended at the end instead of
            // being lost, and the result is still saved.
            if (tgt == null)
            {
                finalItems.AddRange(segment);
                SaveOrder();
                LoadFolderContents();
                return;
            }

            // Before puts the block at the target's first index, and after puts it one past the
            // target's last index. The result is then clamped to 0..Count.
            int insertIndex = insertBefore ? tgt.StartIndex : (tgt.EndIndex + 1);
            if (insertIndex < 0) insertIndex = 0;
            if (insertIndex > finalItems.Count) insertIndex = finalItems.Count;

            finalItems.InsertRange(insertIndex, segment);
            // Order is persisted first, then the view is rebuilt from the updated list.
            SaveOrder();
            LoadFolderContents();
        }

        /// <summary>
        /// Moves the entire section identified by its row-start base name
        /// to the absolute TOP/BOTTOM of the list.
        /// </summary>
        private void MoveSectionToExtremeByRowStart(string sourceRowStartBaseName, bool toTop)
        {
            // Empty names or an empty list make this a no-op.
            if (string.IsNullOrEmpty(sourceRowStartBaseName)) return;
            if (finalItems == null || finalItems.Count == 0) return;

            var sections = BuildSectionsFromRowStarts();
            if (sections == null || sections.Count == 0) return;

            var src = sections.FirstOrDefault(s => string.Equals(s.RowStartBaseName, sourceRowStartBaseName, StringComparison.OrdinalIgnoreCase));
            if (src == null) return;

            int len = src.EndIndex - src.StartIndex + 1;
            var segment = new List<Dictionary<string, object>>(len);
            for (int i = src.StartIndex; i <= src.EndIndex; i++)
                segment.Add(finalItems[i]);

            finalItems.RemoveRange(src.StartIndex, len);

            // If multi-row, compute starts using existing mechanism
            ComputeSectionStartIndices();

            // After removal, top is index 0 and bottom is the current Count, so the clamps below
            // leave the value unchanged.
            int insertIndex = toTop ? 0 : finalItems.Count;
            if (insertIndex < 0) insertIndex = 0;
            if (insertIndex > finalItems.Count) insertIndex = finalItems.Count;

            finalItems.InsertRange(insertIndex, segment);

            // As in MoveSectionToExtreme, the item that used to be first becomes a row start, so it
            // does not merge into the end of the moved block.
            if (toTop && len < finalItems.Count && finalItems[len].TryGetValue("ItemPath", out var nextPathObj) && nextPathObj is string np && !string.IsNullOrEmpty(np))
            {
                // With toTop, finalItems[len] is the item that was first before the move. For
                // example, a 3-item block puts it at index 3. Its file name, not its full path, is
                // added to a lazily created case-insensitive set.
                if (_rowStartSet == null)
                    _rowStartSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _rowStartSet.Add(System.IO.Path.GetFileName(np));
            }
            // The new order is saved, then the view is rebuilt.
            SaveOrder();
            LoadFolderContents();
        }

        // Helper method that checks if 'child' is a descendant of 'ancestor'.
        private static bool IsDescendantOf(DependencyObject child, DependencyObject ancestor)
        {
            // Walks up the visual parent chain from child. It returns true when child itself is
            // the ancestor, and false once the root is passed or child starts as null.
            while (child != null)
            {
                if (child == ancestor)
                    return true;
                child = VisualTreeHelper.GetParent(child);
            }
            return false;
        }

        /// <summary>
        /// Returns a `DialogGuard` for this window. Callers wrap `ConfirmBox` and `InputBox` calls
        /// in `using` so the guard is disposed as soon as the dialog returns. The menu Closed
        /// handlers read `_dialogGuardCount` to tell whether a dialog is active.
        /// </summary>
        private IDisposable BeginDialogGuard()
        {
            return new DialogGuard(this);
        }

        // The tile whose context menu is open.
        private FrameworkElement currentlyRightClickedItem;

        /// <summary>
        /// Attaches an individual context menu (right-click) to an element
        /// representing the item, separate from the black rectangle.
        /// </summary>
        private void WireItemContextMenu(FrameworkElement targetElement, string itemPath, bool isDirectory, bool isGridMode, double sizeIncreasePercentage)
        {
            // Without a target element, nothing is wired.
            if (targetElement == null) return;

            // Capture PreviewMouseRightButtonDown to track which item was right-clicked.
            targetElement.PreviewMouseRightButtonDown += (s, e) =>
            {
                // The preview event fires before the context menu opens. Recording the tile here
                // lets the menu's Closed handler decide later whether to reset this tile's
                // overlay, and the overlay is shown enlarged right away.
                currentlyRightClickedItem = (FrameworkElement)s;
                var itemData = targetElement.Tag as Dictionary<string, object>;
                if (itemData != null)
                {
                    ShowOverlayAndScale(itemData, true, isGridMode, sizeIncreasePercentage);
                }
            };

            // Create context menu (right-click)
            var cm = CreateItemContextMenu(itemPath, isDirectory);
            // `CreateItemContextMenu` subscribes its Opened/Closed handlers before
            // `AttachSeparatorMenuAugmentations` does, so on close the overlay reset runs first
            // and `currentlyRightClickedItem` is cleared afterwards. Reversing the two calls would
            // clear the tile before the reset could use it.
            targetElement.ContextMenu = cm;

            // Augment with Separator submenus
            AttachSeparatorMenuAugmentations(cm, itemPath);
        }

        /// <summary>
        /// Puts "Move Icon Before" and "Move Icon After" at the top of the menu. Their target lists
        /// are filled only when each submenu opens.
        /// </summary>
        private void AddMoveBeforeAfterMenus(ContextMenu context, string sourcePath)
        {
            if (context == null || string.IsNullOrEmpty(sourcePath)) return;

            // Tagged MenuItems from an earlier call are removed first so repeated calls do not
            // stack duplicates. The loop runs backwards so `RemoveAt` does not skip the next
            // entry.
            for (int i = context.Items.Count - 1; i >= 0; i--)
            {
                if (context.Items[i] is MenuItem mi && (mi.Tag as string) == "MoveBeforeAfterRoot")
                    context.Items.RemoveAt(i);
            }

            var beforeItem = new MenuItem
            {
                Header = "Move Icon Before",
                Tag = "MoveBeforeAfterRoot"
            };
            // A disabled placeholder child makes the entry act as a submenu header, so
            // `SubmenuOpened` can fire and replace it with real targets.
            beforeItem.Items.Add(new MenuItem { Header = "(loading)", IsEnabled = false });

            var afterItem = new MenuItem
            {
                Header = "Move Icon After",
                Tag = "MoveBeforeAfterRoot"
            };
            afterItem.Items.Add(new MenuItem { Header = "(loading)", IsEnabled = false });

            // Targets are built when the submenu opens, so they use `finalItems` as it is at that
            // moment.
            beforeItem.SubmenuOpened += (s, e) =>
                PopulateMoveTargetsSubmenu((MenuItem)s, sourcePath, insertBefore: true);

            afterItem.SubmenuOpened += (s, e) =>
                PopulateMoveTargetsSubmenu((MenuItem)s, sourcePath, insertBefore: false);

            // After, then the separator, go to positions 0 and 1, then Before is inserted at 0.
            // The final order is Before, After, separator, then the other entries.
            int insertPos = 0;
            context.Items.Insert(insertPos++, afterItem);
            context.Items.Insert(insertPos++, new Separator { Tag = "MoveBeforeAfterRoot" });
            context.Items.Insert(0, beforeItem);
        }

        /// <summary>
        /// Creates a list of "items" (MenuItem) displaying all the items present 
        /// in finalItems EXCEPT "sourcePath". 
        /// Each MenuItem is clickable to perform the actual move.
        /// </summary>
        private void PopulateMoveTargetsSubmenu(MenuItem root, string sourcePath, bool insertBefore)
        {
            try
            {
                // Old entries, including the "(loading)" placeholder, are discarded on every open.
                root.Items.Clear();

                if (finalItems == null || finalItems.Count == 0)
                {
                    root.Items.Add(new MenuItem { Header = "(no items)", IsEnabled = false });
                    return;
                }

                // The small system icon size is used with a floor of 12 DIPs per side.
                double iconW = Math.Max(12, SystemParameters.SmallIconWidth);
                double iconH = Math.Max(12, SystemParameters.SmallIconHeight);

                // Left inset to the real checkmark gutter (hide it in THIS menu only)
                double checkSlotW = 0;
                try
                {
                    // `MenuCheckSize` is in device pixels, so it is divided by the horizontal DPI
                    // scale to get DIPs. For example, 33 px at scale 1.5 gives 22 DIPs. `Math.Max`
                    // avoids division by zero, and on any failure the icon width is used instead.
                    int devPx = System.Windows.Forms.SystemInformation.MenuCheckSize.Width; // e.g., ~22 @96, ~33 @150%
                    var dpi = VisualTreeHelper.GetDpi(this);
                    checkSlotW = devPx / Math.Max(0.01, dpi.DpiScaleX); // DIPs
                }
                catch { checkSlotW = iconW; }

                foreach (var itemDict in finalItems)
                {
                    // Entries without a non-empty string `ItemPath` are not offered as targets.
                    if (!itemDict.TryGetValue("ItemPath", out var pathObj)) continue;
                    string candidatePath = pathObj as string;
                    if (string.IsNullOrEmpty(candidatePath)) continue;

                    // Exclude the source itself
                    if (candidatePath.Equals(sourcePath, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // The header text uses the name without the .lnk/.url/.exe/.rdp extension. The
                    // full path goes to the tooltip.
                    string displayName = GetDisplayNameForPath(candidatePath);

                    // Build header: icon (small) + text (EXACT same color as Separator menu)
                    var headerPanel = new DockPanel
                    {
                        LastChildFill = true,
                        VerticalAlignment = VerticalAlignment.Center,
                        SnapsToDevicePixels = true,
                        UseLayoutRounding = true,
                        Margin = new Thickness(-checkSlotW, 0, 0, 0)
                    };

                    // Icon (keeps the same color as Separator flow)
                    try
                    {
                        // The icon is fetched with the configured `iconSaturation`. A null result
                        // or an exception leaves a text-only header.
                        var imgSrc = ShellIcon.GetBestImageSource(candidatePath, GetDouble("iconSaturation"));
                        if (imgSrc != null)
                        {
                            var icon = new Image
                            {
                                Source = imgSrc,
                                Width = iconW,
                                Height = iconH,
                                Stretch = Stretch.Uniform,
                                SnapsToDevicePixels = true,
                                UseLayoutRounding = true,
                                VerticalAlignment = VerticalAlignment.Center,
                                Margin = new Thickness(0, 0, 6, 0)
                            };
                            RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
                            // The icon docks left and the label is added last, so `LastChildFill`
                            // lets the text take the remaining width.
                            DockPanel.SetDock(icon, Dock.Left);
                            headerPanel.Children.Add(icon);
                        }
                    }
                    catch { /* ignore icon failures; keep text */ }

                    // Text (EXACTLY like the headers you see in the Separator target submenu)
                    var label = new TextBlock
                    {
                        Text = displayName,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    headerPanel.Children.Add(label);

                    var mi = new MenuItem
                    {
                        Header = headerPanel,
                        ToolTip = candidatePath
                    };

                    // Check if target is currently a row start
                    bool targetIsRowStart = false;
                    try
                    {
                        // _rowStartSet stores CELL FILE NAMES, not full paths
                        string cellName = System.IO.Path.GetFileName(candidatePath);
                        // `_rowStartSet` holds file names, so the candidate path is reduced with
                        // `GetFileName` before the lookup.
                        if (_rowStartSet != null && _rowStartSet.Contains(cellName))
                            targetIsRowStart = true;
                    }
                    catch { }

                    // Each click handler captures its own target path. The move re-finds both
                    // items by path when clicked.
                    string capturedTarget = candidatePath;
                    mi.Click += (ss, ee) =>
                    {
                        try { MoveItemRelative(sourcePath, capturedTarget, insertBefore); }
                        catch (Exception ex) { LogMessage("MoveItemRelative error: " + ex.Message); }
                    };

                    // Separator BETWEEN distinct sections (i.e., when target is a row start)
                    if (targetIsRowStart)
                    {
                        // A separator is placed before each target that starts a row, so targets
                        // appear grouped by section. If the first listed item is a row start, the
                        // list begins with a separator.
                        root.Items.Add(new Separator());
                    }

                    root.Items.Add(mi);
                }

                // This placeholder appears only when every entry was skipped, for example when the
                // source is the only item.
                if (root.Items.Count == 0)
                {
                    root.Items.Add(new MenuItem { Header = "(no other items)", IsEnabled = false });
                }
            }
            catch (Exception ex)
            {
                LogMessage("PopulateMoveTargetsSubmenu error: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the "display name" for an item path, removing the extension
        /// when the item is .LNK, .URL, .EXE or .RDP.
        /// </summary>
        private static string GetDisplayNameForPath(string path)
        {
            // Null, empty or whitespace input gives an empty string.
            if (string.IsNullOrWhiteSpace(path)) return "";
            string fname = System.IO.Path.GetFileName(path);
            try
            {
                // The extension is lowercased, so "C:\Apps\Tool.LNK" becomes "Tool" while
                // "Notes.txt" is returned unchanged.
                string ext = System.IO.Path.GetExtension(fname)?.ToLowerInvariant();
                if (ext == ".lnk" || ext == ".url" || ext == ".exe" || ext == ".rdp")
                    return System.IO.Path.GetFileNameWithoutExtension(fname);
            }
            catch { }
            return fname ?? "";
        }

        /// <summary>
        /// Moves 'sourcePath' relative to 'targetPath' (to its immediate BEFORE or AFTER):
        /// removes the element from finalItems, reinserts it at the appropriate index,
        /// and updates the row-start/separator mapping accordingly.
        /// </summary>
        private void MoveItemRelative(string sourcePath, string targetPath, bool insertBefore)
        {
            // Null list, empty paths or source equal to target (case-insensitive) return without
            // any change.
            if (finalItems == null) return;
            if (string.IsNullOrEmpty(sourcePath) || string.IsNullOrEmpty(targetPath)) return;
            if (string.Equals(sourcePath, targetPath, StringComparison.OrdinalIgnoreCase)) return;

            int idxSource = -1;
            int idxTarget = -1;
            string sourceName = null;
            string targetName = null;
            // One pass records the first case-insensitive match for each path, together with its
            // file name, because the row-start maps are keyed by file name.
            for (int i = 0; i < finalItems.Count; i++)
            {
                string p = finalItems[i].ContainsKey("ItemPath") ? finalItems[i]["ItemPath"] as string : null;
                if (!string.IsNullOrEmpty(p))
                {
                    if (idxSource < 0 && string.Equals(p, sourcePath, StringComparison.OrdinalIgnoreCase))
                    {
                        idxSource = i;
                        sourceName = System.IO.Path.GetFileName(p);
                    }
                    if (idxTarget < 0 && string.Equals(p, targetPath, StringComparison.OrdinalIgnoreCase))
                    {
                        idxTarget = i;
                        targetName = System.IO.Path.GetFileName(p);
                    }
                }
            }
            // Only a missing source aborts here. A missing target is handled after the source has
            // been removed.
            if (idxSource < 0) return;

            // --- Special case: moving a row-start cell (with separator) ---
            try
            {
                // When the moved item starts a row, its row-start flag and separator name are
                // handed to the next item on the same row, so that section keeps its header.
                if (_rowStartSet != null && _rowStartSet.Contains(sourceName) && _gridContainer != null)
                {
                    // Row indices decide the heir. With rows [0,0,1] and the source at 0, index 1
                    // inherits. With rows [0,1], nothing inherits and the row start and its
                    // separator name are dropped.
                    var rows = ComputeItemRowIndices(finalItems);
                    int nextIx = -1;
                    if (rows != null && rows.Count > idxSource + 1 && finalItems.Count > idxSource + 1)
                    {
                        int srcRow = rows[idxSource];
                        if (rows[idxSource + 1] == srcRow) nextIx = idxSource + 1;
                    }
                    if (_rowStartSet == null) _rowStartSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // The source stops being a row start here. If its separator name was found, it
                    // is held so the heir can take it over.
                    _rowStartSet.Remove(sourceName);
                    string separatorName = null;
                    if (_separatorNameByRowStart != null && _separatorNameByRowStart.TryGetValue(sourceName, out var s))
                    {
                        separatorName = s; _separatorNameByRowStart.Remove(sourceName);
                    }
                    if (nextIx >= 0)
                    {
                        string nextPath = finalItems[nextIx].ContainsKey("ItemPath") ? finalItems[nextIx]["ItemPath"] as string : null;
                        string nextName = !string.IsNullOrEmpty(nextPath) ? System.IO.Path.GetFileName(nextPath) : null;
                        if (!string.IsNullOrEmpty(nextName))
                        {
                            _rowStartSet.Add(nextName);
                            if (!string.IsNullOrEmpty(separatorName) && _separatorNameByRowStart != null)
                            {
                                _separatorNameByRowStart[nextName] = separatorName;
                            }
                        }
                    }
                }
            }
            catch { }

            // Remove source
            var itemDict = finalItems[idxSource];
            // The source is kept in itemDict so it can be reinserted. Removing it shifts every
            // later index down by one.
            finalItems.RemoveAt(idxSource);

            // The target index is looked up again in the shortened list rather than adjusted from
            // the first pass.
            idxTarget = -1;
            for (int i = 0; i < finalItems.Count; i++)
            {
                if (string.Equals((finalItems[i].ContainsKey("ItemPath") ? finalItems[i]["ItemPath"] as string : null), targetPath, StringComparison.OrdinalIgnoreCase))
                {
                    idxTarget = i;
                    break;
                }
            }
            if (idxTarget < 0)
            {
                // If the target is gone, the item goes back to its old index, capped at Count. Any
                // row-start changes made above are still saved.
                finalItems.Insert(Math.Min(idxSource, finalItems.Count), itemDict);
                SaveOrderAndRowStarts();
                LoadFolderContents();
                return;
            }

            // For example, with A,B,C,D and A moved after C: removal leaves B,C,D, C is at 1,
            // finalPos is 2, and the result is B,C,A,D.
            int finalPos = insertBefore ? idxTarget : (idxTarget + 1);
            if (finalPos < 0) finalPos = 0;
            if (finalPos > finalItems.Count) finalPos = finalItems.Count;

            finalItems.Insert(finalPos, itemDict);

            bool targetIsRowStart = false;
            try { targetIsRowStart = (_rowStartSet != null && _rowStartSet.Contains(targetName)); } catch { }

            // Inserting before a row start makes the moved item the first of that section, so it
            // takes over the row-start flag and separator name. Inserting after changes no row
            // starts.
            if (insertBefore && targetIsRowStart)
            {
                if (_rowStartSet == null) _rowStartSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _rowStartSet.Remove(targetName);
                _rowStartSet.Add(sourceName);

                // Transfer the separator name mapping as well
                if (_separatorNameByRowStart != null && _separatorNameByRowStart.TryGetValue(targetName, out var separatorName))
                {
                    _separatorNameByRowStart.Remove(targetName);
                    _separatorNameByRowStart[sourceName] = separatorName;
                }
            }

            // Both the order and the row-start/separator maps are persisted before the view is
            // rebuilt.
            SaveOrderAndRowStarts();
            LoadFolderContents();
        }

        /// <summary>
        /// Creates a ContextMenu with three common options:
        /// "Delete from IconDock", "Rename in IconDock" and "Windows Properties".
        /// </summary>
        private ContextMenu CreateItemContextMenu(string path, bool isDirectory)
        {
            // Each call creates a new menu whose handlers capture this item's path.
            var context = new ContextMenu
            {
                FontSize = 16,
                SnapsToDevicePixels = true,
                UseLayoutRounding = true
            };

            // The move submenus are added first so they sit above the entries added below.
            AddMoveBeforeAfterMenus(context, path);

            // Suppress RollUp as soon as any right-click occurs while the menu is open.
            context.AddHandler(
                UIElement.PreviewMouseRightButtonDownEvent,
                new MouseButtonEventHandler((s, e) =>
                {
                    // `handledEventsToo` makes this flag set even when a child element has already
                    // handled the right-click.
                    suppressRollUp = true;
                }),
                handledEventsToo: true
            );

            // Mark the menu as open
            context.Opened += (s, e) =>
            {
                contextMenuOpened = true;
            };

            // When the menu closes, decide whether to reset the overlay or not.
            context.Closed += (s, e) =>
            {
                // If a dialog guard is active when the menu closes (a dialog opened from a menu
                // entry), both flags stay set, so the overlay is not rolled up under the dialog.
                bool dialogActive = (_dialogGuardCount > 0);
                contextMenuOpened = dialogActive;
                suppressRollUp = dialogActive;
                ReleaseFrozenWave();

                // Reset the item's overlay only if the mouse is no longer in it
                if (currentlyRightClickedItem != null &&
                    currentlyRightClickedItem.ContextMenu == context)
                {
                    // If the mouse is NOT inside the item's canvas...
                    if (!IsMouseInsideElement(currentlyRightClickedItem))
                    {
                        // The overlay resets only for the tile that owns this menu and only if the
                        // mouse has left it. Grid mode is inferred from whether the item data has
                        // a "ScaleTransform" entry.
                        var itemData = currentlyRightClickedItem.Tag as Dictionary<string, object>;
                        if (itemData != null)
                        {
                            ShowOverlayAndScale(itemData, false, itemData.ContainsKey("ScaleTransform"), GetDouble("iconSizeIncreasePercentage"));
                        }
                        // The tile reference is cleared only in this branch. The augmentation
                        // Closed handler clears it unconditionally afterwards.
                        currentlyRightClickedItem = null;
                    }
                }
            };

            // "Delete from IconDock" and "Rename in IconDock" are shown only for non-directories AND not in special IconDock mode
            if (!_isRedirectedIconDock && !isDirectory)
            {
                // 1) Delete from IconDock
                var deleteItem = new MenuItem { Header = "Remove this item from IconDock" };
                // The file on disk is deleted only after confirmation, with the dialog shown
                // inside a dialog guard.
                deleteItem.Click += (s, e) =>
                {
                    LogMessage($"Removing/Deleting from IconDock => {path}");

                    using (BeginDialogGuard())
                    {
                        if (ConfirmBox.Show("Confirm you want to remove this item from IconDock?", "Confirm Delete", path))
                        {
                            // A reload happens only when `File.Delete` succeeded. A missing file
                            // or a failed delete leaves the list and maps untouched.
                            bool needReload = false;

                            // Delete the actual file if it exists
                            if (File.Exists(path))
                            {
                                try
                                {
                                    File.Delete(path);
                                    LogMessage($"File removed from IconDock => {path}");
                                    needReload = true;
                                }
                                catch (Exception ex)
                                {
                                    LogMessage($"Error deleting file: {ex.Message}");
                                }
                            }

                            // Always update  mapping after delete
                            if (needReload)
                            {
                                try
                                {
                                    // Attributes move to the following cell before saving, so the
                                    // saved maps no longer refer to the deleted file.
                                    TransferAttributesOnCellDelete(path);   // Transfer attributes from cell being removed to next cell (order) in grouping by base name
                                    SaveOrderAndRowStarts();                // Save order and attributes mapping
                                }
                                catch (Exception ex)
                                {
                                    LogMessage($"Error updating section/row-start after delete: {ex.Message}");
                                }

                                // Reload
                                try { LoadFolderContents(); } catch { }
                            }
                        }
                    }
                };
                context.Items.Add(deleteItem);

                // 2) Rename in IconDock
                var renameItem = new MenuItem { Header = "Rename this Item in IconDock" };
                // Rename is offered only for an existing file. The input box is prefilled with the
                // name without its extension.
                renameItem.Click += (s, e) =>
                {
                    LogMessage($"Renaming item => {path}");
                    if (File.Exists(path))
                    {
                        string oldName = Path.GetFileNameWithoutExtension(path);
                        string newName;

                        using (BeginDialogGuard())
                        {
                            newName = InputBox.Show("Enter new name for this IconDock cell", "Rename IconDock Cell", oldName, path);
                        }
                        // A null, empty or whitespace answer cancels the rename.
                        if (!string.IsNullOrWhiteSpace(newName))
                        {
                            newName = newName.Trim();
                            string directory = Path.GetDirectoryName(path);
                            if (!string.IsNullOrWhiteSpace(directory))
                            {
                                // The original extension is kept. For example, "Foo.lnk" renamed
                                // to " Bar " becomes "Bar.lnk" in the same folder.
                                string newPath = Path.Combine(directory, newName + Path.GetExtension(path));
                                try
                                {
                                    // If the move throws, for example because the destination
                                    // exists, only the error is logged and no attributes are
                                    // touched.
                                    File.Move(path, newPath);
                                    LogMessage($"File renamed => {newPath}");

                                    // 1) Transfer attributes (order, style, separators) to the new base name
                                    try
                                    {
                                        string oldBase = Path.GetFileName(path);
                                        string newBase = Path.GetFileName(newPath);
                                        // The attribute maps are keyed by file name including
                                        // extension, so both old and new names keep it.
                                        UpdateAttributesOnCellRename(oldBase, newBase);

                                        // 2) Update in-memory list item path to the new file (preserves order)
                                        if (finalItems != null)
                                        {
                                            for (int i = 0; i < finalItems.Count; i++)
                                            {
                                                string existingPath = finalItems[i].ContainsKey("ItemPath") ? finalItems[i]["ItemPath"] as string : null;
                                                if (!string.IsNullOrEmpty(existingPath) && string.Equals(existingPath, path, StringComparison.OrdinalIgnoreCase))
                                                {
                                                    // The path is updated in place, so the item keeps
                                                    // its position in the saved order.
                                                    finalItems[i]["ItemPath"] = newPath;
                                                    break;
                                                }
                                            }
                                        }
                                        // 3) Save updated order + attributes
                                        SaveOrderAndRowStarts();
                                    }
                                    catch (Exception ex)
                                    {
                                        LogMessage($"Error updating row-start/separator on rename: {ex.Message}");
                                    }

                                    // Reload content
                                    LoadFolderContents();
                                }
                                catch (Exception ex)
                                {
                                    LogMessage($"Error renaming file: {ex.Message}");
                                }
                            }
                        }
                    }
                };
                context.Items.Add(renameItem);
            }

            // 3) Always show "Windows Properties"
            var propertiesItem = new MenuItem { Header = "Windows Properties" };
            propertiesItem.Click += (s, e) =>
            {
                try
                {
                    // Shell execution with the "properties" verb opens the Windows properties
                    // dialog for the path. Failures are only logged.
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "properties" });
                }
                catch (Exception ex)
                {
                    LogMessage($"Error opening properties: {ex.Message}");
                }
            };
            context.Items.Add(propertiesItem);

            return context;
        }
        /// <summary>
        /// Attaches 'Separator', 'Separator Separation Vertical Location' and 'Edit Separator Name'
        /// submenus BEFORE defined items in the context menu. Operates per row-start base name mapping
        /// (_rowStartSet/_separatorNameByRowStart), which behaves like attributes of the corresponding cell.
        /// </summary>
        private void AttachSeparatorMenuAugmentations(ContextMenu menu, string itemPath)
        {
            // A null menu or empty path attaches nothing.
            if (menu == null || string.IsNullOrEmpty(itemPath)) return;

            menu.Opened += (s, e) =>
            {
                // The separator entries are rebuilt on every open for this item. Errors are
                // swallowed so the menu still opens.
                try { UpdateSeparatorMenuItems(menu, itemPath); } catch { }
                contextMenuOpened = true;
            };

            menu.Closed += (s, e) =>
            {
                bool dialogActive = (_dialogGuardCount > 0);
                contextMenuOpened = dialogActive;
                suppressRollUp = dialogActive;

                // This handler runs after the overlay reset in `CreateItemContextMenu`, so
                // clearing the tile here does not prevent that reset.
                currentlyRightClickedItem = null;
            };
        }
    }
}
