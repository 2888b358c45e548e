using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Controls;

namespace IconDockWpf
{
    public partial class MainWindow
    {
        /// <summary>
        /// Rebuilds this item's section and row-start entries on each call, so a reused menu gets
        /// no duplicate entries; a null menu is ignored.
        /// </summary>
        private void UpdateSeparatorMenuItems(ContextMenu menu, string itemPath)
        {
            if (menu == null)
                return;

            // Remove any separator/custom item previously added by us (tag "SeparatorActions")
            for (int i = menu.Items.Count - 1; i >= 0; i--)
            {
                // Walks backward so RemoveAt does not shift the indices that are still to be
                // visited.
                var item = menu.Items[i] as MenuItem;
                if (item != null && (item.Tag as string) == "SeparatorActions")
                {
                    menu.Items.RemoveAt(i);
                    continue;
                }

                // Separators are not MenuItems, so they need their own type test to be removed.
                if (menu.Items[i] is Separator sep && (sep.Tag as string) == "SeparatorActions")
                    menu.Items.RemoveAt(i);
            }

            // Also remove any pre-existing RowStart toggle entries that we previously added.
            for (int i = menu.Items.Count - 1; i >= 0; i--)
            {
                // A second backward pass removes the row-start toggle and its separator, which use
                // a different tag.
                var item = menu.Items[i] as MenuItem;
                if (item != null && (item.Tag as string) == "RowStartToggle")
                {
                    menu.Items.RemoveAt(i);
                    continue;
                }

                if (menu.Items[i] is Separator sepRow && (sepRow.Tag as string) == "RowStartToggle")
                    menu.Items.RemoveAt(i);
            }

            // Prepare canonical base name for this cell
            string baseName = Path.GetFileName(itemPath);

            // Only show the Start New Row toggle when gridColumns is non-zero
            if (GetInt("gridColumns") != 0)
            {
                // Add a separator and a checkbox-like MenuItem that toggles "forces new row" for this item.
                var toggleSep = new Separator { Tag = "RowStartToggle" };
                // The check state is read once, when the menu is built; the click handler reads
                // the set again, so a stale check mark still toggles correctly.
                var toggleItem = new MenuItem { Header = "Start New Row With This Icon", IsCheckable = true, Tag = "RowStartToggle" };

                try
                {
                    toggleItem.IsChecked = _rowStartSet != null && _rowStartSet.Contains(baseName);
                    toggleItem.Click += (s, e) =>
                    {
                        try
                        {
                            // The set may not exist yet; it is created case-insensitive to match
                            // how file names are compared everywhere else.
                            if (_rowStartSet == null)
                                _rowStartSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                            if (_rowStartSet.Contains(baseName))
                            {
                                _rowStartSet.Remove(baseName);
                            }
                            else
                            {
                                _rowStartSet.Add(baseName);
                            }

                            // Saving before reloading lets the rebuilt grid read the new row
                            // starts.
                            SaveOrderAndRowStarts();
                            LoadFolderContents();
                        }
                        catch (Exception ex)
                        {
                            LogMessage("Error toggling row-start flag: " + ex.Message);
                        }
                    };
                }
                catch { }

                // Insert the RowStart toggle separator + item near the top of the submenu for visibility.
                menu.Items.Insert(0, toggleItem);
                // Inserting at 0 and then 1 places the toggle first and its separator directly
                // below it.
                menu.Items.Insert(1, toggleSep);
            }

            // --- separator actions ---
            var headingActionsSep = new Separator { Tag = "SeparatorActions" };
            // Captured when the menu is built, so the headers reflect the state at open time.
            bool exists = _separatorNameByRowStart.ContainsKey(baseName);
            var addOrModify = new MenuItem
            {
                Header = exists ? "Change/Rename Section Heading ..." : "New Section Heading ...",
                Tag = "SeparatorActions"
            };
            addOrModify.Click += (s, ev) =>
            {
                // prefer existing name (if present) as default in the input box
                _separatorNameByRowStart.TryGetValue(baseName, out var existingName);

                string input;
                // The guard is held only while the input box is open and is disposed even if the
                // box throws.
                using (BeginDialogGuard())
                {
                    input = InputBox.Show(
                        "Enter Section text (leave blank for Section line only):",
                        "Add/modify Section Text",
                        existingName ?? ""
                    );
                }

                // A null result means the dialog was cancelled, so nothing changes and nothing is
                // saved.
                if (input != null)
                {
                    // Typing "clear" removes the heading but leaves the row-start flag, so the
                    // item still begins a new row.
                    if (input.Equals("clear", StringComparison.OrdinalIgnoreCase))
                    {
                        if (_separatorNameByRowStart.ContainsKey(baseName))
                            _separatorNameByRowStart.Remove(baseName);
                    }
                    else
                    {
                        // Every heading implies a row start; otherwise the label would have no row
                        // boundary to sit on.
                        if (_rowStartSet == null)
                            _rowStartSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                        _rowStartSet.Add(baseName);
                        // Blank or whitespace input is stored as "", which shows a divider line
                        // with no text.
                        _separatorNameByRowStart[baseName] = string.IsNullOrWhiteSpace(input) ? "" : input.Trim();
                    }

                    SaveOrderAndRowStarts();
                    LoadFolderContents();
                }
            };

            // Add new section/dividing line only (no label) OR (if exists) convert to no-label dividing line.
            var addOrConvert = new MenuItem
            {
                Header = exists ? "Section Dividing Line Only" : "New Section/Dividing Line Only",
                Tag = "SeparatorActions"
            };
            addOrConvert.Click += (s, ev) =>
            {
                if (_rowStartSet == null)
                    _rowStartSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                if (!_rowStartSet.Contains(baseName))
                    _rowStartSet.Add(baseName);

                // Forces a row start as well, so the unlabeled line always sits on a row boundary.
                _separatorNameByRowStart[baseName] = ""; // empty => label hidden
                SaveOrderAndRowStarts();
                LoadFolderContents();
            };

            var remove = new MenuItem
            {
                Header = "Remove Section Divider",
                Tag = "SeparatorActions",
                IsEnabled = _separatorNameByRowStart.ContainsKey(baseName)
            };
            // Only the label entry is removed; the row-start flag stays, so the item still starts
            // a new row.
            remove.Click += (s, ev) =>
            {
                // Remove only the separator label for this row-start (keeps the row flag).
                if (_separatorNameByRowStart.ContainsKey(baseName))
                    _separatorNameByRowStart.Remove(baseName);

                SaveOrderAndRowStarts();
                LoadFolderContents();
            };

            // --- Move Section controls (appended to the same submenu) ---
            // Create a separator to visually separate the Move controls from the separator-action controls
            var moveSep = new Separator { Tag = "SeparatorActions" };

            var moveTop = new MenuItem { Header = "Move Section to Top", Tag = "SeparatorActions" };
            moveTop.Click += (s, ev) =>
            {
                try
                {
                    MoveSectionToExtreme(itemPath, toTop: true);
                }
                catch (Exception ex)
                {
                    LogMessage("MoveSectionToExtreme(top) error: " + ex.Message);
                }
            };

            var moveBottom = new MenuItem { Header = "Move Section to Bottom", Tag = "SeparatorActions" };
            moveBottom.Click += (s, ev) =>
            {
                try
                {
                    MoveSectionToExtreme(itemPath, toTop: false);
                }
                catch (Exception ex)
                {
                    LogMessage("MoveSectionToExtreme(bottom) error: " + ex.Message);
                }
            };

            // Enable/disable each Move item based on current section position
            int itemIndexForCell = FindItemIndexByPath(itemPath);
            // For example, if items 3 and 7 are row starts in a list of 10 items, this gives
            // {0,3,7}, which is three sections.
            var sectionStartsForCell = ComputeSectionStartIndices(); // {0, firstRowStart, secondRowStart, ...}
            // A path that is not found gives index -1, which yields -1 here and disables both move
            // items.
            int mySectionIndex = GetSectionIndexForItemIndex(itemIndexForCell, sectionStartsForCell);
            int totalSections = sectionStartsForCell.Count;

            // The first section cannot move up, and a single section has nowhere to go.
            bool canMoveTop = (totalSections > 1) && (mySectionIndex > 0);
            // The upper bound stops the last section from being offered "Move to Bottom".
            bool canMoveBottom = (totalSections > 1) && (mySectionIndex >= 0 && mySectionIndex < totalSections - 1);

            moveTop.IsEnabled = canMoveTop;
            moveBottom.IsEnabled = canMoveBottom;

            menu.Items.Add(headingActionsSep);
            menu.Items.Add(addOrModify);
            menu.Items.Add(addOrConvert);
            menu.Items.Add(remove);

            // append the move controls after a fresh separator
            menu.Items.Add(moveSep);
            menu.Items.Add(moveTop);
            menu.Items.Add(moveBottom);

            // Create submenu controls for moving a section relative to other sections (cell context menu)
            var sepMoveRel = new Separator { Tag = "SeparatorActions" };

            var moveSectionBefore = new MenuItem { Header = "Move Section Before", Tag = "SeparatorActions" };
            // The placeholder makes WPF show the submenu arrow, so SubmenuOpened can fire and fill
            // in the real targets lazily.
            moveSectionBefore.Items.Add(new MenuItem { Header = "(loading)", IsEnabled = false });
            // The targets are built when the submenu opens, so they reflect the section layout at
            // that moment.
            moveSectionBefore.SubmenuOpened += (s, ev) => PopulateSectionTargetsSubmenuForCell((MenuItem)s, itemPath, insertBefore: true);

            var moveSectionAfter = new MenuItem { Header = "Move Section After", Tag = "SeparatorActions" };
            moveSectionAfter.Items.Add(new MenuItem { Header = "(loading)", IsEnabled = false });
            moveSectionAfter.SubmenuOpened += (s, ev) => PopulateSectionTargetsSubmenuForCell((MenuItem)s, itemPath, insertBefore: false);

            menu.Items.Add(sepMoveRel);
            menu.Items.Add(moveSectionBefore);
            menu.Items.Add(moveSectionAfter);



            // ---------------- helper: find MenuItems by header text and remove/reattach ----------------
            MenuItem FindMenuItemByHeader(ContextMenu m, string header)
            {
                // Matches only string headers exactly; MenuItems with non-string headers are never
                // found.
                if (m == null || string.IsNullOrEmpty(header))
                    return null;

                for (int i = 0; i < m.Items.Count; i++)
                {
                    if (m.Items[i] is MenuItem mi)
                    {
                        string h = mi.Header as string;
                        if (h == header)
                            return mi;
                    }
                }
                return null;
            }

            // Find the three interesting menu items (if present) anywhere in the menu
            var removeItem = FindMenuItemByHeader(menu, "Remove this item from IconDock");
            var renameItem = FindMenuItemByHeader(menu, "Rename this Item in IconDock");
            var propsItem = FindMenuItemByHeader(menu, "Windows Properties");

            // Remove the found item objects from their current location (they'll be relocated at the bottom)
            var toRemove = new List<int>();
            // Indices are read before any removal, so every one is still valid at this point.
            if (removeItem != null) toRemove.Add(menu.Items.IndexOf(removeItem));
            if (renameItem != null) toRemove.Add(menu.Items.IndexOf(renameItem));
            if (propsItem != null) toRemove.Add(menu.Items.IndexOf(propsItem));

            // Remove in descending order to avoid index shifts
            toRemove.Sort();
            // Sorting and removing from the highest index down keeps the lower indices valid.
            for (int r = toRemove.Count - 1; r >= 0; r--)
                menu.Items.RemoveAt(toRemove[r]);

            // If any of the three were present, append them (in desired order) at the bottom (if any action submenu/items were added to the menu,
            // we've placed separators with Tag "SeparatorActions" earlier). We'll insert a separator then the three moved items.
            if (removeItem != null || renameItem != null || propsItem != null)
            {
                // Add separator (visual) then move items (in desired order)
                menu.Items.Add(new Separator { Tag = "SeparatorActions" });

                // Re-adding the same objects keeps their click handlers. The order is always
                // remove, rename, properties, whatever order they had before.
                if (removeItem != null)
                    menu.Items.Add(removeItem);

                if (renameItem != null)
                    menu.Items.Add(renameItem);

                if (propsItem != null)
                    menu.Items.Add(propsItem);
            }
        }

        /// <summary>
        /// Move the entire section containing sourcePath to the very top (toTop==true)
        /// or very bottom (toTop==false). Updates finalItems and _rowStartSet,
        /// then saves and reloads the UI.
        /// </summary>
        private void MoveSectionToExtreme(string sourcePath, bool toTop)
        {
            // Does nothing for an unknown path, a single section, or a section that is already at
            // the target end.
            if (string.IsNullOrEmpty(sourcePath))
                return;
            if (finalItems == null || finalItems.Count == 0)
                return;

            int itemIndex = FindItemIndexByPath(sourcePath);
            if (itemIndex < 0)
                return;

            var sectionStarts = ComputeSectionStartIndices();
            if (sectionStarts == null || sectionStarts.Count <= 1)
                return; // nothing to move (single section)

            int sectionIndex = GetSectionIndexForItemIndex(itemIndex, sectionStarts);
            if (sectionIndex < 0)
                return;

            // If already at destination, do nothing
            if (toTop && sectionIndex == 0)
                return;
            if (!toTop && sectionIndex == sectionStarts.Count - 1)
                return;

            int sectionStart = sectionStarts[sectionIndex];
            // The section ends just before the next section starts, or at the last item if it is
            // the final section. For example, with starts {0,3,7} and 10 items, section 1 covers
            // 3..6.
            int sectionEnd = (sectionIndex < sectionStarts.Count - 1) ? (sectionStarts[sectionIndex + 1] - 1) : (finalItems.Count - 1);
            if (sectionStart < 0 || sectionEnd < sectionStart || sectionEnd >= finalItems.Count)
                return;

            // Determine whether the first item of the moved section was flagged as row-start (capture a boundary base)
            string baseName = null;
            // Items without an ItemPath leave baseName null, so the row-start flag is not touched
            // for them.
            if (finalItems[sectionStart].TryGetValue("ItemPath", out var firstPathObj) && firstPathObj is string fp && !string.IsNullOrEmpty(fp))
                baseName = Path.GetFileName(fp);

            bool wasRowStart = !string.IsNullOrEmpty(baseName) && _rowStartSet != null && _rowStartSet.Contains(baseName);

            // Extract segment
            int segLen = sectionEnd - sectionStart + 1;
            var segment = new List<Dictionary<string, object>>(segLen);
            for (int k = 0; k < segLen; k++)
                segment.Add(finalItems[sectionStart + k]);

            // Remove segment from finalItems
            finalItems.RemoveRange(sectionStart, segLen);

            // Row starts are keyed by name, not by index, so moving the block needs only an extra
            // flag at its new boundary.
            if (toTop)
            {
                // Insert segment at top
                finalItems.InsertRange(0, segment);

                // Keep the former first section separate from the moved block.
                if (segLen < finalItems.Count && finalItems[segLen].TryGetValue("ItemPath", out var nextPathObj) && nextPathObj is string np && !string.IsNullOrEmpty(np))
                {
                    // The item that used to be first becomes a row start, so it does not merge
                    // into the end of the moved block.
                    if (_rowStartSet == null)
                        _rowStartSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    _rowStartSet.Add(Path.GetFileName(np));
                }
            }
            else
            {
                // Append segment to bottom
                finalItems.AddRange(segment);

                // When the moved block was the first section, its first item may have had no flag;
                // adding one keeps it apart from the block now above it.
                if (!wasRowStart && !string.IsNullOrEmpty(baseName))
                {
                    if (_rowStartSet == null)
                        _rowStartSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    _rowStartSet.Add(baseName); // gives the moved block visual separation as its first cell
                }
            }

            // Persist and reload UI
            SaveOrderAndRowStarts();
            LoadFolderContents();
        }

        private int FindItemIndexByPath(string path)
        {
            // The path comparison ignores case and returns the first match, or -1 if there is
            // none.
            if (string.IsNullOrEmpty(path) || finalItems == null)
                return -1;

            for (int i = 0; i < finalItems.Count; i++)
            {
                if (finalItems[i].TryGetValue("ItemPath", out var pathObj) && pathObj is string p)
                {
                    if (!string.IsNullOrEmpty(p) && string.Equals(p, path, StringComparison.OrdinalIgnoreCase))
                        return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Compute indices that define "sections" (group starts).
        /// Result: { 0, firstRowStartIndex>0, secondRowStartIndex, ... } sorted ascending.
        /// finalItems must be the in-memory ordering used by the UI (after LoadFolderContents).
        /// </summary>
        private List<int> ComputeSectionStartIndices()
        {
            var starts = new List<int>();
            if (finalItems == null || finalItems.Count == 0)
                return starts;

            // Index 0 is always a start, even without a flag, because the first item always begins
            // the first section.
            starts.Add(0); // always include start-of-list

            if (_rowStartSet != null && _rowStartSet.Count > 0)
            {
                // Starts at 1, so a flag on the first item does not add a second 0.
                for (int i = 1; i < finalItems.Count; i++)
                {
                    if (finalItems[i].TryGetValue("ItemPath", out var pathObj) && pathObj is string p && !string.IsNullOrEmpty(p))
                    {
                        string bn = Path.GetFileName(p);
                        if (!string.IsNullOrEmpty(bn) && _rowStartSet.Contains(bn))
                            starts.Add(i);
                    }
                }
            }

            // return ascending
            starts.Sort();
            return starts;
        }

        /// <summary>
        /// Given an item index and the sectionStarts list, return the index (0..n-1) of the section containing itemIndex.
        /// </summary>
        private int GetSectionIndexForItemIndex(int itemIndex, List<int> sectionStarts)
        {
            // Returns the last start that is at or before the item. For example, with starts
            // {0,3,7}, item 5 gives 1 and item 9 gives 2.
            if (itemIndex < 0 || sectionStarts == null || sectionStarts.Count == 0)
                return -1;

            int sect = 0;
            for (int i = 0; i < sectionStarts.Count; i++)
            {
                if (sectionStarts[i] <= itemIndex)
                    sect = i;
                else
                    break;
            }
            return sect;
        }

        private void PopulateSectionTargetsSubmenuForCell(MenuItem root, string currentItemPath, bool insertBefore)
        {
            try
            {
                // Clears the placeholder or the targets from a previous opening before rebuilding.
                root.Items.Clear();

                // --- Build sections from finalItems in order (each heading begins a section) ---
                var sections = BuildSectionsFromRowStarts();
                if (sections == null || sections.Count == 0)
                {
                    root.Items.Add(new MenuItem { Header = "(no sections)", IsEnabled = false });
                    return;
                }

                // Find which section the current cell lives in
                int srcIndex = FindItemIndexByPath(currentItemPath);
                if (srcIndex < 0)
                {
                    root.Items.Add(new MenuItem { Header = "(current section not found)", IsEnabled = false });
                    return;
                }

                var current = sections.FirstOrDefault(s => srcIndex >= s.StartIndex && srcIndex <= s.EndIndex);
                // A section without a row-start name cannot be referred to as a source, so no
                // targets are offered.
                if (current == null || string.IsNullOrEmpty(current.RowStartBaseName))
                {
                    root.Items.Add(new MenuItem { Header = "(section has no separator)", IsEnabled = false });
                    return;
                }

                // Candidate targets: all sections except the current one
                var targets = sections.Where(s => s != current).ToList();
                if (targets.Count == 0)
                {
                    root.Items.Add(new MenuItem { Header = "(no other sections)", IsEnabled = false });
                    return;
                }

                foreach (var t in targets)
                {
                    var mi = new MenuItem { Header = t.Label };
                    // capture bases for relative move
                    var sourceBase = current.RowStartBaseName;
                    var targetBase = t.RowStartBaseName;
                    mi.Click += (ss, ee) =>
                    {
                        try
                        {
                            MoveSectionRelative(sourceBase, targetBase, insertBefore);
                        }
                        catch (Exception ex)
                        {
                            LogMessage("MoveSectionRelative(cell) error: " + ex.Message);
                        }
                    };
                    root.Items.Add(mi);
                }
            }
            catch (Exception ex)
            {
                LogMessage("PopulateSectionTargetsSubmenuForCell error: " + ex.Message);
            }
        }

        /// <summary>
        /// Transfer any section-specific attributes (row-start flag and separator label) 
        /// from a deleted cell to the next non-separator cell in the same directory.
        /// Call this BEFORE the file/folder is actually deleted.
        /// </summary>
        private void TransferAttributesOnCellDelete(string deletedPath)
        {
            try
            {
                if (string.IsNullOrEmpty(deletedPath) || finalItems == null || finalItems.Count == 0)
                    return;

                // Find the deleted item's index
                int deletedIdx = FindItemIndexByPath(deletedPath);
                if (deletedIdx < 0)
                    return;

                string deletedBase = Path.GetFileName(deletedPath);
                if (string.IsNullOrEmpty(deletedBase))
                    return;

                // Check if this item has attributes that need transferring
                bool hasRowStart = _rowStartSet != null && _rowStartSet.Contains(deletedBase);
                bool hasSeparator = _separatorNameByRowStart.ContainsKey(deletedBase);

                if (!hasRowStart && !hasSeparator)
                    return; // Nothing to transfer

                // Find the next non-separator cell AFTER this item in finalItems
                string nextNonSeparatorBase = null;
                // Only the next item can take them. If it already starts its own section, its
                // flags and labels are kept and the deleted item's are dropped.
                for (int i = deletedIdx + 1; i < finalItems.Count; i++)
                {
                    if (finalItems[i].TryGetValue("ItemPath", out var pathObj) &&
                        pathObj is string p && !string.IsNullOrEmpty(p))
                    {
                        string nextBase = Path.GetFileName(p);
                        if (!string.IsNullOrEmpty(nextBase))
                        {
                            // Check if this next item is also a separator/row-start
                            bool nextIsSeparator = _separatorNameByRowStart.ContainsKey(nextBase);
                            bool nextIsRowStart = _rowStartSet != null && _rowStartSet.Contains(nextBase);
                            
                            if (!nextIsSeparator && !nextIsRowStart)
                            {
                                // Found a non-separator item to receive the attributes
                                nextNonSeparatorBase = nextBase;
                            }
                            break;
                        }
                    }
                }

                string separatorLabel = null;
                if (hasSeparator)
                    _separatorNameByRowStart.TryGetValue(deletedBase, out separatorLabel);

                // Drop the deleted item's own attributes
                if (hasSeparator && _separatorNameByRowStart.ContainsKey(deletedBase))
                    _separatorNameByRowStart.Remove(deletedBase);

                // The item's own entries are removed whether or not a successor exists.
                if (hasRowStart && _rowStartSet != null && _rowStartSet.Contains(deletedBase))
                    _rowStartSet.Remove(deletedBase);

                // If no suitable successor found, attributes are lost - acceptable
                if (!string.IsNullOrEmpty(nextNonSeparatorBase))
                {
                    if (_rowStartSet == null)
                        _rowStartSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    if (hasSeparator)
                    {
                        // Transfer the separator label (implies a row start)
                        _rowStartSet.Add(nextNonSeparatorBase);
                        // A transferred label always brings a row start with it, the same rule the
                        // heading menu follows.
                        _separatorNameByRowStart[nextNonSeparatorBase] = separatorLabel ?? "";
                    }
                    else if (hasRowStart)
                    {
                        // Transfer the row-start flag
                        _rowStartSet.Add(nextNonSeparatorBase);
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage("TransferAttributesOnCellDelete error: " + ex.Message);
            }
        }

        /// <summary>
        /// Update attribute maps when a cell is renamed. Must be called AFTER the rename
        /// completes to update dictionary keys from old base name to new base name.
        /// </summary>
        private void UpdateAttributesOnCellRename(string oldBaseName, string newBaseName)
        {
            try
            {
                // A blank name on either side leaves both collections unchanged.
                if (string.IsNullOrWhiteSpace(oldBaseName) || string.IsNullOrWhiteSpace(newBaseName))
                    return;

                // Update row-start flag if it exists
                if (_rowStartSet != null && _rowStartSet.Contains(oldBaseName))
                {
                    _rowStartSet.Remove(oldBaseName);
                    _rowStartSet.Add(newBaseName);
                }

                // Update separator label if it exists
                if (_separatorNameByRowStart.TryGetValue(oldBaseName, out var label))
                {
                    _separatorNameByRowStart.Remove(oldBaseName);
                    // The new name receives the label; if it already had a label, that label is
                    // overwritten.
                    _separatorNameByRowStart[newBaseName] = label ?? "";
                }
            }
            catch (Exception ex)
            {
                LogMessage("UpdateAttributesOnCellRename error: " + ex.Message);
            }
        }
    }
}
