/*
 * Builds the dock window's visual tree from configuration values and wires its mouse and
 * drag-and-drop behaviour. InitializeWindow reads settings through GetDouble, GetInt, GetString
 * and GetBool. It sizes and places the window, then builds a title bar Border holding an icon, the
 * title text and an optional underline. It also builds a content Border with folderContentPanel
 * under an accordion transform, plus an overlay border on top. These sit in a four-row Grid with a
 * gap strip and an overshoot strip, and the row order depends on titlebarAtBottom. Drag handlers
 * route internal reorder drags to GridContainer_Drop and supported external drops to
 * HandleAnyExternalDrop, and they set suppressRollUp while an item hovers. The window then
 * collapses to CollapsedHeight and loads folder contents later at Background priority.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using DrawingColor = System.Drawing.Color;

namespace IconDockWpf
{
    public partial class MainWindow : Window
    {

#region Title Rendering

        // The "drag to the desktop first" notice was shown during the current drag.
        private bool dropDialogShown = false;

        /// <summary>
        /// Builds every element again and replaces Content. Cell margins, separator margins and
        /// colours are loaded before any element is created, so the brush fields read in the
        /// initializers below are read after those calls have run.
        /// </summary>
        private void InitializeWindow()
        {
            LoadCellMarginsFromConfig();
            LoadSeparatorMarginsFromConfig();
            ApplyColorsAndRefreshUI();

            // Determine base width from windowWidthPercentage, anchored at windowHorizontalPosition
            double hPct = GetDouble("windowHorizontalPosition"); // 0..100
            double wPct = GetDouble("windowWidthPercentage");    // 0..100

            double computedLeft;
            double computedWidth;
            // Turns the two 0..100 percentages into a pixel Left and Width, which come back
            // through out parameters and are applied just below.
            ComputeLeftAndWidthFromPercents(hPct, wPct, out computedLeft, out computedWidth);

            // Width from percentages; we keep Height automatic and let the rollup system handle it.
            this.Width = computedWidth;
            // This zero does not last: near the end of the method, any running height animation is
            // cleared and Height is set to CollapsedHeight.
            this.Height = 0;   // start collapsed; rollup logic will override if mouse is over it
            this.Opacity = 1.0;

            Topmost = GetBool("alwaysOnTop");
            // Use percentages for horizontal placement relative to the work area.
            Left = computedLeft;
            // Unlike Left, which comes from a percentage, the vertical position is read as an
            // absolute pixel value.
            Top = GetInt("windowVerticalPosition");

            Title = GetString("windowTitle");

            // contentBorder
            contentBorder = new Border
            {
                BorderBrush = null,  // We'll do the border in an overlay
                BorderThickness = new Thickness(0),
                Background = backgroundColorBrush,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                AllowDrop = true,
                CornerRadius = ParseCornerRadius(GetString("borderRadius")),
                Padding = new Thickness(Math.Abs(GetDouble("borderThickness")))
            };
            // Ensure content border is below the overlay border
            Panel.SetZIndex(contentBorder, 9999);

            // InitializeWindow runs again on every refresh; the handler is attached once.
            KeyDown -= MainWindow_KeyDown;
            KeyDown += MainWindow_KeyDown;



            // Prepare title bar as a Border. If titleHeight<=0 the wave line is not shown.
            double titleBorderThickness = Math.Max(0.0, GetDouble("titlebarBorderThickness"));

            // Brush for the title bar's own outline, using the configured titlebarBorderColor at
            // full opacity.
            var titleBorderBrush = new System.Windows.Media.SolidColorBrush(
                ParseColorString(GetString("titlebarBorderColor"))
            ) { Opacity = 1.0 };

            int titleCfg = GetInt("titleHeight");
            bool titleHidden = titleCfg <= 0;          // negative or 0 => no wave underline
            // The sign of titleHeight is a switch and its magnitude is the height. For example,
            // -24 gives a 24 px title with no underline, 24 gives a 24 px title with the
            // underline, and 0 gives a zero-height title.
            double titleHeightVal = Math.Abs(titleCfg); // define title height here!

            // Only the height is fixed here; the width is set later by
            // UpdateTitleBarSizeAndPosition once the outer grid has a real width.
            borderTitle = new Border
            {
                Background = titleBackgroundColorBrush,
                Height = titleHeightVal,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                AllowDrop = true,
                BorderThickness = new Thickness(titleBorderThickness),
                BorderBrush = titleBorderBrush
            };


            borderTitle.CornerRadius = ParseCornerRadius(GetString("titlebarBorderRadius"));

// Four cases. Ctrl+double-click toggles the lock, a plain double-click opens the editor, and
// Ctrl+single-click drags the window. A plain single click only brings the window to the front.
borderTitle.MouseLeftButtonDown += (s, e) =>
            {
                BringWindowToFront();
                bool isCtrl = (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl));
                if (e.ClickCount == 2)
                {
                    if (isCtrl)
                    {
                        // The background is refreshed so the title bar shows the new lock state
                        // right away.
                        windowLocked = !windowLocked;
                        UpdateTitleBarBackground();
                        // Locking expands the window at once.
                        if (windowLocked)
                            ExpandWindowNow(true, false);
                    }
                    else
                    {
                        // Double-click titlebar launches the IconDock editor (F1 behaviour)
                e.Handled = true;
                // An editor launch failure is logged and swallowed, so a bad launch never escapes
                // the mouse handler.
                try { LaunchIconDockEditor(); } catch (Exception ex) { LogMessage("Title bar double-click (F1 behavior) failed: " + ex.Message); }
            }
                }
                else
                {
                    if (isCtrl)
                    {
                        // The save flag is set before the drag starts. DragMove returns only when
                        // the mouse button is released, so the config update afterwards captures
                        // the final position.
                        configSaveNeeded = true;
                        e.Handled = true;
                        try { DragMove(); } catch(Exception ex){ LogMessage("DragMove() error: "+ex.Message);}
                        UpdateCurrentConfigFromWindow();
                    }
                }
            };

            // The window's own DragEnter does a similar check. This handler sets Effects on the
            // title bar itself and marks the event handled, so the bubbling window handler is
            // skipped for drags it accepts here.
            borderTitle.DragEnter += (s, e) =>
            {
                // Internal reorder drag must not trigger external-drop logic
                if (IsInternalDragFromThisWindow(e.Data))
                {
                    e.Effects = DragDropEffects.Move;
                    e.Handled = true;
                    return;
                }

                if (IsSupportedExternalDrop(e.Data))
                {
                    LogMessage("DragEnter on title => expandWindow");
                    // Keeps the window from rolling up while an external item hovers over it. Drop
                    // and DragLeave clear the flag again.
                    suppressRollUp = true;
                    e.Effects = DragDropEffects.Copy;
                    e.Handled = true;
                    ExpandWindowNow();
                }
            };

            borderTitle.Drop += (s, e) =>
            {
                // Internal reorder drop on the titlebar belongs to GridContainer_Drop
                if (IsInternalDragFromThisWindow(e.Data))
                {
                    // With no grid container yet, an internal drop on the title is just swallowed
                    // and nothing is reordered.
                    if (_gridContainer != null) GridContainer_Drop(_gridContainer, e);
                    e.Handled = true;
                    return;
                }

                if (IsSupportedExternalDrop(e.Data))
                {
                    // If UpdateInsertionPreview computed a target insertion index (e.g. after cross-dock move),
                    // preserve it for the external-drop fallback.
                    if (!string.IsNullOrEmpty(_insertionAnchorPath))
                    {
                        // Copies the insertion point from the live preview into the hint fields,
                        // which HandleAnyExternalDrop may use as its fallback position.
                        _externalInsertHintTargetPath = _insertionAnchorPath;
                        _externalInsertHintInsertBefore = _insertionBefore;
                    }
                    HandleAnyExternalDrop(e.Data);
                    e.Handled = true;
                    suppressRollUp = false;
                }
                else
                {
                    // The notice appears at most once per drag; the window's DragEnter and
                    // DragLeave reset the flag.
                    if (!dropDialogShown)
                    {
                        dropDialogShown = true;
                        MessageBox.Show(
                            "Sorry but Windows does not make this easy.\n\n" +
                            "Instead, first drag the object you want onto the desktop, and then drag the desktop shortcut created into the IconDock.\n\n" +
                            "Once it's in IconDock, you can then delete the shortcut from the desktop.",
                            "Notice",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information
                        );
                    }
                }

                // Marking every drop handled stops it from bubbling to the window's Drop handler,
                // so a drop on the title is never processed twice.
                e.Handled = true;
            };

            // Leaving the title bar only lifts the rollup suppression; the window-level DragLeave
            // also resets the notice flag.
            borderTitle.DragLeave += (s, e) =>
            {
                suppressRollUp = false;
            };
            // Title content inside a single Grid
            titleBarGrid = new Grid();
            // A single star row, so the icon, the text and the underline all share one cell. They
            // are told apart only by their horizontal and vertical alignment.
            titleBarGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Optional: image at top-left that we control its margins
            titleIconImage = new Image
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 0, 0),
                Stretch = Stretch.Uniform
            };

            // The icon fits the title height minus 8 px. For example, a 30 px title gives a 22 px
            // icon, and any title under 8 px hides it at 0.
            borderTitle.SizeChanged += (sender, e) =>
            {
                double size = Math.Max(0, borderTitle.ActualHeight - 8);
                titleIconImage.MaxHeight = size;
                titleIconImage.MaxWidth = size;
            };

            // Prefer to show the icon of the last launched item in the title.
            // If we don't have that yet (e.g. startup), fall back to titlebar.ico.
            if (lastLaunchedIcon != null)
            {
                titleIconImage.Source = lastLaunchedIcon;
                RenderOptions.SetBitmapScalingMode(titleIconImage, BitmapScalingMode.HighQuality);
            }
            else
            {
                // titlebarIconPath is taken as relative to RESOURCES_PATH; when it is blank the
                // title shows no icon.
                string iconConfigValue = GetString("titlebarIconPath");
                if (!string.IsNullOrWhiteSpace(iconConfigValue))
                {
                        string iconPath = Path.Combine(RESOURCES_PATH, iconConfigValue);
                    if (File.Exists(iconPath))
                    {
                        try
                        {
                            var bmp = new BitmapImage();
                            bmp.BeginInit();
                            bmp.UriSource = new Uri(iconPath, UriKind.Absolute);
                            // OnLoad reads the whole file during EndInit, so the file is not kept
                            // open. Freeze then makes the bitmap immutable.
                            bmp.CacheOption = BitmapCacheOption.OnLoad;
                            bmp.EndInit();
                            bmp.Freeze();

                            // Ensure titlebar.ico and .ico items get high-quality scaling in the title.
                            RenderOptions.SetBitmapScalingMode(titleIconImage, BitmapScalingMode.HighQuality);
                            titleIconImage.Source = bmp;
                        }
                        catch (Exception ex)
                        {
                            LogMessage("Failed to load .ico file directly: " + ex.Message);
                        }
                    }
                    else
                    {
                        LogMessage("Icon file not found at: " + iconPath);
                    }
                }
            }

            // titleIconImage was assigned just above, so this block runs on every call.
            if (titleIconImage != null)
            {
                // clickMode is read once here and captured by the handler. Mode 1 acts on a single
                // click; any other value needs a double click.
                int iconClickMode = GetInt("clickMode");
                titleIconImage.MouseLeftButtonDown += (sender, e) =>
                {
                    BringWindowToFront();
                    if (iconClickMode == 1 || e.ClickCount == 2)
                    {
                        e.Handled = true;
                        // Reopens the last launched item; before anything has been launched, the
                        // click is handled but does nothing.
                        if (!string.IsNullOrEmpty(lastLaunchedPath))
                        {
                            HandleItemDoubleClick(lastLaunchedPath, lastLaunchedIsDirectory, lastLaunchedIcon);
                        }
                    }
                };
                titleBarGrid.Children.Add(titleIconImage);
            }

            // Title text
            titleTextBlock = new TextBlock
            {
                Text = GetString("windowTitle"),
                Foreground = textColorBrush,
                FontSize = Math.Max(GetInt("titlebarFontSize"), 1),
                FontFamily = new FontFamily(EffectiveFontFamily),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Applies the configured font style on top of the initializer; the size is clamped to
            // at least 1 so a zero or negative setting cannot produce an invalid FontSize.
            ApplyFontStyleFromIni(titleTextBlock, "titlebarFont", "titlebarFont", Math.Max(GetInt("titlebarFontSize"), 1));
            titleBarGrid.Children.Add(titleTextBlock);


            // Wave underline (anchored to actual title text width)
            if (!titleHidden)
            {
                var underlineBrush = new System.Windows.Media.SolidColorBrush(ParseColorString(GetString("titlebarWaveColor"))) { Opacity = 1.0 };
                titleUnderlineBorder = new Border
                {
                    Height = 3,
                    Background = underlineBrush,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    IsHitTestVisible = false,
                    SnapsToDevicePixels = true
                };
                // The underline width follows the text's measured width. For example, text laid
                // out at 120 px gives a 120 px line, and it tracks any later title change.
                titleUnderlineBorder.SetBinding(FrameworkElement.WidthProperty, new System.Windows.Data.Binding("ActualWidth") { Source = titleTextBlock, Mode = System.Windows.Data.BindingMode.OneWay });
                titleUnderlineBorder.HorizontalAlignment = titleTextBlock.HorizontalAlignment;
                titleBarGrid.Children.Add(titleUnderlineBorder);
                // Sets the starting visibility; the window SizeChanged handler below keeps it
                // current.
                UpdateTitleUnderlineForWindowHeight();
            }

            // initial topBarDot redraw
            RedrawTopBarDot();

            borderTitle.Child = titleBarGrid;
            // context menu
            BuildContextMenu();

            // folderContentPanel

            folderContentPanel = new StackPanel
            {
                Orientation = Orientation.Vertical
            };

            // Accordion transform: scales + shifts folderContentPanel together.
            _accordionScale = new ScaleTransform(1.0, 1.0);
            // The TransformGroup applies its children in order, scale first and then translate, so
            // the translation offset is in plain pixels and is not affected by the accordion
            // scale.
            _contentTranslate = new TranslateTransform(0.0, 0.0);
            var contentTransformBox = new TransformGroup();
            contentTransformBox.Children.Add(_accordionScale);
            contentTransformBox.Children.Add(_contentTranslate);
            folderContentPanel.RenderTransform = contentTransformBox;
            // When titlebarAtBottom is true the title sits in the lower row, so an origin of 1.0
            // anchors the accordion scale at the edge next to the title. Otherwise it anchors at
            // the top edge. Either way the content grows away from the title bar.
            folderContentPanel.RenderTransformOrigin = new Point(0.5, titlebarAtBottom ? 1.0 : 0.0);

            contentBorder.Child = folderContentPanel;

            // Create overlay border and 3D titlebar effect on window border
            borderOverlay = new Border
            {
                BorderBrush = borderColorBrush,
                BorderThickness = new Thickness(Math.Max(0, GetDouble("borderThickness"))),
                CornerRadius = ParseCornerRadius(GetString("borderRadius")),
                Background = Brushes.Transparent, // ensure overlay is paintable (transparent fill)
                IsHitTestVisible = false,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                SnapsToDevicePixels = true
            };

            // The overlay clamps a negative borderThickness to 0, while contentBorder's padding
            // uses the absolute value. For example, -2 gives 2 px of padding and no drawn border.
            Apply3DEffectToWindowBorder(borderOverlay);

            // Place the overlay border above the content
            Panel.SetZIndex(borderOverlay, 10000);
            // Bind overlay opacity to content border
            borderOverlay.SetBinding(UIElement.OpacityProperty,
                    new System.Windows.Data.Binding("Opacity") { Source = contentBorder });

            var contentHostGrid = new Grid();
            // The -1 top margin pulls the content host one pixel up into the row above it.
            contentHostGrid.Margin = new Thickness(0, -1, 0, 0);
            // Lets children such as the overlay paint outside the host grid's own bounds.
            contentHostGrid.ClipToBounds = false;
                
            contentHostGrid.Children.Add(contentBorder);
            // Both share the single cell. With z-indexes 9999 and 10000, the overlay border is
            // drawn over the content background.
            contentHostGrid.Children.Add(borderOverlay);

            // Now set up the outerGridLayout
            if (!titlebarAtBottom)
            {
                // (A) Normal arrangement

                outerGridLayout = new Grid();

                // The title row is exactly CollapsedHeight tall. When the window height equals
                // CollapsedHeight, as it does after initialization, only the title bar is visible.
                outerGridLayout.RowDefinitions.Add(new RowDefinition
                {
                    Height = new GridLength(CollapsedHeight, GridUnitType.Pixel)
                });

                outerGridLayout.RowDefinitions.Add(new RowDefinition
                {
                    Height = new GridLength(GetInt("windowSeperation"), GridUnitType.Pixel)
                });

                // The content row starts at zero height and is not resized anywhere in this
                // method.
                outerGridLayout.RowDefinitions.Add(new RowDefinition
                {
                    Height = new GridLength(0, GridUnitType.Pixel)
                });

                // A strip below the content whose height comes from OvershootAreaHeightCfg.
                outerGridLayout.RowDefinitions.Add(new RowDefinition
                {
                    Height = new GridLength(OvershootAreaHeightCfg, GridUnitType.Pixel)
                });

                // Row 0 => titlebar
                Grid.SetRow(borderTitle, 0);
                outerGridLayout.Children.Add(borderTitle);

                var gap = new Border
                {
                    Height = GetInt("windowSeperation"),
                    Background = Brushes.Black,
                    Margin = borderTitle.Margin,
                    Opacity = 1.0
                };

                // The mask depends on the gap's actual size, so it is rebuilt on every resize.
                gap.SizeChanged += (s, e) =>
                {
                    gap.OpacityMask = CreateGapOpacityMask(gap.ActualWidth, gap.ActualHeight);
                };

                Grid.SetRow(gap, 1);
                outerGridLayout.Children.Add(gap);


                Grid.SetRow(contentHostGrid, 2);
                outerGridLayout.Children.Add(contentHostGrid);

                // Add "overshootBorder" to row=3.
                int overshootHeightA = OvershootAreaHeightCfg;
                var overshootBorder = new Border
                {
                    Height = overshootHeightA,
                    Background = new SolidColorBrush(Colors.Black),
                    Margin = borderTitle.Margin
                };

                overshootBorder.SizeChanged += (s, e) =>
                {
                    double w = overshootBorder.ActualWidth;
                    double h = overshootBorder.ActualHeight;
                    overshootBorder.OpacityMask = CreateOvershootOpacityMask(w, h);
                };

                // Before layout, ActualWidth is still 0, so this first mask uses zero width. The
                // SizeChanged handler replaces it once the element is arranged.
                overshootBorder.OpacityMask = CreateOvershootOpacityMask(overshootBorder.ActualWidth, overshootHeightA);
                Grid.SetRow(overshootBorder, 3);
                outerGridLayout.Children.Add(overshootBorder);

                Content = outerGridLayout;
            }
            else
            {
                // (B) Title on bottom

                outerGridLayout = new Grid();

                // row=0 => contentHostGrid
                outerGridLayout.RowDefinitions.Add(new RowDefinition
                {
                    Height = new GridLength(1, GridUnitType.Star)
                });

                // row=1 => gap
                outerGridLayout.RowDefinitions.Add(new RowDefinition
                {
                    Height = new GridLength(GetInt("windowSeperation"), GridUnitType.Pixel)
                });

                // row=2 => titlebar
                outerGridLayout.RowDefinitions.Add(new RowDefinition
                {
                    Height = new GridLength(CollapsedHeight, GridUnitType.Pixel)
                });

                // row=3 => overshoot
                outerGridLayout.RowDefinitions.Add(new RowDefinition
                {
                    Height = new GridLength(OvershootAreaHeightCfg, GridUnitType.Pixel)
                });

                // In the bottom-title layout the content row is star-sized, so it takes whatever
                // height remains above the gap, the title and the overshoot rows.
                Grid.SetRow(contentHostGrid, 0);
                outerGridLayout.Children.Add(contentHostGrid);

                var gapElement = new Border
                {
                    Height = GetInt("windowSeperation"),
                    Background = Brushes.Black,
                    Margin = borderTitle.Margin,
                    Opacity = 1.0
                };

                gapElement.SizeChanged += (s, e) =>
                {
                    gapElement.OpacityMask = CreateGapOpacityMask(gapElement.ActualWidth, gapElement.ActualHeight);
                };

                Grid.SetRow(gapElement, 1);
                outerGridLayout.Children.Add(gapElement);

                // The title sits below the gap, and its row is again CollapsedHeight tall.
                Grid.SetRow(borderTitle, 2);
                outerGridLayout.Children.Add(borderTitle);

                // Overshoot area for the bottom-title scenario
                int overshootHeightB = OvershootAreaHeightCfg;
                var overshootBorder = new Border
                {
                    Height = overshootHeightB,
                    Background = new SolidColorBrush(Colors.Black),
                    Margin = borderTitle.Margin
                };

                overshootBorder.SizeChanged += (s, e) =>
                {
                    double w = overshootBorder.ActualWidth;
                    double h = overshootBorder.ActualHeight;
                    overshootBorder.OpacityMask = CreateOvershootOpacityMask(w, h);
                };

                // As in the top-title layout, this pre-layout mask is replaced once SizeChanged
                // reports real dimensions.
                overshootBorder.OpacityMask = CreateOvershootOpacityMask(overshootBorder.ActualWidth, overshootHeightB);

                Grid.SetRow(overshootBorder, 3);
                outerGridLayout.Children.Add(overshootBorder);

                Content = outerGridLayout;

                // First time creation => window is presumably collapsed
                SetTitleBottomLayoutForCollapsed();
            }

            // The title is centered, so the width narrowed by UpdateTitleBarSizeAndPosition leaves
            // equal space on both sides.
            borderTitle.HorizontalAlignment = HorizontalAlignment.Center;
            outerGridLayout.SizeChanged += (s, e) =>
            {
                UpdateTitleBarSizeAndPosition();
            };
            // Called now and on every grid resize. This first call sees an ActualWidth of 0 before
            // layout and gives width 0 until the grid is arranged.
            UpdateTitleBarSizeAndPosition();
            this.SizeChanged += (s, e) =>
            {
                UpdateTitleUnderlineForWindowHeight();
            };
            // The underline's visibility depends on window height, so it is rechecked on every
            // window resize and once now.
            UpdateTitleUnderlineForWindowHeight();


            AllowDrop = true;
            // Preview events tunnel before DragEnter and Drop. In redirected mode, only data
            // carrying the "IconDockItem" format is accepted, and anything else is refused with
            // Effects None.
            PreviewDragEnter += (sender, e) =>
            {
                if (_isRedirectedIconDock && !e.Data.GetDataPresent("IconDockItem"))
                {
                    e.Effects = DragDropEffects.None;
                    e.Handled = true;
                }
            };
            PreviewDrop += (sender, e) =>
            {
                if (_isRedirectedIconDock && !e.Data.GetDataPresent("IconDockItem"))
                {
                    // A handled PreviewDrop means the normal Drop handlers added with += do not
                    // run for that data in redirected mode.
                    e.Handled = true;
                }
            };
            DragEnter += (sender, e) =>
            {
                // Each new drag over the window starts with the notice flag cleared, so the notice
                // can appear once for this drag.
                dropDialogShown = false;
                LogMessage("DragEnter on Window => expandWindow");

                // Internal reorder drag must not trigger external-drop/rollup logic
                if (IsInternalDragFromThisWindow(e.Data))
                {
                    e.Effects = DragDropEffects.Move;
                    e.Handled = true;
                    return;
                }

                if (IsSupportedExternalDrop(e.Data))
                {
                    suppressRollUp = true;
                    e.Effects = DragDropEffects.Copy;
                    e.Handled = true;
                    ExpandWindowNow();
                }
            };
            Drop += (sender, e) =>
            {
                // Internal reorder drop on the window (outside titlebar) belongs to GridContainer_Drop
                if (IsInternalDragFromThisWindow(e.Data))
                {
                    // Internal drops anywhere outside the title bar are passed to the grid
                    // container's drop logic as well; without a container they are only swallowed.
                    if (_gridContainer != null) GridContainer_Drop(_gridContainer, e);
                    e.Handled = true;
                    return;
                }

                LogMessage("Dropping into IconDock");
                if (IsSupportedExternalDrop(e.Data))
                {
                    // If UpdateInsertionPreview computed a target insertion index (e.g. after cross-dock move),
                    // preserve it for the external-drop fallback.
                    if (!string.IsNullOrEmpty(_insertionAnchorPath))
                    {
                        // Same hand-off as on the title bar: the preview's anchor path and side
                        // become the hints for the external-drop fallback.
                        _externalInsertHintTargetPath = _insertionAnchorPath;
                        _externalInsertHintInsertBefore = _insertionBefore;
                    }
                    HandleAnyExternalDrop(e.Data);
                    e.Handled = true;
                    suppressRollUp = false;
                }
                else
                {
                    if (!dropDialogShown)
                    {
                        dropDialogShown = true;
                        MessageBox.Show(
                            "Sorry but Windows does not make this easy.\n\n" +
                            "Instead, first drag the object you want onto the desktop, and then drag the desktop shortcut created into the IconDock.\n\n" +
                            "Once it's in IconDock, you can then delete the shortcut from the desktop.",
                            "Notice",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information
                        );
                    }
                }

                // The event is marked handled even when the data was not supported and only the
                // notice was shown.
                e.Handled = true;
            };
            // Leaving the window ends the hover state, so rolling up is allowed again and the next
            // drag may show the notice.
            DragLeave += (sender, e) =>
            {
                suppressRollUp = false;
                dropDialogShown = false;
            };

            // Setup pointerPollTimer
            if (pointerPollTimer == null)
            {
                // Created only when no timer exists, so repeated initialization keeps a single 100
                // ms poll running PointerPollTimer_Tick.
                pointerPollTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(100)
                };
                pointerPollTimer.Tick += PointerPollTimer_Tick;
                pointerPollTimer.Start();
            }

            // Stop any running height animation
            this.BeginAnimation(Window.HeightProperty, null);
            // The height animation was removed first because a running animation overrides a local
            // value; without that step this assignment could have no effect.
            this.Height = CollapsedHeight;

            UpdateTitleBarBackground();

            // If no part of the window is visible, it is centered. For example, a 400 px wide
            // window on a 1920 px screen gets Left (1920 - 400) / 2 = 760.
            if (!IsAnyPartOfWindowOnScreen())
            {
                Left = (screenWidth - this.Width) / 2;
                Top = (screenHeight - this.Height) / 2;
            }

            // Forces a measure and arrange pass right away, so the ActualWidth values and
            // SizeChanged handlers above get real sizes before contents load.
            this.UpdateLayout();
            // Folder contents load at Background priority, after the dispatcher's higher-priority
            // work such as rendering has run.
            this.Dispatcher.BeginInvoke(
                new Action(() => {
                    LoadFolderContents();
                }),
                System.Windows.Threading.DispatcherPriority.Background
            );
        }

        /// <summary>
        /// Sets only the title's width: the grid width minus contentBorder's top-left and top-right
        /// radii, clamped at 0. For example, a 300 px grid with radii of 10 and 10 gives 280 px.
        /// Horizontal placement comes from the centered alignment.
        /// </summary>
        private void UpdateTitleBarSizeAndPosition()
        {
            // Returns without change until all three elements exist, which is the case when it is
            // called before or during InitializeWindow.
            if (borderTitle == null || contentBorder == null || outerGridLayout == null)
                return;

            CornerRadius cr = contentBorder.CornerRadius;
            double leftCorner = cr.TopLeft;
            double rightCorner = cr.TopRight;

            double availableWidth = outerGridLayout.ActualWidth - leftCorner - rightCorner;
            if (availableWidth < 0)
                availableWidth = 0;

            borderTitle.Width = availableWidth;
        }

        /// <summary>
        /// Shows the underline while the window is open or in use and hides it when collapsed and
        /// idle; any exception is swallowed.
        /// </summary>
        private void UpdateTitleUnderlineForWindowHeight()
        {
            if (titleUnderlineBorder == null) return;
            try
            {
                // The window must be more than 1 px taller than collapsed. For example, with
                // CollapsedHeight 30, a height of 31 does not count but 31.5 does.
                bool heightOk = this.Height > CollapsedHeight + 1.0;

                bool hoverTitle = borderTitle != null && borderTitle.IsMouseOver;
                bool hoverContent = contentBorder != null && contentBorder.IsMouseOver;

                // Any one of these is enough to show the underline: an active _winSpaceActive, a
                // locked window, an expanded height, or the mouse over the title or content.
                bool show = (_winSpaceActive || windowLocked || heightOk || hoverTitle || hoverContent);
                titleUnderlineBorder.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Builds a clickable text link for empty-state prompts. Its font is two points below the
        /// title font but never under 10; for example, 14 gives 12 and 11 gives 10.
        /// </summary>
        private FrameworkElement CreateEmptyStateAction(string caption, Action onClick)
        {
            var tb = new TextBlock
            {
                Text = caption,
                Foreground = textColorBrush,
                FontSize = Math.Max(10, GetInt("titlebarFontSize") - 2),
                FontFamily = new FontFamily(EffectiveFontFamily),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Cursor = Cursors.Hand
            };

            // A hover underline is the only visual sign that the text can be clicked.
            tb.MouseEnter += (_, __) =>
            {
                tb.TextDecorations = TextDecorations.Underline;
            };

            tb.MouseLeave += (_, __) =>
            {
                tb.TextDecorations = null;
            };

            tb.MouseLeftButtonDown += (_, e) =>
            {
                // Handling the click stops it from bubbling to handlers further up the tree.
                e.Handled = true;

                // Interacting with dock bits is an interaction with this IconDock window.
                BringWindowToFront();

                // A null onClick does nothing, and an exception from it is logged rather than
                // thrown.
                try { onClick?.Invoke(); }
                catch (Exception ex) { LogMessage("Empty-state action failed: " + ex.Message); }
            };

            return tb;
        }

        #endregion
    }
}
