using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Xml.Linq;
using IOPath = System.IO.Path;
using System.Windows.Controls.Primitives;

namespace IconDockWpf
{
    /// <summary>
    /// Main application window for IconDock.
    /// This WPF window displays a grid of files and folders with their icons,
    /// allowing users to launch applications, open files and navigate folders.
    /// </summary>
    public partial class MainWindow : Window
    {   
        /// <summary>
        /// Runs just before the tiles are rebuilt and drops what still points at the old tiles.
        /// Only a capture held by a tile inside folderContentPanel is released: the dock menu that
        /// calls this stays open and must keep its own capture.
        /// </summary>
        private void CleanupCaptures()
        {
            // Mouse.Captured can be a ContentElement, which has no visual parent to walk.
            if (Mouse.Captured is Visual captured && IsDescendantOf(captured, folderContentPanel))
                Mouse.Capture(null);
            ClearInsertionPreview();
            _dragSessionActive = false;
            currentlyRightClickedItem = null;
        }

        /// <summary>
        /// Loads (or reloads) the folder/file content into the current layout.
        /// - Respects hidden/dotfile rules via SystemShowsHiddenFiles()
        /// - Applies custom order from the order file
        /// - Rebuilds List/Grid with appropriate separators
        /// </summary>
        private void LoadFolderContents()
        {
            // Honor any redirect at the *start* of loading current content folder
            ResolveRedirectIfAny();

            // --- Stage 1: Enumerate raw entries from ContentFolder (instance-scoped) ---
            string[] entriesAll;
            // A folder that cannot be listed (missing, no access) is logged and treated as empty,
            // so the empty-state panel with quick links is shown instead of an exception.
            try
            {
                entriesAll = Directory.GetFileSystemEntries(ContentFolder);
            }
            catch (Exception ex)
            {
                LogMessage($"Error listing shortcutsFolder: {ex.Message}");
                entriesAll = new string[0];
            }

            var entries = new List<string>();
            foreach (var entry in entriesAll)
            {
                // Only entries that still exist when checked are kept. The match is on the end of
                // the full path, so any entry whose name ends with the INI or order file name is
                // also dropped, not only the exact files.
                if ((File.Exists(entry) || Directory.Exists(entry)) &&
                    !entry.EndsWith(INI_FILENAME, StringComparison.OrdinalIgnoreCase) &&
                    !entry.EndsWith(ORDER_FILENAME, StringComparison.OrdinalIgnoreCase))
                {
                    entries.Add(entry);
                }
            }

            // --- Stage 2: Hide dotfiles / hidden system files unless explicitly allowed ---
            IEnumerable<string> filteredEntries;
            if (!SystemShowsHiddenFiles())
            {
                filteredEntries = entries.Where(path =>
                {
                    // An entry whose attributes cannot be read (deleted meanwhile, no access) is
                    // dropped rather than shown.
                    try
                    {
                        var fileName = Path.GetFileName(path);
                        var attrs = File.GetAttributes(path);
                        // Hidden or System entries are left out only while the system hides hidden
                        // files; dotfiles are left out in both branches.
                        if ((attrs & FileAttributes.Hidden) != 0 || (attrs & FileAttributes.System) != 0)
                            return false;
                        if (fileName.StartsWith(".")) return false;
                        return true;
                    }
                    catch { return false; }
                }).ToList();
            }
            else
            {
                // System says show hidden files; we still hide dotfiles by default
                filteredEntries = entries.Where(path =>
                {
                    var fileName = Path.GetFileName(path);
                    return !fileName.StartsWith(".");
                }).ToList();
            }

            // --- Stage 3: Project into view models for rendering ---
            finalItems = filteredEntries.Select(itemPath => new Dictionary<string, object>
            {
                { "ItemPath",  itemPath },
                { "IsDirectory", System.IO.Directory.Exists(itemPath) }
            }).ToList();

            // --- Stage 4: Apply persisted custom order + row-start/separator markers ---
            var orderFilePath = Path.Combine(shortcutsFolder, ORDER_FILENAME);
            List<string> customOrder = new List<string>();
            HashSet<string> rowStartSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> rowToSeparator = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // With no order file the three collections stay empty, so there are no row starts, no
            // separators and the enumeration order is kept.
            if (File.Exists(orderFilePath))
            {
                LoadOrderAndRowStarts(orderFilePath, out customOrder, out rowStartSet, out rowToSeparator);
            }
            // Guards against the out parameter coming back null so later Contains calls never have
            // to null-check again.
            _rowStartSet = rowStartSet ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Rebuild instance mapping: rowStart (file name) => separator text
            _separatorNameByRowStart.Clear();
            foreach (var kv in rowToSeparator)
            {
                _separatorNameByRowStart[kv.Key] = kv.Value;
            }

            // OrderBy is stable: names missing from the saved order all get int.MaxValue and so
            // follow the ordered ones in their enumeration order. IndexOf on the list is
            // case-sensitive, unlike the row-start set.
            if (File.Exists(orderFilePath) && customOrder.Count > 0)
            {
                finalItems = finalItems.OrderBy(item =>
                {
                    var fileName = Path.GetFileName(item["ItemPath"] as string);
                    var index = customOrder.IndexOf(fileName);
                    return index != -1 ? index : int.MaxValue;
                }).ToList();
            }

            // Clean dangling separators (if a separator references a missing/renamed file)
            // after the saved order is applied, since a prune saves finalItems as the order.
            GarbageCollectSeparatorsAndRowStarts();

            // --- Stage 5: Rendering (List vs Grid) ---
            var n = finalItems.Count;
            // 0 selects list mode; any other value is the grid column count.
            int cols = GetInt("gridColumns");

            var rootPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = (cols == 0 && n > 0)
                    ? System.Windows.HorizontalAlignment.Left
                    : System.Windows.HorizontalAlignment.Center
            };

            // Both pads are reset before the rebuild because UpdateCanvasClip tests _gridSafePad
            // to choose between clipping and hover overshoot; a stale pad from the previous layout
            // would change that choice.
            _gridSafePad = null;
            _listSafePad = null;
            if (n == 0)
            {
                // Empty state (List vs Grid sizing rules differ)
                var textBlock = new TextBlock
                {
                    Text = "Drop Files and/or Folders Here to Create Quick Access Shortcuts",
                    Foreground =  textColorBrush,
                    FontSize = Math.Max(this.GetInt("titlebarFontSize"), 1),
                    FontFamily = new FontFamily(EffectiveFontFamily),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(0, 20, 0, 20),
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center
                };

                // Square the text width to the content widget (no text overlap)
                var borderThickness = Math.Abs(GetDouble("borderThickness"));
                // Width available inside the window border and contentBorder padding; clamped at 0
                // so a tiny window never yields a negative MaxWidth.
                var logicalContentWidth = Math.Max(0, this.Width - 2 * borderThickness - contentBorder.Padding.Left - contentBorder.Padding.Right);
                textBlock.MaxWidth = Math.Max(0, logicalContentWidth - 4);

                // Shrink the font so the text fits on one line where possible
                try
                {
                    var tf = new Typeface(textBlock.FontFamily, textBlock.FontStyle, textBlock.FontWeight, textBlock.FontStretch);
                    var ft = new FormattedText(
                        textBlock.Text,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Windows.FlowDirection.LeftToRight,
                        tf,
                        textBlock.FontSize,
                        System.Windows.Media.Brushes.Black,
                        new NumberSubstitution(),
                        1.0);
                    var natural = ft.WidthIncludingTrailingWhitespace;
                    // Scales the font by the overflow ratio but never below GRID_RECT_FONT_SIZE.
                    // Example: 600 px of text in 300 px at size 16 gives 8, raised to the floor if
                    // the floor is larger; the text then wraps.
                    if (logicalContentWidth > 0 && natural > logicalContentWidth)
                    {
                        var ratio = logicalContentWidth / natural;
                        textBlock.FontSize = Math.Max(GRID_RECT_FONT_SIZE, textBlock.FontSize * ratio);
                    }
                }
                catch { }

                // Each launch is wrapped so a failed shell call is logged and never breaks the
                // empty-state UI.
                var openAppsFolderLink = CreateEmptyStateAction("Click to Open Applications Folder", () => {
                    try { Process.Start("explorer.exe", @"shell:AppsFolder"); } catch (Exception ex) { LogMessage($"Error launching AppsFolder: {ex.Message}"); }
                });
                var openSettingsLink = CreateEmptyStateAction("Click to Open Windows Settings", () => {
                    try { Process.Start("explorer.exe", @"shell:::{ED7BA470-8E54-465E-825C-99712043E01C}"); } catch (Exception ex) { LogMessage($"Error launching Master Settings: {ex.Message}"); }
                });

                // Links get the same 4 px inset as the text so neither touches the content edge.
                openAppsFolderLink.MaxWidth = Math.Max(0, logicalContentWidth - 4);
                openSettingsLink.MaxWidth = Math.Max(0, logicalContentWidth - 4);

                rootPanel.Children.Add(openAppsFolderLink);
                rootPanel.Children.Add(openSettingsLink);
                rootPanel.Children.Add(textBlock);
                // The spacer reserves the configured overshoot area under the text, matching the
                // extra bottom padding used by the list and grid modes.
                if (OvershootExtraHeightCfg > 0)
                {
                    rootPanel.Children.Add(new System.Windows.Controls.Border
                    {
                        Height = OvershootExtraHeightCfg,
                        Background = Brushes.Transparent,
                        IsHitTestVisible = false
                    });
                }

                double emptyContentW = Math.Max(0, logicalContentWidth);
                // Measured with the real content width, not infinity, so the wrapped text height
                // is what goes into the window height.
                rootPanel.Measure(new System.Windows.Size(emptyContentW, double.PositiveInfinity));
                rootPanel.Arrange(new Rect(0, 0, emptyContentW, rootPanel.DesiredSize.Height));
                rootPanel.UpdateLayout();

                // Expanded height is collapsed title height plus content plus contentBorder
                // padding, window separation and overshoot area; the list and grid branches use
                // the same sum.
                windowExpandedHeight = CollapsedHeight + rootPanel.DesiredSize.Height + contentBorder.Padding.Top + contentBorder.Padding.Bottom + GetInt("windowSeperation") + OvershootAreaHeightCfg;
            }
            else
            {
                // Non-empty
                double overlayOpacity = GetDouble("overlayOpacity");

                if (cols == 0)
                {
                    // ===== List Mode =====
                    int listRowHeight = GetInt("listModeRowHeight");
                    double iconSizePercentage = this.GetDouble("iconSizePercentage");
                    double iconSizeIncreasePercentage = this.GetDouble("iconSizeIncreasePercentage");
                    double borderThickness = Math.Abs(GetDouble("borderThickness"));
                    double logicalContentWidth = this.Width - 2 * borderThickness;

                    // Negative increase is treated as 0, so the hover scale is at least 1. _hoverK
                    // is the overshoot per side as a fraction of the item size.
                    _hoverScaleFactor = 1.0 + Math.Max(0.0, iconSizeIncreasePercentage);
                    _hoverK = (_hoverScaleFactor - 1.0) / 2.0;

                    // The content is shrunk so that, once scaled by the hover factor, it still
                    // fits. Example: increase 0.2 gives scale 1.2, k 0.1; width 300 becomes 300 /
                    // 1.2 = 250, plus 25 overshoot each side = 300.
                    var effectiveLogicalWidth = logicalContentWidth / (1.0 + 2.0 * _hoverK);
                    var overshootLeftRightX = _hoverK * effectiveLogicalWidth;
                    var overshootTopBottomY = _hoverK * listRowHeight;

                    var itemWidthTarget = listRowHeight * iconSizePercentage;
                    // Separator rows in list mode are as tall as the icon plus 10 px.
                    int iconColumnWidth = (int)itemWidthTarget + 10;  // 10px padding

                    // Create the stack panel for the row
                    var listBoxPanel = new StackPanel
                    {
                        Orientation = Orientation.Vertical,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Left
                    };

                    foreach (var item in finalItems)
                    {
                        var itemPath = item["ItemPath"] as string;
                        var isDirectory = (bool)item["IsDirectory"];
                        var itemName = Path.GetFileName(itemPath);

                        // In list mode a row start only matters when it has separator text; a row
                        // start without one adds nothing, and the text "clear" adds no bar.
                        if (_rowStartSet != null && _rowStartSet.Contains(itemName))
                        {
                            // Row starts are indexed by file name
                            if (_separatorNameByRowStart.TryGetValue(itemName, out var sepText))
                            {
                                // If text is exactly "clear" (case-insensitive): no separator
                                if (!string.Equals(sepText ?? "", "clear", StringComparison.OrdinalIgnoreCase))
                                {
                                    listBoxPanel.Children.Add(CreateListSeparatorRowElement(itemName, sepText ?? "", effectiveLogicalWidth, iconColumnWidth));
                                }
                            }

                        }
                        
                        // The item is sized for the reduced width so the hover scale does not
                        // spill past the padded container.
                        FrameworkElement itemControl = CreateItemControl(  itemPath, isDirectory, iconSizePercentage * listRowHeight,
                                                                    iconTextColorBrush,
                                                                    new System.Windows.Media.SolidColorBrush(ParseColorString(GetString("overlayColor"))),
                                                                    overlayOpacity,
                                                                    effectiveLogicalWidth, false, iconSizeIncreasePercentage, null, GetDouble("gridLineThickness"));

                        var cellBorder = new Border 
                        {
                            // Must match what you use when measuring the item
                            Height = listRowHeight,     // only constrain height                      
                            BorderBrush = System.Windows.Media.Brushes.Transparent,
                            BorderThickness = new Thickness(0),
                            Margin = new Thickness(0, this.CellMarginTop, 0, this.CellMarginBottom),
                            Child = itemControl,
                            HorizontalAlignment = System.Windows.HorizontalAlignment.Left
                        };


                        // Give the inner child an explicit "lift host" it can scale without disturbing the cell
                        if (itemControl != null)
                        {
                            // The cell border is stored in the item's tag so hover code can find
                            // the host to lift; an item whose Tag is not that dictionary simply
                            // gets no host.
                            var tag = itemControl.Tag as Dictionary<string, object>;
                            if (tag != null)
                                tag["__liftHost"] = cellBorder;
                        }
                        
                        listBoxPanel.Children.Add(cellBorder);
                    }

                    // Save the StackPanel in a class-level field so we can refer to it later
                    _listContainer = listBoxPanel;

                    // wrap listBoxPanel in a Border that provides padding & background
                    var paddedListContainer = new Border
                    {
                        // left, top, right, bottom
                        Padding = new Thickness(overshootLeftRightX, overshootTopBottomY, overshootLeftRightX, overshootTopBottomY + OvershootExtraHeightCfg),
                        Background = Brushes.Transparent,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        SnapsToDevicePixels = true,
                        Child = listBoxPanel
                    };
                    // Kept so later layout code can reach the overshoot wrapper of the list.
                    _listSafePad = paddedListContainer;

                    rootPanel.Children.Add(paddedListContainer);

                    // Force measure/arrange so DesiredSize is accurate now
                    rootPanel.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                    // Measured with unbounded size so DesiredSize is the natural content height
                    // used for the window height below.
                    rootPanel.Arrange(new Rect(0, 0, rootPanel.DesiredSize.Width, rootPanel.DesiredSize.Height));
                    rootPanel.UpdateLayout();

                    windowExpandedHeight = rootPanel.DesiredSize.Height + CollapsedHeight + contentBorder.Padding.Top + contentBorder.Padding.Bottom + GetInt("windowSeperation") + OvershootAreaHeightCfg;
                }
                else
                {
                    // ===== Grid Mode =====
                    // "Canvas" is being used rather than "WrapPanel" so that separators can span all columns of the grid for snapping to the grid interior's edge alignment.
                    var gridColumns = cols;
                    // Stored for ComputePositionsAndSeparators, which reads the column count from
                    // the field rather than a parameter.
                    this._gridColumns = gridColumns;
                    double borderThickness = Math.Abs(GetDouble("borderThickness"));
                    double iconSizeIncreasePercentage = this.GetDouble("iconSizeIncreasePercentage");
                    _hoverScaleFactor = 1.0 + Math.Max(0.0, iconSizeIncreasePercentage);
                    _hoverK = (_hoverScaleFactor - 1.0) / 2.0;

                    double logicalContentWidth = this.Width - 2 * borderThickness;
                    // Slots account for the user's margin intent so symmetrical scaling doesn't touch neighbors.
  var cellMarginsX = this.CellMarginLeft + this.CellMarginRight;

  // First pass: the grid width less cellMarginsX (this.CellMarginLeft + this.CellMarginRight) per column
  var gridWidth = logicalContentWidth - gridColumns * cellMarginsX;
  
  // If the margins leave less than 1px, ignore them
  if (gridWidth < 1) { gridWidth = logicalContentWidth; }
  // Margins are subtracted per column first; if they leave less than 1 px they are ignored.
  // Dividing by cols + 2k leaves room for a k-wide hover overshoot on both sides. Example: 4
  // columns, k 0.1, 420 px give a cell width of 420 / 4.2 = 100 and 10 px safe padding per side.
  _cellWidth = gridWidth / (gridColumns + 2.0 * _hoverK);

  // Icon (widget) height with matching cell padding and icon requested size
  var iconSizePercentage = this.GetDouble("iconSizePercentage");
  var requestedWidth = Math.Round(_cellWidth * iconSizePercentage, 0);
  var iconTextFontSize = this.GetInt("iconTextFontSize");
  // Reserve one text line at the enlarged (popped) title size
  var popFontSize = Math.Ceiling(iconTextFontSize * TITLE_POP_SCALE);
  // A text font size of 1 or less means no title, so no middle padding or text line is reserved.
  if (iconTextFontSize <= 1)
  {
      var padTopIcon = GetEffectivePadding("cellPaddingTop", requestedWidth);
      var padBotIcon = GetEffectivePadding("cellPaddingBottom", requestedWidth);
      _cellHeight = padTopIcon + requestedWidth + padBotIcon;
  }
  else
  {
    // pull the real paddings that will still be used
    var padTopIcon = GetEffectivePadding("cellPaddingTop", requestedWidth);
    var padMidIcon = GetEffectivePadding("cellPaddingMiddle", requestedWidth);
    var padBotIcon = GetEffectivePadding("cellPaddingBottom", requestedWidth);

    // “icon” side is full; “text” side is effectively just one text line (no gap)
    _cellHeight = padTopIcon + requestedWidth + padMidIcon + popFontSize + padBotIcon;
  }

  // Hover-safety padding as a fraction of the cell size
  _safePadX = _hoverK * _cellWidth;
  // Safe padding equals the overshoot of one scaled cell on each side.
  _safePadY = _hoverK * _cellHeight;

  // Compute grid cell positions + rows used and any separator rows to draw.
  var positions = ComputePositionsAndSeparators(finalItems, out int gridRows, out var separatorRows);

  // Geometry helpers for canvas sizing
  var cellStepX = _cellWidth + this.CellMarginLeft + this.CellMarginRight;
  var cellStepY = _cellHeight + this.CellMarginTop + this.CellMarginBottom;
  // Rows times step alone misses the separator bands, which the block below adds.
  var gridCanvasH = gridRows * cellStepY;

  // Include separator rows so canvas height encloses all separators
  if (separatorRows != null && separatorRows.Count > 0)
  {
      // Bottom-most grid content (tiles)
      double gridContentBottom = 0.0;
      for (int i = 0; i < positions.Count; i++)
      {
          double bottom = positions[i].Y + _cellHeight + this.CellMarginBottom;
          if (bottom > gridContentBottom) gridContentBottom = bottom;
      }

      // Include separators (panel coords; rows already offset by separator height)
      foreach (var sep in separatorRows)
      {
          // A separator's bottom including both margins can lie below the last tile, so the canvas
          // grows to enclose it.
          double separatorBottom = sep.YTop + sep.Height + SeparatorMarginTop + SeparatorMarginBottom;
          if (separatorBottom > gridContentBottom) gridContentBottom = separatorBottom;
      }

      gridCanvasH = Math.Max(gridCanvasH, gridContentBottom);
  }
  var gridCanvasW = gridColumns * cellStepX;
  // Clamped so a bad configuration never gives the Canvas a negative size, which WPF rejects.
  if (gridCanvasW < 0) gridCanvasW = 0;
  if (gridCanvasH < 0) gridCanvasH = 0;

  var gridCanvas = new Canvas
  {
      Width  = gridCanvasW,
      Height = gridCanvasH,
      HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
      VerticalAlignment   = System.Windows.VerticalAlignment.Top,
      SnapsToDevicePixels = true
  };

  gridCanvas.ClipToBounds = false; // no clipping of hover transforms inside the canvas itself

  // Wrap Canvas in a Border that provides the safe hover padding.
  // If the first grid row has a separator, shrink the top padding by separator height + margins.
  var rowPadVertical = GetSeparatorHeight() + SeparatorMarginTop + SeparatorMarginBottom;
  // A separator on row 0 already pushes the first row down by its full band, so that much of the
  // hover padding on top is given back.
  var firstRowHasSep = separatorRows != null
    && separatorRows.Any(s => s.RowIndex == 0);

  // Clamped at 0. Example: safe pad 10 and a band of 24 give 0, not -14.
  var safePadTopEffective = Math.Max(0, _safePadY - (firstRowHasSep ? (rowPadVertical) : 0));
  var safePadBottomOvershoot = _safePadY + OvershootExtraHeightCfg;

  var gridPaddedContainer = new Border
  {
      // left, top(adjusted), right, bottom(overshoot)
      Padding = new Thickness(_safePadX, safePadTopEffective, _safePadX, safePadBottomOvershoot),
      Background = Brushes.Transparent,
      HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
      SnapsToDevicePixels = true,
      Child = gridCanvas
  };
  // Must be set before UpdateCanvasClip, which then clears the clip so hover transforms can draw
  // into the padding.
  _gridSafePad = gridPaddedContainer; // referenced by later layout/measure logic
  


  // Refresh the canvas clip (cleared while the padded wrapper provides the hover area).
  UpdateCanvasClip(gridCanvas);

  // Draw grid items
  int idx = 0;
  foreach (var item in finalItems)
  {
      var itemPath = (string)item["ItemPath"];
      bool isDirectory = (bool)item["IsDirectory"];

              // Rounded the same way as requestedWidth so icon size and cell height agree.
              double cellIconSize = Math.Round(this._cellWidth * iconSizePercentage, 0);

      FrameworkElement cell = CreateItemControl(
          itemPath, isDirectory, cellIconSize,
          iconTextColorBrush,
          new System.Windows.Media.SolidColorBrush(ParseColorString(GetString("overlayColor"))),
          overlayOpacity,
          _cellWidth,
          true,
          iconSizeIncreasePercentage,
          idx,
          GetDouble("gridLineThickness")
      );


System.Windows.Controls.Border gridBorder = cell as System.Windows.Controls.Border;

      // Only Border cells get the fixed cell size; other element types keep their own size.
      if (gridBorder != null)
      {
        gridBorder.Width  = _cellWidth;
        gridBorder.Height = _cellHeight;
      }





      Canvas.SetLeft(cell, positions[idx].X);
      Canvas.SetTop (cell, positions[idx].Y);
      gridCanvas.Children.Add(cell);

      // Register tile by canonical file-system path for cheap lookup in hover.
      _gridTileByPath[itemPath] = cell;

      idx++;
  }

  // Draw separators as background rows spanning the full canvas width.
  DrawSeparatorsOnCanvas(gridCanvas, separatorRows);

  // Add the padded container (not the raw Canvas) into the layout.
  rootPanel.Children.Add(gridPaddedContainer);

  // Size measure/arrange
  rootPanel.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
  rootPanel.Arrange(new Rect(0, 0, rootPanel.DesiredSize.Width, rootPanel.DesiredSize.Height));
  rootPanel.UpdateLayout();

  windowExpandedHeight = rootPanel.DesiredSize.Height + CollapsedHeight + contentBorder.Padding.Top + contentBorder.Padding.Bottom + GetInt("windowSeperation") + OvershootAreaHeightCfg;

  // Assign to the class‐level field so we can refer to it from anywhere later.
  _gridContainer = gridCanvas;
  // The canvas is new on every rebuild, so the drop handler is attached once per canvas instance.
  _gridContainer.AllowDrop = true;
  _gridContainer.Drop += GridContainer_Drop;
}
            }            
            folderContentPanel.Children.Clear();
            folderContentPanel.Children.Add(rootPanel);

            // Corner radius depends on whether the last grid row is full
            if (this.GetInt("gridColumns") != 0)
            {
                var columns = this.GetInt("gridColumns");
                // (count - 1) % columns == columns - 1 holds exactly when the count is a multiple
                // of columns, that is when the last row is full. Example: 8 items, 4 columns: 7 %
                // 4 = 3. In that case bottom-right takes the BottomLeft radius.
                if (finalItems.Count > 0 && (finalItems.Count - 1) % columns == columns - 1)
                {
                    var cornerRadius = ParseCornerRadius(GetString("borderRadius"));
                    this.contentBorder.CornerRadius = new CornerRadius(cornerRadius.TopLeft, cornerRadius.TopRight, cornerRadius.BottomLeft, cornerRadius.BottomLeft);
                }
                else
                {
                    this.contentBorder.CornerRadius = ParseCornerRadius(GetString("borderRadius"));
                }
            }
            PostRebuildLayoutNudge();
        }

        /// <summary>
        /// Builds one item tile. The root Border carries the cell background, the grid line, the
        /// hover ScaleTransform and the Tag dictionary that the hover, drag, drop and launch code
        /// read. Grid mode stacks the icon over its caption inside the cell height the callers
        /// force; in Fruit Mode the background and grid line go on a back around the icon alone,
        /// with the caption under it. List mode puts the icon in a column as wide as the list
        /// separator's icon column, with the caption beside it.
        /// </summary>
        private FrameworkElement CreateItemControl(string itemPath, bool isDirectory, double iconSize,
                                                   Brush textBrush, Brush overlayBrush, double overlayOpacity,
                                                   double cellWidth, bool isGridMode, double sizeIncreasePercentage,
                                                   int? iconIndex, double gridLineThickness)
        {
            // The icon has its own centred scale, which the launch bounce animates.
            var iconSource = GetIconImageCached(itemPath, (int)Math.Round(iconSize));
            var iconScale = new ScaleTransform(1.0, 1.0);
            var icon = new Image
            {
                Source = iconSource,
                Width = iconSize,
                Height = iconSize,
                Stretch = Stretch.Uniform,
                RenderTransform = iconScale,
                RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);

            // Caption on its own background; left out when the font size means "no text".
            int iconTextFontSize = GetInt("iconTextFontSize");
            Border caption = null;
            if (!ShouldSuppressTextRendering(iconTextFontSize))
            {
                var tb = new TextBlock
                {
                    Text = GetDisplayNameForPath(itemPath),
                    Foreground = textBrush,
                    FontFamily = new FontFamily(EffectiveIconTextFontFamily),
                    TextWrapping = TextWrapping.NoWrap,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                ApplyFontStyleFromIni(tb, "iconTextFont", "iconTextFont", iconTextFontSize);

                // iconTextBackgroundBrush is kept opaque; the caption takes its own opacity here.
                caption = new Border
                {
                    Background = new SolidColorBrush(iconTextBackgroundBrush.Color) { Opacity = GetDouble("iconTextBackgroundOpacity") },
                    Child = tb,
                    HorizontalAlignment = isGridMode ? System.Windows.HorizontalAlignment.Center : System.Windows.HorizontalAlignment.Left,
                    VerticalAlignment = isGridMode ? VerticalAlignment.Top : VerticalAlignment.Center
                };
                Apply3DEffectToIconTextBackground(caption);
            }

            // Fruit Mode (grid only): the cell back holds just the icon with its top and bottom
            // padding, and the caption sits under it; the slot height is the same.
            bool fruit = isGridMode && FruitModeEnabled;
            var cornerRadius = ParseCornerRadius(GetString("cellCornerRadius"));
            var cellBack = new Border
            {
                Background = cellBackgroundBrush,
                BorderBrush = gridLineColorBrush,
                BorderThickness = new Thickness(Math.Max(0, gridLineThickness)),
                CornerRadius = cornerRadius,
                SnapsToDevicePixels = true
            };

            var content = new Grid();
            if (isGridMode)
            {
                // Top padding, icon, middle padding, then the caption line; the bottom padding is
                // what remains of the cell height the callers set.
                content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                double padTop = GetEffectivePadding("cellPaddingTop", iconSize);
                double padMid = caption != null ? GetEffectivePadding("cellPaddingMiddle", iconSize) : 0;
                icon.Margin = new Thickness(0, padTop, 0, fruit ? 0 : padMid);
                icon.VerticalAlignment = VerticalAlignment.Top;
                if (caption != null) Grid.SetRow(caption, 1);
                if (fruit)
                {
                    // The back's height includes its grid line, as the forced cell height does.
                    cellBack.Height = padTop + iconSize + GetEffectivePadding("cellPaddingBottom", iconSize);
                    cellBack.VerticalAlignment = VerticalAlignment.Top;
                    cellBack.Child = icon;
                    if (caption != null) caption.Margin = new Thickness(0, padMid, 0, 0);
                }
            }
            else
            {
                // The icon column is the icon plus 10 px, the width the list separator row gives
                // its first column.
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength((int)iconSize + 10) });
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                icon.VerticalAlignment = VerticalAlignment.Center;
                if (caption != null) Grid.SetColumn(caption, 1);
            }
            content.Children.Add(fruit ? cellBack : icon);
            if (caption != null) content.Children.Add(caption);

            // Hover overlay over the whole content (in Fruit Mode over the back); shown by the hover
            // code, never hit-testable.
            var overlay = new Border
            {
                Background = overlayBrush,
                Opacity = overlayOpacity,
                CornerRadius = cornerRadius,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false
            };
            Grid.SetRowSpan(overlay, fruit ? 1 : 2);
            Grid.SetColumnSpan(overlay, 2);
            Apply3DEffectToCellOverlay(overlay);
            content.Children.Add(overlay);

            // The root is the cell back, or in Fruit Mode a transparent slot around it. Neither
            // background is null, so the whole slot is hit-testable.
            var hoverScale = new ScaleTransform(1.0, 1.0);
            var root = fruit ? new Border { Background = Brushes.Transparent, SnapsToDevicePixels = true } : cellBack;
            root.Width = cellWidth;
            root.RenderTransform = hoverScale;
            root.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
            root.Child = content;

            // The background effect also rewrites BorderBrush and BorderThickness, so the grid
            // line is put back before it gets its own 3D border, as the title bar does.
            var gridLineBrush = cellBack.BorderBrush;
            var gridLineWidth = cellBack.BorderThickness;
            Apply3DEffectToCellBackground(cellBack);
            cellBack.BorderBrush = gridLineBrush;
            cellBack.BorderThickness = gridLineWidth;
            Apply3DEffectToCellBorder(cellBack);

            // "Path" is what the drop code looks for; ItemEventHandlers has no isDirectory field,
            // so the launch reads it from here.
            root.Tag = new Dictionary<string, object>
            {
                { "Path", itemPath },
                { "IsDirectory", isDirectory },
                { "IsGridMode", isGridMode },
                { "ScaleTransform", hoverScale },
                { "Overlay", overlay },
                { "IconScaleTransform", iconScale },
                { "IconSource", iconSource }
            };

            AddItemEventHandlers(root, isGridMode, sizeIncreasePercentage);
            WireItemContextMenu(root, itemPath, isDirectory, isGridMode, sizeIncreasePercentage);
            return root;
        }
        
        private static bool ShouldSuppressTextRendering(int configuredFontSize)
        {
            // Shared rule with the grid cell height, where a size of 1 or less also means no text
            // line.
            return configuredFontSize <= 1; // font sizes of 1 or less mean "no text"
        }

        // Height of a separator bar in pixels (no cushions applied by helper)
        private double GetSeparatorHeight()
        {
            // Keep readable with fontSize and allow thickness to raise if wanted.
            var textBased = Math.Max(this.GetInt("separatorFontSize"), 1) * 1.2 + 2;
            var thickness = Math.Max(0.0, this.GetDouble("separatorThickness"));
            return Math.Max(textBased, thickness);
        }

        private void SqueezeTextToFitSingleLine(TextBlock tb, double maxWidthPixels)
        {
            if (tb == null) return;
            try
            {
                // Below 1 px there is nothing sensible to fit, so any earlier squeeze is reset.
                if (maxWidthPixels < 1)
                {
                    tb.LayoutTransform = new ScaleTransform(1.0, 1.0);
                    return;
                }

                var tf = new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch);
                var ft = new FormattedText(
                    tb.Text ?? string.Empty,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Windows.FlowDirection.LeftToRight,
                    tf,
                    tb.FontSize,
                    System.Windows.Media.Brushes.Black,
                    new NumberSubstitution(),
                    1.0) { MaxLineCount = 1 };

                var natural = ft.WidthIncludingTrailingWhitespace;
                if (natural > maxWidthPixels)
                {
                    var ratio = maxWidthPixels / natural;
                    // Only the X axis is scaled, never below ACCORDION_MIN_SCALE, so a very long
                    // label stays readable and may still overflow. Example: 200 px of text in 100
                    // px gives 0.5, unless the minimum is higher.
                    if (ratio < ACCORDION_MIN_SCALE) ratio = ACCORDION_MIN_SCALE;
                    tb.LayoutTransform = new ScaleTransform(ratio, 1.0);
                }
                else
                {
                    tb.LayoutTransform = new ScaleTransform(1.0, 1.0);
                }
            }
            catch { }
        }

  // items: list of dicts with keys "ItemPath", "IsDirectory"
  // returns: (positions cell canvas(i), grid rows)
  private List<System.Windows.Point> ComputePositionsAndSeparators(
      IList<System.Collections.Generic.Dictionary<string, object>> items,
      out int gridRows,
      out IList<SeparatorRowInfo> separatorRowsToDraw)
  {
      // Always assigned first so the out parameter is valid even on the early return.
      separatorRowsToDraw = new List<SeparatorRowInfo>();

      int gridColumns = this._gridColumns;
      var result = new List<System.Windows.Point>(items.Count);

      // Cell geometry (include configured cell margins)
      double cellStepX = this._cellWidth + this.CellMarginLeft + this.CellMarginRight;
      double cellStepY = this._cellHeight + this.CellMarginTop + this.CellMarginBottom;

      if (gridColumns <= 0)
      {
          // With no columns every item gets its own row and at least one row is reported, even for
          // zero items.
          for (int i = 0; i < items.Count; i++) result.Add(new System.Windows.Point(0, i * cellStepY));
          gridRows = Math.Max(1, items.Count);
          return result;
      }

      // Pass 1: build row/col assignment with “row starts” & separators
      var rowOf = new List<int>(items.Count);
      var colOf = new List<int>(items.Count);
      var nodesPerRow = new List<int>();
      var rowToSeparatorText = new Dictionary<int, string>();

      int r = 0, c = 0;
      nodesPerRow.Add(0); // start with row 0

      for (int i = 0; i < items.Count; i++)
      {
        bool isCurrentRowStart = false;
        string separatorText = null;
        var hasSeparatorHeader = false;
        string itemPath;

        {
            itemPath = null;
            if (items[i].ContainsKey("ItemPath")) itemPath = items[i]["ItemPath"] as string;
            // Items built with a "Path" key instead of "ItemPath" are also accepted.
            if (string.IsNullOrEmpty(itemPath) && items[i].ContainsKey("Path")) itemPath = items[i]["Path"] as string;
            var shortName = (!string.IsNullOrEmpty(itemPath)) ? Path.GetFileName(itemPath) : null;

            // Never consume separator markup while the row start is suspended
            if (!(items[i].ContainsKey("__SuspendedRowStart") && items[i]["__SuspendedRowStart"] is bool suspended && suspended))
            {
                if (shortName != null)
                {
                    isCurrentRowStart = _rowStartSet != null && _rowStartSet.Contains(shortName);
                    if (_separatorNameByRowStart != null && _separatorNameByRowStart.TryGetValue(shortName, out var sepText))
                    {
                        hasSeparatorHeader = true;
                        // "clear" (any case) suppresses the separator
                        separatorText = sepText ?? string.Empty;
                    }
                }
            }
            else
            {
                // While suspended, treat as an ordinary non-start item; avoids sep records and hard breaks.
                isCurrentRowStart = false;
            }
        }

        // A row start already in column 0 causes no break, so no empty row appears.
        if (isCurrentRowStart && c != 0)
        {
            r++; c = 0; nodesPerRow.Add(0);
        }

        // Check hasSeparatorHeader & non-"clear" before capturing separatorText for rowToSeparatorText
        if (isCurrentRowStart && hasSeparatorHeader && !string.Equals(separatorText, "clear", StringComparison.OrdinalIgnoreCase))
        {
            // Only the first separator on a row is kept; "clear" records none.
            if (!rowToSeparatorText.ContainsKey(r))
            {
                rowToSeparatorText[r] = (separatorText ?? string.Empty).Trim();
            }
        }

        rowOf.Add(r);
        colOf.Add(c);
        nodesPerRow[r]++;

        c++;
        // A full row wraps at once, which can leave an empty trailing row that is trimmed below.
        if (c >= gridColumns)
        {
            r++; c = 0; nodesPerRow.Add(0);
        }
      }

      // Trim trailing empty row
      if (nodesPerRow.Count > 0 && nodesPerRow[nodesPerRow.Count - 1] == 0)
          nodesPerRow.RemoveAt(nodesPerRow.Count - 1);

      // Row count after trimming; with items ending exactly on a full row the extra empty row is
      // not counted.
      gridRows = nodesPerRow.Count;

      var justifyMode = this.GetInt("rowJustification");

      // --- Precompute how much vertical space each grid row "eats" for separators ---
      double baseSepHeight = GetSeparatorHeight();
      double separatorBandHeight = SeparatorMarginTop + baseSepHeight + SeparatorMarginBottom;

      double[] rowExtraBefore = new double[gridRows];
      double accumExtra = 0.0;
      for (int rr = 0; rr < gridRows; rr++)
      {
          if (rowToSeparatorText.ContainsKey(rr))
          {
              // push THIS row down by its separator thickness + cushions
              rowExtraBefore[rr] = accumExtra + separatorBandHeight;
              accumExtra += separatorBandHeight;              // accumulate for next separated row
          }
          else
          {
              rowExtraBefore[rr] = accumExtra;      // rows with no separator don’t move
          }
      }

      // --- Positions (centered or justified), with separator-aware row Y ---
      for (int idx = 0; idx < items.Count; idx++)
      {
          int rr = rowOf[idx];
          int cc = colOf[idx];

          // Horizontal justification
          double startX = 0;
          int fill = nodesPerRow[rr];
          // Only partial rows are justified. Example: 4 columns, 1 item, step 100: centre starts
          // at 150, right at 300. Values other than 1 or 2 mean left.
          if (fill < gridColumns)
          {
              int emptySlots = gridColumns - fill;
              switch (justifyMode)
              {
                  case 1: startX = (cellStepX * emptySlots) / 2.0; break;  // center
                  case 2: startX = (cellStepX * emptySlots); break;      // right
                  default: startX = 0; break;                              // left
              }
          }

          var posX = startX + cc * cellStepX;

          // CellMarginTop is added once per cell because the row origin is the top of the margin
          // box.
          double posY = rr * cellStepY + rowExtraBefore[rr] + CellMarginTop;

          // Store per-cell origin.
          result.Add(new System.Windows.Point(posX, posY));
      }

      // Build separators list in panel coords.
      for (int rr = 0; rr < gridRows; rr++)
      {
          if (!rowToSeparatorText.TryGetValue(rr, out var sepText))
              continue;

          double topPanel  = rr * cellStepY + rowExtraBefore[rr] + CellMarginTop;

          // Convert to row-panel coords relative to this grid row (row 0 starts at 0).
          double yTop = topPanel - baseSepHeight - SeparatorMarginBottom - CellMarginTop;

          separatorRowsToDraw.Add(new SeparatorRowInfo
          {
              RowIndex = rr,
              Height = baseSepHeight,
              YTop = yTop,
              Text = sepText
          });
      }

      return result;
  }

  /// <summary>
  /// Grid row of every item, one entry per item (items without a path included), replaying the
  /// row rules of pass 1 of ComputePositionsAndSeparators: a row start breaks the row only when it
  /// is not already in column 0, a suspended row start counts as an ordinary item, and a full row
  /// wraps.
  /// </summary>
  private List<int> ComputeItemRowIndices(IList<Dictionary<string, object>> items)
  {
      int gridColumns = _gridColumns > 0 ? _gridColumns : 1;
      var rows = new List<int>(items.Count);
      int r = 0, c = 0;

      for (int i = 0; i < items.Count; i++)
      {
          string itemPath = null;
          if (items[i].ContainsKey("ItemPath")) itemPath = items[i]["ItemPath"] as string;
          if (string.IsNullOrEmpty(itemPath) && items[i].ContainsKey("Path")) itemPath = items[i]["Path"] as string;
          var shortName = (!string.IsNullOrEmpty(itemPath)) ? Path.GetFileName(itemPath) : null;

          bool suspended = items[i].ContainsKey("__SuspendedRowStart") && items[i]["__SuspendedRowStart"] is bool b && b;
          bool isCurrentRowStart = !suspended && shortName != null && _rowStartSet != null && _rowStartSet.Contains(shortName);

          if (isCurrentRowStart && c != 0)
          {
              r++; c = 0;
          }

          rows.Add(r);

          c++;
          if (c >= gridColumns)
          {
              r++; c = 0;
          }
      }

      return rows;
  }

// Clip canvas children to the contentBorder’s rounded shape.
private void UpdateCanvasClip(System.Windows.Controls.Canvas canvas)
{
    if (canvas == null || contentBorder == null) return;

    // If we're using the padded wrapper for overshoot, skip child clipping
    if (_gridSafePad != null)
    {
        canvas.Clip = null;
        return;
    }

    double canvasW = canvas.Width, canvasH = canvas.Height;
    if (canvasW <= 0 || canvasH <= 0) return;

    var radius = contentBorder.CornerRadius;
    canvas.Clip = GetRoundRectangleGeometry(new Rect(0, 0, canvasW, canvasH), radius);
}


        // Draw/refresh separator rows as full-width rounded "track" bars inside the given grid Canvas.
        private void DrawSeparatorsOnCanvas(Canvas canvas, IList<SeparatorRowInfo> separators)
        {
            if (canvas == null) return;

            // Remove previously drawn separators (tagged)
            for (int i = canvas.Children.Count - 1; i >= 0; i--)
            {
                var fe = canvas.Children[i] as FrameworkElement;
                if (fe != null && fe.Tag as string == "SeparatorRow") canvas.Children.RemoveAt(i);
            }

            if (separators == null || separators.Count == 0) return;

            var canvasW = canvas.Width;

            int sepFontInt = this.GetInt("separatorFontSize");
            bool suppressText = ShouldSuppressTextRendering(sepFontInt);
            int sepFontSize = Math.Max(sepFontInt, 1);
            double textPillH = sepFontSize * 1.2 + 2;

            var sepRadii = ParseCornerRadius(this.GetString("separatorRadius"));
            double sepThickness = Math.Max(0.0, this.GetDouble("separatorThickness"));
            bool drawBackground = sepThickness > 0.0;

            foreach (var seg in separators)
            {
                // The half pixel moves the bar centre onto a pixel boundary for sharper edges.
                double yMid = seg.YTop + seg.Height / 2.0 + 0.5;
                Border bgRect = null;

                // -------------------------------
                // BACKGROUND (adaptive full-width)
                // -------------------------------
                if (drawBackground)
                {
                    // The bar spans the canvas between the separator margins plus 4 px.
                    bgRect = new Border
                    {
                        Width  = Math.Max(0, canvasW - SeparatorMarginLeft - SeparatorMarginRight) + 4,
                        Height = sepThickness,
                        Background = separatorBackgroundBrush,
                        CornerRadius = sepRadii,
                        Tag = "SeparatorRow",
                        IsHitTestVisible = false,
                        SnapsToDevicePixels = true
                    };

                    double leftEdgeWithMargins = SeparatorMarginLeft;
                    double canvasTop           = yMid - sepThickness / 2.0;

                    Canvas.SetLeft(bgRect, leftEdgeWithMargins);
                    Canvas.SetTop (bgRect, canvasTop);
                    canvas.Children.Add(bgRect);

                    // Optional subtle 3D
                    if (suppressText) { Apply3DEffectToSeparator(null, bgRect); }
                }

                // -------------------------------
                // TEXT CAPSULE (adaptive width; squeeze if too long; center horizontally on bar)
                // -------------------------------
                bool shouldDrawText = !string.IsNullOrEmpty((seg.Text ?? string.Empty).Trim()) && !suppressText;
                if (shouldDrawText)
                {
                    var text = new TextBlock
                    {
                        Text = seg.Text,
                        Foreground = separatorTextColorBrush,
                        FontSize = sepFontSize,
                        TextAlignment = TextAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                    };
                    text.Margin = new Thickness(0, 1, 0, 0);
                    ApplyFontStyleFromIni(text, "separatorFont", "separatorFont", sepFontSize);

                    // Capsule vs. bar corner gap
                    var maxLeftRadius  = Math.Max(sepRadii.TopLeft,  sepRadii.BottomLeft);
                    var maxRightRadius  = Math.Max(sepRadii.TopRight, sepRadii.BottomRight);
                    // Each side keeps a gap of GRID_RECT_FONT_SIZE plus the larger radius on that
                    // side, so text never sits inside a rounded corner.
                    double leftCornerGap  = GRID_RECT_FONT_SIZE + maxLeftRadius;
                    double rightCornerGap  = GRID_RECT_FONT_SIZE + maxRightRadius;

                    // Horizontal budget: full bar inner width minus corner gaps
                    double barInnerW  = Math.Max(0, canvasW - SeparatorMarginLeft - SeparatorMarginRight) + 4 + 4;
                    // Never under 1 px, so the squeeze still receives a positive width.
                    double maxCapW    = Math.Max(1, barInnerW - leftCornerGap - rightCornerGap);

                    // Adapt text width first; squeeze only if still too wide
                    SqueezeTextToFitSingleLine(text, maxCapW);

                    // Build the capsule AFTER squeeze
                    var capsule = new System.Windows.Controls.Border
                    {
                        Height = textPillH,
                        Background = separatorBackgroundBrush,
                        Opacity = 1.0,
                        CornerRadius = sepRadii,
                        Padding = new Thickness(leftCornerGap, 0, rightCornerGap, 0),
                        Tag = "SeparatorRow",
                        IsHitTestVisible = false,
                        SnapsToDevicePixels = true,
                        Child = text,
                        MaxWidth = barInnerW // hard cap to prevent stretching beyond available bar
                    };
                    Apply3DEffectToSeparator(capsule, bgRect);
                    capsule.Measure(new System.Windows.Size(double.PositiveInfinity, textPillH));
                    // Capsule width is its measured width plus 4 px, capped at the bar's inner
                    // width.
                    double measuredCapW = Math.Min(capsule.DesiredSize.Width, barInnerW);
                    double capWActual = Math.Min(barInnerW, measuredCapW + 4);
                    capsule.Width = capWActual;

                    // --- Justification within the EDGE-MARGINED side bounds ---
                    // Operate in the bar's INNER horizontal space (after SeparatorMarginLeft/Right).
                    // Clamp to bar region.
                    double barLeftIn  = Math.Max(0, SeparatorMarginLeft);
                    double barRightIn = Math.Max(barLeftIn, canvasW - Math.Max(0, SeparatorMarginRight));
                    double innerSpan  = Math.Max(0, barRightIn - barLeftIn);

                    int justify = this.GetInt("rowJustification");
                    double capLeft;

                    // Right alignment is clamped at the left edge so a capsule wider than the span
                    // starts at the left margin.
                    if (justify == 2)      // right → right edge of inner span
                        capLeft = Math.Max(barLeftIn, barRightIn - capWActual);
                    else if (justify == 1) // center → center within inner span
                        capLeft = barLeftIn + (innerSpan - capWActual) / 2.0;
                    else                   // left (default)
                        capLeft = barLeftIn;

                    double barH            = seg.Height;
                    // Centred vertically on the bar's height from the layout, not on the drawn
                    // background thickness.
                    double capTop          = seg.YTop + (barH - textPillH) / 2.0;

                    Canvas.SetLeft(capsule, capLeft);
                    Canvas.SetTop(capsule, capTop);
                    canvas.Children.Add(capsule);
                }
            }
        }

    }
}
