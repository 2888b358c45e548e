/*
 * Lays out the dock's items on an absolutely positioned Canvas grid, builds list-mode separator
 * rows, and saves item order, row starts and separator labels to an ini file.
 * BuildGridVisualsFromFinalItems sizes cells from the window width, column count and hover scale.
 * It then creates one tile per entry of finalItems, places it at the position
 * ComputePositionsAndSeparators returns, and records it in _gridTileByPath. RenderGridFromList
 * reuses that map to move existing tiles, and falls back to a full rebuild only when the tiles no
 * longer match finalItems. SaveOrderAndRowStarts and LoadOrderAndRowStarts write and read the
 * [Order], [RowStarts] and [Separators] sections. GarbageCollectSeparatorsAndRowStarts prunes
 * entries for vanished items before saving. ApplyColorsAndRefreshUI rebuilds the brushes from
 * settings and pushes them to the title bar and content border.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Management;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Linq;
using Microsoft.CSharp.RuntimeBinder;
using WinForms = System.Windows.Forms;
using WpfPoint = System.Windows.Point;

namespace IconDockWpf
{
    public partial class MainWindow : Window
    {
        #region Constants
        /// <summary>
        /// In this file it is the base horizontal padding, in pixels, on each side of a list
        /// separator's label pill; corner radii are added on top of it.
        /// </summary>
        private const double GRID_RECT_FONT_SIZE = 10;

        // When redirected to IconDock.lnk, avoid mutating the wrapper shortcuts folder's Order/RowStarts.
        private bool _isRedirectedIconDock = false;
        // Folder that IconDock.lnk points to, while the dock is redirected (null otherwise).
        private string _redirectedContentFolder = null;
        // Row-start base name of the separator whose context menu is open
        private string _separatorContextRowStartBaseName = null;
        private int _separatorContextRowIndex = -1;
        private System.Windows.Controls.ContextMenu _separatorContextMenu;
        /// <summary>
        /// Sizes the title row of each grid cell, e.g. iconTextFontSize 10 gives Math.Ceiling(12.5)
        /// + 2 = 15 pixels.
        /// </summary>
        private const double TITLE_POP_SCALE = 1.25; // 25% larger than iconTextFontSize when displayed
        #endregion

        #region Fields
        /// <summary>
        /// Spacing around separators. Top and bottom are added to every separator's vertical
        /// footprint in the grid height and in the safe-pad adjustment. Left and right inset the
        /// separator line and the label pill.
        /// </summary>
        private double SeparatorMarginLeft;
        private double SeparatorMarginRight;
        private double SeparatorMarginTop;
        private double SeparatorMarginBottom;
        /// <summary>
        /// Margins around each grid cell. Left plus right is subtracted once per column from the
        /// content width before cells are sized. Left and top offset each tile's Canvas position.
        /// </summary>
        private double CellMarginLeft;
        private double CellMarginRight;
        private double CellMarginTop;
        private double CellMarginBottom;
        /// <summary>
        /// Maps item path to its tile element, ignoring case. RenderGridFromList uses it to move
        /// tiles without recreating them, so it must be refilled whenever the Canvas children are
        /// rebuilt.
        /// </summary>
        private readonly Dictionary<string, FrameworkElement> _gridTileByPath = new Dictionary<string, FrameworkElement>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Border around the grid whose padding leaves room for hover-enlarged tiles at the edges;
        /// its padding is recomputed after every layout pass.
        /// </summary>
        private Border _gridSafePad;
        // List-mode counterparts of _gridContainer and _gridSafePad.
        private StackPanel _listContainer;
        private Border _listSafePad;
        /// <summary>
        /// Hover scale is 1 + iconSizeIncreasePercentage, clamped so it never shrinks below 1.
        /// _hoverK is half the growth: an increase of 0.2 gives a factor of 1.2 and a K of 0.1.
        /// </summary>
        private double _hoverScaleFactor = 1.0;
        private double _hoverK = 0.0;
        /// <summary>
        /// Horizontal and vertical safe padding, equal to _hoverK times the cell width and height;
        /// both are set on each layout pass.
        /// </summary>
        private double _safePadX = 0.0;
        private double _safePadY = 0.0;

        // Dictionary to map row-start related-shortcut base file names to separator text
        private readonly Dictionary<string, string> _separatorNameByRowStart = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        #endregion

        #region Constants
        /// <summary>
        /// Stored in shortcutsFolder and holds the [Order], [RowStarts] and [Separators] sections
        /// written by SaveOrderAndRowStarts.
        /// </summary>
        private const string ORDER_FILENAME = "IconDock-Order.ini";
        #endregion

        #region Private Fields
        /// <summary>
        /// Folder where the order ini file is read from and written to.
        /// </summary>
        private readonly string shortcutsFolder;
        private Border contentBorder;
        private Border borderTitle;
        // Built by InitializeWindow: the rows of the window (title, separation, content,
        // overshoot), the panel holding the tiles, the title text and its underline, and the
        // accordion and slide transforms of the content.
        private Grid outerGridLayout;
        private StackPanel folderContentPanel;
        private TextBlock titleTextBlock;
        private Border titleUnderlineBorder;
        private ScaleTransform _accordionScale;
        private TranslateTransform _contentTranslate;

        private Border borderOverlay;
        /// <summary>
        /// Each entry carries an "ItemPath" string and an "IsDirectory" bool. A tile's IconIndex
        /// and its position index are its index in this list.
        /// </summary>
        private List<Dictionary<string, object>> finalItems;

        /// <summary>
        /// Brushes recreated from settings by ApplyColorsAndRefreshUI on each call.
        /// </summary>
        private SolidColorBrush backgroundColorBrush;
        private SolidColorBrush borderColorBrush;
        private SolidColorBrush textColorBrush;
        private SolidColorBrush gridLineColorBrush;
        private SolidColorBrush titleBackgroundColorBrush;
        private SolidColorBrush iconTextColorBrush;
        private SolidColorBrush iconTextBackgroundBrush;
        private SolidColorBrush separatorTextColorBrush;
        private SolidColorBrush separatorBackgroundBrush;
        private Brush dotColorBrush;
        private SolidColorBrush cellBackgroundBrush;

        private Image titleIconImage;

        /// <summary>
        /// When set, the title bar uses windowLockedColor instead of the configured title
        /// background.
        /// </summary>
        private bool windowLocked = false;


        #endregion

        #region Grid Layout (Canvas-based)
        /// <summary>
        /// Canvas holding the tiles at absolute positions; while it is null, every grid layout
        /// method returns without doing anything.
        /// </summary>
        private Canvas _gridContainer;
        private int _gridColumns;
        private double _cellWidth;
        private double _cellHeight;
        // Height of the rolled-out window (set by LoadFolderContents; 0 until then).
        private double windowExpandedHeight = 0;

        /// <summary>
        /// Base file names, with extension, of items that begin a new row; may be null, which the
        /// code below treats as having no row starts.
        /// </summary>
        private System.Collections.Generic.HashSet<string> _rowStartSet;

        /// <summary>
        /// Builds one list-mode separator row as a two-column Grid: the first column matches the
        /// icon column width and the second fills the rest. When separatorThickness is above zero,
        /// a line spans both columns. A label pill sits in the second column unless the text is
        /// empty, "clear", or the font is too small to render. Right-clicking the row records
        /// baseName for the separator context menu.
        /// </summary>
        private FrameworkElement CreateListSeparatorRowElement(string baseName, string text, double rowContentWidth, double iconColumnWidth)
        {
            var rowHeight = GetSeparatorHeight();
            var separatorFontSize = GetInt("separatorFontSize");
            bool suppressText = ShouldSuppressTextRendering(separatorFontSize);
            // Label font is at least 1, and the pill is about 1.2 line heights plus 2, e.g. font
            // 10 gives a 14-pixel pill.
            int labelFontSize = Math.Max(separatorFontSize, 1);
            double pillHeight = labelFontSize * 1.2 + 2;
            var row = new Grid
            {
                Width = rowContentWidth,
                Height = rowHeight,
                Margin = new Thickness(0, SeparatorMarginTop, 0, SeparatorMarginBottom),
                Background = Brushes.Transparent,
                SnapsToDevicePixels = true,
                Tag = "SeparatorRow"
            };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(iconColumnWidth, GridUnitType.Pixel) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // A negative or zero thickness is clamped to 0 and means no line is drawn.
            double lineThickness = Math.Max(0, GetDouble("separatorThickness"));
            bool hasLine = lineThickness > 0;
            var radiusStr = GetString("separatorRadius");
            var cr = ParseCornerRadius(radiusStr);
            Border sepLine = null;
            if (hasLine)
            {
                // The line is inset 2 pixels less than the separator margins, never below 0, so it
                // reaches slightly further than the pill margins.
                sepLine = new Border
                {
                    Height = lineThickness,
                    Background = separatorBackgroundBrush,
                    CornerRadius = cr,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Margin = new Thickness(Math.Max(0, SeparatorMarginLeft - 2), 0, Math.Max(0, SeparatorMarginRight - 2), 0),
                    IsHitTestVisible = false,
                    SnapsToDevicePixels = true
                };
                Grid.SetColumnSpan(sepLine, 2);
                row.Children.Add(sepLine);
                // With the label suppressed no pill is created, so the 3D effect is applied to the
                // line alone.
                if (suppressText) { Apply3DEffectToSeparator(null, sepLine); }
            }
            // A null label becomes empty. The label "clear", in any case, means the separator
            // shows no text.
            var txt = (text ?? string.Empty).Trim();
            if (!string.Equals(txt, "clear", StringComparison.OrdinalIgnoreCase) && txt.Length > 0 && !suppressText)
            {
                var tb = new TextBlock
                {
                    Text = txt,
                    Foreground = separatorTextColorBrush,
                    FontSize = labelFontSize,
                    TextAlignment = TextAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                ApplyFontStyleFromIni(tb, "separatorFont", "separatorFont", labelFontSize);
                // Example: row width 300 and icon column 40 give a group width of 264. With a
                // corner radius of 6 on all corners, each side pads 10 + 6 = 16, leaving 232
                // pixels for the text.
                double groupWidth = Math.Max(0, rowContentWidth - iconColumnWidth) + 4; // overlap group by ~2px on each side
                double leftExtra = Math.Max(cr.TopLeft, cr.BottomLeft);
                double rightExtra = Math.Max(cr.TopRight, cr.BottomRight);
                double hPaddingLeft = GRID_RECT_FONT_SIZE + leftExtra;  // extra space for corner extrusions
                double hPaddingRight = GRID_RECT_FONT_SIZE + rightExtra;  // extra space for corner extrusions
                double maxTextWidth = Math.Max(1, groupWidth - hPaddingLeft - hPaddingRight);
                // Fits the label to a single line within the width left inside the pill's padding,
                // which is at least 1 pixel.
                SqueezeTextToFitSingleLine(tb, maxTextWidth);
                // MaxWidth keeps the pill, padding included, from exceeding the group width.
                var pill = new Border
                {
                    Height = pillHeight,
                    Background = separatorBackgroundBrush,
                    CornerRadius = cr,
                    Padding = new Thickness(hPaddingLeft, 0, hPaddingRight, 0),
                    SnapsToDevicePixels = true,
                    Child = tb,
                    MaxWidth = groupWidth
                };
                Apply3DEffectToSeparator(pill, sepLine);
                Grid.SetColumn(pill, 1);
                // Value 2 aligns the pill right, 1 centres it using the larger side margin on both
                // sides, and any other value aligns it left.
                var justification = GetInt("rowJustification");
                if (justification == 2)
                {
                    pill.HorizontalAlignment = HorizontalAlignment.Right;
                    pill.Margin = new Thickness(0, 0, Math.Max(0, SeparatorMarginRight), 0);
                }
                else if (justification == 1)
                {
                    pill.HorizontalAlignment = HorizontalAlignment.Center;
                    double sideMargin = Math.Max(0, Math.Max(SeparatorMarginLeft, SeparatorMarginRight));
                    pill.Margin = new Thickness(sideMargin, 0, sideMargin, 0);
                }
                else
                {
                    pill.HorizontalAlignment = HorizontalAlignment.Left;
                    pill.Margin = new Thickness(Math.Max(0, SeparatorMarginLeft), 0, 0, 0);
                }
                pill.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(pill);
            }
            // The preview event tunnels, so the row sees the click before its line or pill.
            // Marking it handled keeps the click from going further. Exceptions from opening the
            // menu are swallowed.
            row.PreviewMouseRightButtonDown += (s, e) =>
            {
                try
                {
                    _separatorContextRowStartBaseName = baseName;
                    OpenSeparatorContextMenu();
                    e.Handled = true;
                }
                catch { }
            };
            return row;
        }

        /// <summary>
        /// Full rebuild: recomputes cell metrics, discards every Canvas child, creates a tile for
        /// each entry of finalItems in order, draws separators, and sets the safe-pad padding. The
        /// metric block matches the one in RenderGridFromList, so a change to one needs the same
        /// change in the other.
        /// </summary>
        private void BuildGridVisualsFromFinalItems()
        {
            if (_gridContainer == null) return;
            // The border is taken as an absolute value and removed from both sides of the window
            // width.
            double borderThicknessLocal = Math.Abs(GetDouble("borderThickness"));
            double contentWidthLocal = this.Width - 2 * borderThicknessLocal;
            double iconIncreasePercent = GetDouble("iconSizeIncreasePercentage");
            _hoverScaleFactor = 1.0 + Math.Max(0.0, iconIncreasePercent);
            _hoverK = (_hoverScaleFactor - 1.0) / 2.0;
            // The hover growth is reserved as 2K extra column widths, which later become the left
            // and right safe padding. Example: 5 columns, increase 0.2, content 400 and margins 2
            // + 2 give (400 - 20) / 5.2 ≈ 73.08 per cell.
            double virtualColumns = _gridColumns + 2.0 * _hoverK;
            // Because K is never negative, this only triggers when _gridColumns is zero or less,
            // and then one column is used.
            if (virtualColumns <= 0) virtualColumns = Math.Max(1, _gridColumns);
            double marginsPerColTotal = CellMarginLeft + CellMarginRight;
            double cellWidthNoPad = (contentWidthLocal - (_gridColumns * marginsPerColTotal));
            // If the margins use up the whole width, they are ignored for sizing rather than
            // producing a negative cell width.
            if (cellWidthNoPad < 1) cellWidthNoPad = contentWidthLocal;
            _cellWidth = (cellWidthNoPad) / virtualColumns;
            double iconPercent = GetDouble("iconSizePercentage");
            // iconSizePercentage multiplies the cell width, and the result is rounded to whole
            // pixels.
            double iconSize = Math.Round(_cellWidth * iconPercent, 0);
            var titleFontSize = GetInt("iconTextFontSize");
            double popTitleHeight = Math.Ceiling(titleFontSize * TITLE_POP_SCALE) + 2;
            // A title font of 1 or less means no title row, so the cell height is just top
            // padding, icon and bottom padding. Otherwise the middle padding and the enlarged
            // title height are added.
            if (titleFontSize <= 1)
            {
                double top = GetEffectivePadding("cellPaddingTop", iconSize);
                double bottom = GetEffectivePadding("cellPaddingBottom", iconSize);
                _cellHeight = top + iconSize + bottom;
            }
            else
            {
                double top = GetEffectivePadding("cellPaddingTop", iconSize);
                double middle = GetEffectivePadding("cellPaddingMiddle", iconSize);
                double bottom = GetEffectivePadding("cellPaddingBottom", iconSize);
                _cellHeight = top + iconSize + middle + popTitleHeight + bottom;
            }
            _safePadX = (_hoverK * _cellWidth);
            _safePadY = (_hoverK * _cellHeight);

            // Clearing the Canvas removes the old separators too, and the map is cleared so it
            // holds no elements that are no longer children.
            _gridContainer.Children.Clear();
            _gridTileByPath.Clear();

            // positions is indexed like finalItems. Each separator carries the RowIndex it
            // precedes.
            var positions = ComputePositionsAndSeparators(finalItems, out int totalRows, out var separators);
            double cellWidthWithMargins = _cellWidth + CellMarginLeft + CellMarginRight;
            double cellHeightWithMargins = _cellHeight + CellMarginTop + CellMarginBottom;
            int separatorsCount = (separators != null) ? separators.Count : 0;
            _gridContainer.Width = _gridColumns * cellWidthWithMargins;
            // Example: 3 rows of 90 pixels plus one separator with margins 4 and height 20 gives
            // 270 + 28 = 298.
            _gridContainer.Height = totalRows * cellHeightWithMargins + (separatorsCount * (SeparatorMarginTop + GetSeparatorHeight() + SeparatorMarginBottom));
            UpdateCanvasClip(_gridContainer);

            double overlayOpacity = GetDouble("overlayOpacity");
            double iconIncreasePercentage = GetDouble("iconSizeIncreasePercentage");
            for (int i = 0; i < finalItems.Count; i++)
            {
                string path = (string)finalItems[i]["ItemPath"];
                bool isDir = (bool)finalItems[i]["IsDirectory"];
                double iconSizeWidth = Math.Round(_cellWidth * iconPercent, 0);

                // Each tile gets its own overlay brush, and its index in finalItems as its icon
                // index.
                var element = CreateItemControl(
                    path, isDir, iconSizeWidth,
                    iconTextColorBrush,
                    new SolidColorBrush(ParseColorString(GetString("overlayColor"))),
                    overlayOpacity,
                    _cellWidth,
                    true,
                    iconIncreasePercentage,
                    i, // IconIndex
                    GetDouble("gridLineThickness")
                );

                // Only Border tiles are forced to the exact cell size; other elements keep the
                // size CreateItemControl gave them.
                if (element is Border b)
                {
                    b.Width = _cellWidth;
                    b.Height = _cellHeight;
                }

                Canvas.SetLeft(element, positions[i].X + CellMarginLeft);
                Canvas.SetTop(element, positions[i].Y + CellMarginTop);
                _gridContainer.Children.Add(element);
                // The indexer overwrites, so if two items share a path only the last tile stays in
                // the map.
                _gridTileByPath[path] = element;
            }

            // Separators are drawn after the tiles, so they are added to the Canvas later.
            DrawSeparatorsOnCanvas(_gridContainer, separators);

            // When row 0 has a separator, the top padding is reduced by its stack height, never
            // below 0, because that space already sits above the tiles. Example: safe pad 9 and
            // stack 28 give 0. The bottom also adds the overshoot height.
            if (_gridSafePad != null)
            {
                double sepStackV = SeparatorMarginTop + GetSeparatorHeight() + SeparatorMarginBottom;
                bool leadHasSep = (separators != null && separators.Any(s => s.RowIndex == 0));
                double topPadForSep = Math.Max(0, _safePadY - (leadHasSep ? sepStackV : 0));
                double bottomPad = _safePadY + OvershootExtraHeightCfg;
                _gridSafePad.Padding = new Thickness(_safePadX, topPadForSep, _safePadX, bottomPad);
            }
        }

        /// <summary>
        /// Rebuilds _gridTileByPath from the tiles now in the grid, so it holds no stale paths.
        /// </summary>
        private void EnsureGridTileMapFromExistingChildren()
        {
            // Clearing first means only tiles present on the Canvas right now end up in the map.
            if (_gridContainer == null) return;
            _gridTileByPath.Clear();
            foreach (var fe in _gridContainer.Children.OfType<FrameworkElement>())
            {
                // Only children whose Tag is a dictionary with a string "Path" are mapped; any
                // other child is skipped.
                if (fe.Tag is Dictionary<string, object> tag && tag.TryGetValue("Path", out var p) && p is string path)
                    _gridTileByPath[path] = fe;
            }
        }

        /// <summary>
        /// Repositions existing tiles in the order of itemsToRender, which may differ from
        /// finalItems. It recomputes the same metrics as BuildGridVisualsFromFinalItems and
        /// re-syncs the tile map. It rebuilds all visuals only if the tiles do not match finalItems
        /// one-for-one by path. Tiles whose paths are missing from itemsToRender keep their
        /// previous position.
        /// </summary>
        private void RenderGridFromList(List<Dictionary<string, object>> itemsToRender)
        {
            if (_gridContainer == null) return;

            // Calculate layout metrics
            double borderThicknessLocal = Math.Abs(GetDouble("borderThickness"));
            double contentWidthLocal = this.Width - 2 * borderThicknessLocal;
            double iconIncreasePercentLocal = GetDouble("iconSizeIncreasePercentage");
            _hoverScaleFactor = 1.0 + Math.Max(0.0, iconIncreasePercentLocal);
            _hoverK = (_hoverScaleFactor - 1.0) / 2.0;
            double virtualColumnsLocal = _gridColumns + 2.0 * _hoverK;
            if (virtualColumnsLocal <= 0) virtualColumnsLocal = Math.Max(1, _gridColumns);
            double marginsPerColTotalLocal = CellMarginLeft + CellMarginRight;
            double cellWidthNoPadLocal = (contentWidthLocal - (_gridColumns * marginsPerColTotalLocal));
            if (cellWidthNoPadLocal < 1) cellWidthNoPadLocal = contentWidthLocal;
            _cellWidth = (cellWidthNoPadLocal) / virtualColumnsLocal;
            double iconPercentLocal = GetDouble("iconSizePercentage");
            double iconSizeLocal = Math.Round(_cellWidth * iconPercentLocal, 0);
            var titleFontSizeLocal = GetInt("iconTextFontSize");
            double popTitleHeightLocal = Math.Ceiling(titleFontSizeLocal * TITLE_POP_SCALE) + 2;
            if (titleFontSizeLocal <= 1)
            {
                double topPad = GetEffectivePadding("cellPaddingTop", iconSizeLocal);
                double bottomPad = GetEffectivePadding("cellPaddingBottom", iconSizeLocal);
                _cellHeight = topPad + iconSizeLocal + bottomPad;
            }
            else
            {
                double topPad = GetEffectivePadding("cellPaddingTop", iconSizeLocal);
                double middlePad = GetEffectivePadding("cellPaddingMiddle", iconSizeLocal);
                double bottomPad = GetEffectivePadding("cellPaddingBottom", iconSizeLocal);
                _cellHeight = topPad + iconSizeLocal + middlePad + popTitleHeightLocal + bottomPad;
            }
            _safePadX = (_hoverK * _cellWidth);
            _safePadY = (_hoverK * _cellHeight);

            // Ensure tile map is populated from existing children (recovery path without full rebuild)
            EnsureGridTileMapFromExistingChildren();

            // Only do a full rebuild if the current display doesn't have the right number of tiles
            if (finalItems == null || _gridTileByPath.Count != finalItems.Count ||
                !finalItems.All(it => _gridTileByPath.ContainsKey((string)it["ItemPath"])))
            {
                BuildGridVisualsFromFinalItems();
            }

            // Update positions without recreating elements
            var positions = ComputePositionsAndSeparators(itemsToRender, out int totalRows, out var separators);
            double cellWidthWithMargins = _cellWidth + CellMarginLeft + CellMarginRight;
            double cellHeightWithMargins = _cellHeight + CellMarginTop + CellMarginBottom;
            _gridContainer.Width = _gridColumns * cellWidthWithMargins;
            int separatorsCountLocal = separators != null ? separators.Count : 0;
            _gridContainer.Height = totalRows * cellHeightWithMargins + (separatorsCountLocal * (SeparatorMarginTop + GetSeparatorHeight() + SeparatorMarginBottom));
            UpdateCanvasClip(_gridContainer);

            // Redraw separators (they might have changed position)
            DrawSeparatorsOnCanvas(_gridContainer, separators);

            // Update positions of existing elements
            for (int i = 0; i < itemsToRender.Count; i++)
            {
                string path = (string)itemsToRender[i]["ItemPath"];
                // Items whose path has no tile are skipped silently.
                if (_gridTileByPath.TryGetValue(path, out var element))
                {
                    // Just update position - don't recreate
                    Canvas.SetLeft(element, positions[i].X + CellMarginLeft);
                    Canvas.SetTop(element, positions[i].Y + CellMarginTop);
                    // Tiles are made visible again in case they were hidden before this pass.
                    element.Visibility = Visibility.Visible;
                }
            }

            // Update safe zone
            if (_gridSafePad != null)
            {
                double sepStackV = SeparatorMarginTop + GetSeparatorHeight() + SeparatorMarginBottom;
                bool leadHasSep = (separators != null && separators.Any(s => s.RowIndex == 0));
                double topPadForSep = Math.Max(0, _safePadY - (leadHasSep ? sepStackV : 0));
                double bottomPad = _safePadY + OvershootExtraHeightCfg;
                _gridSafePad.Padding = new Thickness(_safePadX, topPadForSep, _safePadX, bottomPad);
            }
        }
        #endregion

        #region Ordering & Colors
        /// <summary>
        /// Kept as a shorter name for SaveOrderAndRowStarts.
        /// </summary>
        private void SaveOrder()
        {
            SaveOrderAndRowStarts();
        }

        /// <summary>
        /// Removes row starts and separator labels whose items are no longer in finalItems, and
        /// saves only if something was removed. It does nothing while redirected, because the ini
        /// file then also holds entries for items this dock does not show. Errors are logged and
        /// not thrown.
        /// </summary>
        private void GarbageCollectSeparatorsAndRowStarts()
        {
            try
            {
                if (_isRedirectedIconDock)
                {
                    LogMessage("Skipping [RowStarts]/[Separators] GC while redirected to IconDock.lnk target.");
                    return;
                }
                // Build a set of current valid base file names (with extension)
                var validBaseNames = new System.Collections.Generic.HashSet<string>(
                    (finalItems ?? new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>())
                        .Select(it =>
                        {
                            try
                            {
                                if (it.TryGetValue("ItemPath", out var val))
                                {
                                    var p = val as string;
                                    if (!string.IsNullOrWhiteSpace(p)) return System.IO.Path.GetFileName(p);
                                }
                            }
                            catch { }
                            return null;
                        })
                        .Where(bn => !string.IsNullOrWhiteSpace(bn)),
                    System.StringComparer.OrdinalIgnoreCase);

                // An empty set would make every entry look stale, so pruning is skipped when no
                // items are loaded.
                if (validBaseNames.Count == 0) return; // nothing to do safely

                bool changed = false;

                // Prune stale RowStarts
                if (_rowStartSet != null && _rowStartSet.Count > 0)
                {
                    var toRemove = _rowStartSet.Where(bn => !validBaseNames.Contains(bn)).ToList();
                    if (toRemove.Count > 0)
                    {
                        foreach (var bn in toRemove)
                        {
                            _rowStartSet.Remove(bn);
                        }
                        changed = true;
                    }
                }

                // Prune stale separators mapped by row-start base name
                if (_separatorNameByRowStart != null && _separatorNameByRowStart.Count > 0)
                {
                    foreach (var key in _separatorNameByRowStart.Keys.ToList())
                    {
                        // A label is dropped if its item is gone or if it no longer marks a row
                        // start, and all labels are dropped when _rowStartSet is null.
                        if (!validBaseNames.Contains(key) || _rowStartSet == null || !_rowStartSet.Contains(key))
                        {
                            _separatorNameByRowStart.Remove(key);
                            changed = true;
                        }
                    }
                }

                if (changed)
                {
                    SaveOrderAndRowStarts();
                }
            }
            catch (System.Exception ex)
            {
                LogMessage("GarbageCollectSeparatorsAndRowStarts error: " + ex.Message);
            }
        }

        

        /// <summary>
        /// Writes the ini file from finalItems, _rowStartSet and _separatorNameByRowStart. Outside
        /// redirection it overwrites the file with current items only. While redirected it merges
        /// with the file's existing entries, so items not shown here keep their saved order, row
        /// starts and labels. Errors are logged and not thrown.
        /// </summary>
        private void SaveOrderAndRowStarts()
        {
            string orderFile = System.IO.Path.Combine(shortcutsFolder, ORDER_FILENAME);
            try
            {
                // Base file names in display order. Null, blank or unreadable paths are skipped.
                var currentOrder = (finalItems ?? new List<Dictionary<string, object>>())
                    .Select(it =>
                    {
                        try
                        {
                            if (it != null && it.TryGetValue("ItemPath", out var pathObj) && pathObj is string p && !string.IsNullOrWhiteSpace(p))
                            {
                                var bn = Path.GetFileName(p);
                                if (!string.IsNullOrWhiteSpace(bn)) return bn;
                            }
                        }
                        catch { }
                        return null;
                    })
                    .Where(bn => !string.IsNullOrWhiteSpace(bn))
                    .ToList();
                // Row starts are written in display order, and only for items that are currently
                // present.
                var currentStarts = new List<string>();
                if (_rowStartSet != null && _rowStartSet.Count > 0)
                {
                    foreach (var bn in currentOrder)
                    {
                        if (_rowStartSet.Contains(bn)) currentStarts.Add(bn);
                    }
                }
                // A label is saved only for a row-start item, and never when it is "clear". A null
                // label is saved as empty.
                var currentSeparators = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (_separatorNameByRowStart != null && _separatorNameByRowStart.Count > 0)
                {
                    foreach (var kv in _separatorNameByRowStart)
                    {
                        var k = kv.Key; var v = kv.Value ?? string.Empty;
                        if (_rowStartSet != null && _rowStartSet.Contains(k) &&
                            !v.Equals("clear", StringComparison.OrdinalIgnoreCase))
                        {
                            currentSeparators[k] = v;
                        }
                    }
                }

                List<string> separatorLines;

                // When redirected, merge with the existing file so unrelated entries are kept.
                if (_isRedirectedIconDock && File.Exists(orderFile))
                {
                    // Reads the current file with the same parser used at load time, so the merge
                    // works on the sections as they were saved.
                    LoadOrderAndRowStarts(orderFile, out var existingOrder, out var existingStarts, out var existingSeparators);

                    // Merge orders: start with current target order, then preserve any other entries.
                    var mergedOrder = new List<string>();
                    var seenOrder = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var bn in currentOrder)
                    {
                        if (!string.IsNullOrWhiteSpace(bn) && seenOrder.Add(bn)) mergedOrder.Add(bn);
                    }
                    foreach (var bn in existingOrder)
                    {
                        if (!string.IsNullOrWhiteSpace(bn) && seenOrder.Add(bn)) mergedOrder.Add(bn);
                    }

                    // Merge RowStarts similarly.
                    var mergedStarts = new List<string>();
                    var seenStarts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var bn in currentStarts)
                    {
                        if (!string.IsNullOrWhiteSpace(bn) && seenStarts.Add(bn)) mergedStarts.Add(bn);
                    }
                    // A current item's saved row start is kept only if it is still one (added above).
                    foreach (var bn in existingStarts)
                    {
                        // The Contains check is a linear search per saved entry.
                        if (!string.IsNullOrWhiteSpace(bn) && !currentOrder.Contains(bn, StringComparer.OrdinalIgnoreCase) && seenStarts.Add(bn)) mergedStarts.Add(bn);
                    }

                    // Merge separators: current items keep only their current labels, others keep the saved ones.
                    var mergedSeparators = new Dictionary<string, string>(existingSeparators, StringComparer.OrdinalIgnoreCase);
                    // Removing current items first means a label cleared on a shown item is not
                    // restored from the file.
                    foreach (var bn in currentOrder) mergedSeparators.Remove(bn);
                    foreach (var kv in currentSeparators)
                    {
                        mergedSeparators[kv.Key] = kv.Value;
                    }

                    // List separators in mergedOrder ordering first, then any remaining ones.
                    var mergedSeparatorLines = new List<string>();
                    var seenSep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var bn in mergedOrder)
                    {
                        if (mergedSeparators.TryGetValue(bn, out var txt))
                        {
                            mergedSeparatorLines.Add(bn + "=" + txt);
                            seenSep.Add(bn);
                        }
                    }
                    foreach (var kv in mergedSeparators)
                    {
                        if (!seenSep.Contains(kv.Key)) mergedSeparatorLines.Add(kv.Key + "=" + kv.Value);
                    }

                    currentOrder = mergedOrder;
                    currentStarts = mergedStarts;
                    separatorLines = mergedSeparatorLines;
                }
                else
                {
                    // Filter separators to base names present in the current order
                    var baseSetForWrite = new HashSet<string>(currentOrder, StringComparer.OrdinalIgnoreCase);
                    var kept = new List<string>();
                    foreach (var kv in currentSeparators)
                    {
                        if (baseSetForWrite.Contains(kv.Key)) kept.Add(kv.Key + "=" + kv.Value);
                    }

                    separatorLines = kept;
                }

                // Overwrite the file with updated [Order], [RowStarts], [Separators]
                var lines = new List<string>();
                lines.Add("[Order]");
                lines.AddRange(currentOrder);
                lines.Add("");
                lines.Add("[RowStarts]");
                lines.AddRange(currentStarts);
                lines.Add("");
                lines.Add("[Separators]");
                lines.AddRange(separatorLines);

                WriteIniFile(orderFile, lines);
            }
            catch (Exception ex)
            {
                LogMessage("Error saving order+rowstarts+separators: " + ex.Message);
            }
        }

        /// <summary>
        /// Parses the ini written by SaveOrderAndRowStarts. The three outputs are always created,
        /// even when reading fails, and a failure is only logged. Lines are trimmed, and blank
        /// lines and those starting with # or ; are ignored. Lines before any header, and lines
        /// under any header other than RowStarts or Separators, go to the order list, duplicates
        /// included.
        /// </summary>
        private void LoadOrderAndRowStarts(string orderFile, out System.Collections.Generic.List<string> customOrder, out System.Collections.Generic.HashSet<string> rowStarts, out System.Collections.Generic.Dictionary<string, string> separatorsByBaseName)
        {
            customOrder = new System.Collections.Generic.List<string>();
            rowStarts = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            separatorsByBaseName = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                var lines = File.ReadAllLines(orderFile).Select(l => l.Trim()).Where(l => !string.IsNullOrEmpty(l)).ToList();
                string mode = "Order";
                foreach (var line in lines)
                {
                    if (line.StartsWith("#") || line.StartsWith(";")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        var hdr = line.Substring(1, line.Length - 2).Trim();
                        if (hdr.Equals("RowStarts", StringComparison.OrdinalIgnoreCase))
                            mode = "RowStarts";
                        else if (hdr.Equals("Separators", StringComparison.OrdinalIgnoreCase))
                            mode = "Separators";
                        else
                            mode = "Order";
                    }
                    else
                    {
                        if (mode.Equals("RowStarts", StringComparison.OrdinalIgnoreCase))
                        {
                            // Row starts form a set that ignores case, so repeated names collapse
                            // into one.
                            rowStarts.Add(line);
                        }
                        else if (mode.Equals("Separators", StringComparison.OrdinalIgnoreCase))
                        {
                            // A separator line needs a key before its first '='. Everything after
                            // that '=' is the label, so "A=" gives an empty label, and a repeated
                            // key keeps its last value.
                            int eq = line.IndexOf('=');
                            if (eq > 0)
                            {
                                var key = line.Substring(0, eq).Trim();
                                var val = eq < line.Length - 1 ? line.Substring(eq + 1).Trim() : "";
                                separatorsByBaseName[key] = val;
                            }
                        }
                        else
                        {
                            customOrder.Add(line);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage("Error reading " + ORDER_FILENAME + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Recreates every themed brush from settings on each call. Only the background and the
        /// cell background take a configured opacity; the others are fully opaque. The title bar,
        /// window background and border are then refreshed through UpdateTitleBarBackground.
        /// </summary>
        private void ApplyColorsAndRefreshUI()
        {
            backgroundColorBrush = new SolidColorBrush(ParseColorString(GetString("backgroundColor")))
            { Opacity = GetDouble("backgroundOpacity") };
            borderColorBrush = new SolidColorBrush(ParseColorString(GetString("borderColor")))
            { Opacity = 1 };
            textColorBrush = new SolidColorBrush(ParseColorString(GetString("titlebarTextColor")))
            { Opacity = 1 };
            gridLineColorBrush = new SolidColorBrush(ParseColorString(GetString("gridLineColor")))
            { Opacity = 1 };
            titleBackgroundColorBrush = new SolidColorBrush(ParseColorString(GetString("titleBackgroundColor")))
            { Opacity = 1 };
            iconTextColorBrush = new SolidColorBrush(ParseColorString(GetString("iconTextColor")))
            { Opacity = 1 };
            iconTextBackgroundBrush = new SolidColorBrush(ParseColorString(GetString("iconTextBackground")))
            { Opacity = 1 };
            separatorTextColorBrush = new SolidColorBrush(ParseColorString(GetString("separatorTextColor")))
            { Opacity = 1 };
            separatorBackgroundBrush = new SolidColorBrush(ParseColorString(GetString("separatorBackgroundColor")))
            { Opacity = 1 };
            dotColorBrush = new SolidColorBrush(ParseColorString(GetString("dotColor")))
            { Opacity = 1 };
            cellBackgroundBrush = new SolidColorBrush(ParseColorString(GetString("cellBackgroundColor")))
            { Opacity = GetDouble("cellBackgroundOpacity") };

            UpdateTitleBarBackground();
        }

        /// <summary>
        /// Applies the current brushes and 3D effects to the title bar, content border and overlay
        /// border, skipping any that are still null. It also shows or hides the title icon
        /// depending on whether an icon path is configured.
        /// </summary>
        private void UpdateTitleBarBackground()
        {
            if (borderTitle != null)
            {
                // The locked colour is read from settings on each call rather than cached like the
                // other brushes.
                if (windowLocked)
                    borderTitle.Background = new SolidColorBrush(ParseColorString(GetString("windowLockedColor")));
                else
                    borderTitle.Background = titleBackgroundColorBrush;

                // Apply 3D effect to title bar background and border
                Apply3DEffectToTitleBarBackground();
                Apply3DEffectToTitleBarBorder(borderTitle);
            }
            if (contentBorder != null)
            {
                contentBorder.Background = backgroundColorBrush;
                // Apply 3D effect to window background
                Apply3DEffectToWindowBackground();
            }
            if (borderOverlay != null)
            {
                // Apply 3D effect to window border
                Apply3DEffectToWindowBorder(borderOverlay);
            }

            // Hide the titlebar icon when no icon path is configured
            if (titleIconImage != null)
            {
                var iconPath = GetString("titlebarIconPath");
                bool hasIconPath = !string.IsNullOrWhiteSpace(iconPath);
                
                // Passing null to BeginAnimation stops any running opacity animation, so the
                // cleared icon cannot fade back in. Showing the icon does not set its Source here.
                if (!hasIconPath)
                {
                    // Clear any existing animation and source
                    try { titleIconImage.BeginAnimation(UIElement.OpacityProperty, null); } catch { }
                    titleIconImage.Source = null;
                    titleIconImage.Visibility = Visibility.Collapsed;
                }
                else
                {
                    titleIconImage.Visibility = Visibility.Visible;
                }
            }
        }
        #endregion
    }
}
