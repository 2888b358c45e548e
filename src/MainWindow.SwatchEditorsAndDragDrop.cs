/*
 * Lets the user edit colour and opacity settings through picker dialogs, and runs drag and drop
 * for the dock's tiles. Each setting change goes into currentConfig and is written to whichever
 * INI file already holds the key. Window-wide drag handlers are installed once. They keep the
 * window expanded during a drag and draw a marker before or after the tile under the pointer. The
 * anchor they store is used to reorder an internal drop, and is copied into a hint that places
 * externally dropped files, folders, URLs and shell items once they become entries in the
 * shortcuts folder. A plan built before an item is dragged out lets its row start and separator
 * pass to the next item once the drag has taken the item away.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace IconDockWpf
{
	public partial class MainWindow : Window
	{
		private sealed partial class ItemEventHandlers
		{
			/// <summary>
			/// The window these handlers act for, filled in by AddItemEventHandlers together with
			/// the tile, its layout mode and its size setting.
			/// </summary>
			public MainWindow Owner;

			public FrameworkElement element;

			public bool isGridMode;

			public double sizeIncreasePercentage;
		}

		/// <summary>
		/// Accepts any text ColorConverter understands. Failing that, it accepts three or four byte
		/// values separated by commas or spaces, read as R, G, B and an optional alpha. For
		/// example, "255, 128, 0" gives opaque orange and "255 128 0 64" gives the same colour with
		/// alpha 64. Blank or unparsable text returns null instead of throwing, and so does a value
		/// outside 0 to 255 such as "300,0,0".
		/// </summary>
		private SolidColorBrush TryParseColorBrush(string raw)
		{
			if (string.IsNullOrWhiteSpace(raw))
			{
				return null;
			}
			raw = raw.Trim();
			try
			{
				// ConvertFromString throws on text it does not know; the empty catch lets the
				// numeric form be tried next.
				return new SolidColorBrush((Color)ColorConverter.ConvertFromString(raw));
			}
			catch
			{
			}
			try
			{
				string[] parts = raw.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
				// Any other count of values, such as two or five numbers, falls through to null.
				if (parts.Length == 3 || parts.Length == 4)
				{
					byte r = byte.Parse(parts[0]);
					byte g = byte.Parse(parts[1]);
					byte b = byte.Parse(parts[2]);
					// Only three values means fully opaque.
					byte a = byte.MaxValue;
					if (parts.Length == 4)
					{
						a = byte.Parse(parts[3]);
					}
					return new SolidColorBrush(Color.FromArgb(a, r, g, b));
				}
			}
			catch
			{
			}
			return null;
		}

		/// <summary>
		/// Seeds the picker with the key's current RGB and, on OK, stores the pick as "R,G,B" in
		/// currentConfig, writes that single key to one INI file and repaints the swatch. Any alpha
		/// in the old value is dropped, because only three numbers are written back. Failures are
		/// logged and shown in a message box rather than thrown to the caller.
		/// </summary>
		private void EditColorForKey(string key, Border swatch)
		{
			try
			{
				byte r = 0;
				byte g = 0;
				byte b = 0;
				try
				{
					if (currentConfig.TryGetValue(key, out var value))
					{
						string raw = Convert.ToString(value);
						// A missing or unparsable value starts the picker at black instead of
						// aborting the edit.
						Color color = (TryParseColorBrush(raw) ?? new SolidColorBrush(Colors.Black)).Color;
						r = color.R;
						g = color.G;
						b = color.B;
					}
				}
				catch
				{
				}
				ColorPickerWindow colorPickerWindow = new ColorPickerWindow(r, g, b)
				{
					Owner = this,
					WindowStartupLocation = WindowStartupLocation.CenterOwner,
					Title = "Pick " + DisplayizeKey(key)
				};
				// ShowDialog returns false or null on cancel or close; config, files and swatch
				// are then left as they were.
				if (colorPickerWindow.ShowDialog() != true)
				{
					return;
				}
				Color selectedColor = colorPickerWindow.SelectedColor;
				// For example, "255,128,0". This three-number form parses back through the numeric
				// branch of TryParseColorBrush.
				string colorText = string.Format("{0},{1},{2}", selectedColor.R, selectedColor.G, selectedColor.B);
				currentConfig[key] = colorText;
				// Both files are read from disk here, so the target is chosen by where the key is
				// written now, not by the merged currentConfig.
				Dictionary<string, string> localDict = (File.Exists(iniPath) ? GetConfigDictionary(iniPath) : new Dictionary<string, string>());
				Dictionary<string, string> globalDict = ((!string.IsNullOrEmpty(overrideIniPath) && File.Exists(overrideIniPath)) ? GetConfigDictionary(overrideIniPath) : new Dictionary<string, string>());
				bool hasLocal = localDict.ContainsKey(key);
				bool hasGlobal = globalDict.ContainsKey(key);
				// Target rule: a key in neither file goes to iniPath, and a key found in
				// overrideIniPath, alone or in both, goes there. The override file can only be
				// chosen when its path is set and the file exists, because otherwise globalDict is
				// empty.
				if (!hasLocal && !hasGlobal)
				{
					hasLocal = true;
				}
				if (hasLocal && hasGlobal)
				{
					hasLocal = false;
					hasGlobal = true;
				}
				string line = key + "=" + colorText;
				if (hasGlobal)
				{
					UpdateSingleKeyInIniFile(overrideIniPath, key, line);
				}
				else
				{
					UpdateSingleKeyInIniFile(iniPath, key, line);
				}
				if (swatch != null)
				{
					// The swatch gets a fully opaque copy of the picked colour.
					swatch.Background = new SolidColorBrush(Color.FromRgb(selectedColor.R, selectedColor.G, selectedColor.B));
				}
			}
			catch (Exception ex)
			{
				LogMessage("Color edit failed for '" + key + "': " + ex.Message);
				try
				{
					MessageBox.Show("Failed to edit color for '" + key + "'.\n\n" + ex.Message, "IconDock", MessageBoxButton.OK, MessageBoxImage.Error);
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Normalises the stored opacity to the 0 to 1 range the picker takes, shows it over the
		/// related tile colour, and saves the pick with the same one-key, one-file rule as
		/// EditColorForKey. The swatch then shows the opacity as a grey level. Failures are logged
		/// and shown, not thrown.
		/// </summary>
		private void EditOpacityForKey(string key, Border swatch)
		{
			try
			{
				double currentOpacity = GetDouble(key);
				// A NaN reading is treated as fully opaque.
				if (double.IsNaN(currentOpacity))
				{
					currentOpacity = 1.0;
				}
				// Values above 1 are taken as percentages: 80 becomes 0.8, and 250 becomes 2.5 and
				// is clamped to 1.0.
				if (currentOpacity > 1.0)
				{
					currentOpacity = Math.Max(0.0, Math.Min(1.0, currentOpacity / 100.0));
				}
				if (currentOpacity < 0.0)
				{
					currentOpacity = 0.0;
				}
				if (currentOpacity > 1.0)
				{
					currentOpacity = 1.0;
				}
				// Preview background: the related colour key's RGB when it exists and parses,
				// otherwise white; any alpha in it is ignored.
				Color tileColor = Colors.White;
				try
				{
					string colorKey = GuessRelatedColorKeyForOpacity(key);
					if (!string.IsNullOrEmpty(colorKey))
					{
						if (currentConfig.TryGetValue(colorKey, out var value))
						{
							string raw = Convert.ToString(value);
							SolidColorBrush colorBrush = TryParseColorBrush(raw);
							if (colorBrush != null)
							{
								Color color = colorBrush.Color;
								tileColor = Color.FromRgb(color.R, color.G, color.B);
							}
						}
					}
				}
				catch
				{
				}
				OpacityPickerWindow opacityPickerWindow = new OpacityPickerWindow(currentOpacity, tileColor)
				{
					Owner = this,
					WindowStartupLocation = WindowStartupLocation.CenterOwner,
					Title = "Set " + DisplayizeKey(key)
				};
				if (opacityPickerWindow.ShowDialog() != true)
				{
					return;
				}
				// Clamped again so a picker value outside 0 to 1 is never saved.
				double selectedOpacity = Math.Max(0.0, Math.Min(1.0, opacityPickerWindow.SelectedOpacity));
				// "0.###" with the invariant culture always writes a dot and at most three
				// decimals. For example, 0.5 becomes "0.5", 0.12345 becomes "0.123" and 1.0
				// becomes "1".
				string opacityText = selectedOpacity.ToString("0.###", CultureInfo.InvariantCulture);
				// currentConfig keeps the unrounded double, while the file gets the rounded text.
				currentConfig[key] = selectedOpacity;
				Dictionary<string, string> localDict = (File.Exists(iniPath) ? GetConfigDictionary(iniPath) : new Dictionary<string, string>());
				Dictionary<string, string> globalDict = ((!string.IsNullOrEmpty(overrideIniPath) && File.Exists(overrideIniPath)) ? GetConfigDictionary(overrideIniPath) : new Dictionary<string, string>());
				bool hasLocal = localDict.ContainsKey(key);
				bool hasGlobal = globalDict.ContainsKey(key);
				// Same file choice as in EditColorForKey: neither file means local, and present in
				// the override file means the override file.
				if (!hasLocal && !hasGlobal)
				{
					hasLocal = true;
				}
				if (hasLocal && hasGlobal)
				{
					hasLocal = false;
					hasGlobal = true;
				}
				string line = key + "=" + opacityText;
				if (hasGlobal)
				{
					UpdateSingleKeyInIniFile(overrideIniPath, key, line);
				}
				else
				{
					UpdateSingleKeyInIniFile(iniPath, key, line);
				}
				if (swatch != null)
				{
					// The grey level tracks opacity: 0 is black, 1 is white, and 0.5 gives 127.5,
					// which Math.Round takes to the even value 128.
					byte grey = (byte)Math.Round(selectedOpacity * 255.0);
					swatch.Background = new SolidColorBrush(Color.FromRgb(grey, grey, grey));
				}
			}
			catch (Exception ex)
			{
				LogMessage("Opacity edit failed for '" + key + "': " + ex.Message);
				try
				{
					MessageBox.Show("Failed to edit opacity for '" + key + "'.\n\n" + ex.Message, "IconDock", MessageBoxButton.OK, MessageBoxImage.Error);
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// First replaces the last "Opacity" (matched in any case) with "Color" and uses the result
		/// only if currentConfig has that key, so "rippleOpacity" gives "rippleColor". Otherwise a
		/// fixed table covers keys that do not follow that pattern, such as "windowOpacity" giving
		/// "titleBackgroundColor". A table hit is returned without checking currentConfig, and
		/// anything else gives null.
		/// </summary>
		private string GuessRelatedColorKeyForOpacity(string opacityKey)
		{
			if (string.IsNullOrWhiteSpace(opacityKey))
			{
				return null;
			}
			int opacityIndex = opacityKey.LastIndexOf("Opacity", StringComparison.OrdinalIgnoreCase);
			if (opacityIndex >= 0)
			{
				// For example, "iconTextBackgroundOpacity" becomes "iconTextBackgroundColor". If
				// that key is absent, the table below maps it to "iconTextBackground" instead.
				string swappedKey = opacityKey.Substring(0, opacityIndex) + "Color" + opacityKey.Substring(opacityIndex + "Opacity".Length);
				if (currentConfig.ContainsKey(swappedKey))
				{
					return swappedKey;
				}
			}
			var knownColorKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
			{
				["windowOpacity"] = "titleBackgroundColor",
				["iconTextBackgroundOpacity"] = "iconTextBackground",
				["titlebarWaveOpacity"] = "titlebarWaveColor",
				["rippleOpacity"] = "rippleColor",
				["overlayOpacity"] = "overlayColor",
				["cellBackgroundOpacity"] = "cellBackgroundColor",
				["backgroundOpacity"] = "backgroundColor"
			};
			if (knownColorKeys.TryGetValue(opacityKey, out var colorKey))
			{
				return colorKey;
			}
			return null;
		}

		// A drag is over the window; the window-wide drag handlers are installed (once per window).
		private bool _dragSessionActive;

		/// <summary>
		/// AddItemEventHandlers calls EnsureDragGuardsInstalled for every tile; this flag makes the
		/// four window handlers get added just once.
		/// </summary>
		private bool _dragGuardsInstalled;

		private void EnsureDragGuardsInstalled()
		{
			if (!_dragGuardsInstalled)
			{
				_dragGuardsInstalled = true;
				// handledEventsToo lets these window handlers see every drag event bubbling up
				// from the tiles, even ones a tile handler has already marked handled. Session and
				// marker tracking depend on that.
				AddHandler(UIElement.DragEnterEvent, new DragEventHandler(OnAnyDragEnter), handledEventsToo: true);
				AddHandler(UIElement.DragOverEvent, new DragEventHandler(OnAnyDragOver), handledEventsToo: true);
				AddHandler(UIElement.DragLeaveEvent, new DragEventHandler(OnAnyDragLeave), handledEventsToo: true);
				AddHandler(UIElement.DropEvent, new DragEventHandler(OnAnyDrop), handledEventsToo: true);
			}
		}

		/// <summary>
		/// Starts a drag session, keeps the window from rolling up and expands it at once without
		/// animation. An expansion failure is ignored so the drag can go on. Only a drag from this
		/// window or a supported external format gets an insertion marker.
		/// </summary>
		private void OnAnyDragEnter(object sender, DragEventArgs e)
		{
			_dragSessionActive = true;
			suppressRollUp = true;
			try
			{
				ExpandWindowNow(animate: false);
			}
			catch
			{
			}
			if (IsInternalDragFromThisWindow(e.Data) || IsSupportedExternalDrop(e.Data))
			{
				UpdateInsertionPreview(e);
			}
		}

		/// <summary>
		/// Keeps the roll-up suppressed for the whole session and moves the marker along with the
		/// pointer.
		/// </summary>
		private void OnAnyDragOver(object sender, DragEventArgs e)
		{
			if (_dragSessionActive)
			{
				suppressRollUp = true;
			}
			if (IsInternalDragFromThisWindow(e.Data) || IsSupportedExternalDrop(e.Data))
			{
				UpdateInsertionPreview(e);
			}
		}

		/// <summary>
		/// DragLeave also fires when the pointer passes from one child element to another. The
		/// session therefore ends only when IsMouseInsideWindow reports the pointer outside the
		/// window.
		/// </summary>
		private void OnAnyDragLeave(object sender, DragEventArgs e)
		{
			if (!IsMouseInsideWindow())
			{
				_dragSessionActive = false;
				suppressRollUp = false;
				ClearInsertionPreview();
			}
		}

		// Set by a drop of our own item here, so the drag source does not delete it afterwards.
		private bool _lastInternalDropOccurredInThisWindow;

		private bool _lastInternalReorderDrop;

		private string _lastInternalReorderSourcePath;

		private void OnAnyDrop(object sender, DragEventArgs e)
		{
			// This runs after the drop handlers, which take the external hint from the insertion
			// anchor themselves; the hint is cleared at the end so it never reaches a later drop.
			try
			{
				if (IsInternalDragFromThisWindow(e.Data))
				{
					_lastInternalDropOccurredInThisWindow = true;
					// The reorder needs a dragged path and a stored anchor. The anchor is null
					// when the pointer was not over a tile, so a drop on empty space still counts
					// as internal but moves nothing.
					if (e.Data.GetData("IconDockItem") is string draggedPath && !string.IsNullOrWhiteSpace(draggedPath) && !string.IsNullOrWhiteSpace(_insertionAnchorPath))
					{
						try
						{
							MoveItemRelative(draggedPath, _insertionAnchorPath, _insertionBefore);
							// This flag and the path let ApplyPendingDragDeleteIfNeeded recognise
							// that this very item was only reordered and must not be removed.
							_lastInternalReorderDrop = true;
							_lastInternalReorderSourcePath = draggedPath;
						}
						catch (Exception ex)
						{
							LogMessage("DragDrop MoveItemRelative error: " + ex.Message);
						}
					}
					e.Handled = true;
				}
			}
			finally
			{
				// The finally block resets the session and the marker even when MoveItemRelative
				// throws or the drop came from outside.
				_dragSessionActive = false;
				suppressRollUp = false;
				ClearInsertionPreview();
				_externalInsertHintTargetPath = null;
			}
		}

		// Marks drags that start in this window ("IconDockWindowToken" in the drag data).
		private readonly string _thisWindowDragToken = Guid.NewGuid().ToString("N");

		/// <summary>
		/// True only when the data carries "IconDockItem" and a token equal to this window's own
		/// GUID. A drag carrying another token, such as one started in a different MainWindow
		/// instance, is treated as external. An exception while reading the data gives false.
		/// </summary>
		private bool IsInternalDragFromThisWindow(IDataObject data)
		{
			try
			{
				if (data == null)
				{
					return false;
				}
				if (!data.GetDataPresent("IconDockItem"))
				{
					return false;
				}
				if (data.GetData("IconDockWindowToken") is not string token)
				{
					return false;
				}
				return string.Equals(_thisWindowDragToken, token, StringComparison.Ordinal);
			}
			catch
			{
			}
			return false;
		}

		// The insertion marker shown during a drag, and where it points: before or after the tile
		// with this path, in grid or list mode.
		private InsertionAdorner _insertionAdorner;

		private string _insertionAnchorPath;

		private bool _insertionBefore;

		private bool _insertionGridMode;

		// The insertion point taken at drop time, for the external-drop handlers.
		private string _externalInsertHintTargetPath;

		/// <summary>
		/// Read only while _externalInsertHintTargetPath is non-empty.
		/// </summary>
		private bool _externalInsertHintInsertBefore;

		/// <summary>
		/// Finds the tile under the pointer and stores the anchor and side that the drop handlers
		/// use. It then draws the marker in the adorner layer of contentBorder, or of the window
		/// when contentBorder is null. The first call creates the adorner, and later calls move it
		/// and redraw it. Grid mode uses a vertical line and list mode a horizontal one. The marker
		/// and anchor are cleared when no tile is under the pointer or anything throws.
		/// </summary>
		private void UpdateInsertionPreview(DragEventArgs e)
		{
			try
			{
				var (cell, anchorPath, insertBefore, lineX, isGridMode) = FindCellUnderPointer(e);
				if (cell == null || string.IsNullOrEmpty(anchorPath))
				{
					ClearInsertionPreview();
					return;
				}
				_insertionAnchorPath = anchorPath;
				_insertionBefore = insertBefore;
				_insertionGridMode = isGridMode;
				UIElement adornedElement = contentBorder ?? (UIElement)this;
				Rect band = GetInsertionBandRect(cell, adornedElement, isGridMode);
				// The line sits at the band's top edge for "before" and at its bottom edge for
				// "after".
				double lineY = (_insertionBefore ? band.Top : band.Bottom);
				AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(adornedElement);
				// GetAdornerLayer returns null when no adorner layer is above the element. The
				// anchor is still stored, so a drop can use it even without a visible marker.
				if (adornerLayer == null)
				{
					return;
				}
				// A new adorner is built the first time, or when the element to adorn has changed,
				// for example once contentBorder is available in place of the window.
				if (_insertionAdorner == null || _insertionAdorner.AdornedElement != adornedElement)
				{
					// Clearing also drops the anchor just stored, so it is stored again.
					ClearInsertionPreview();
					_insertionAnchorPath = anchorPath;
					_insertionAdorner = new InsertionAdorner(adornedElement)
					{
						Mode = (isGridMode ? InsertionAdorner.IndicatorMode.Vertical : InsertionAdorner.IndicatorMode.Horizontal),
						LineX = lineX,
						LineY = lineY,
						Band = band
					};
					adornerLayer.Add(_insertionAdorner);
					return;
				}
				_insertionAdorner.Mode = (isGridMode ? InsertionAdorner.IndicatorMode.Vertical : InsertionAdorner.IndicatorMode.Horizontal);
				_insertionAdorner.LineX = lineX;
				_insertionAdorner.LineY = lineY;
				_insertionAdorner.Band = band;
				_insertionAdorner.InvalidateVisual();
			}
			catch
			{
				ClearInsertionPreview();
			}
		}

		/// <summary>
		/// Removes the marker and forgets the anchor. _insertionBefore is left as it is, which is
		/// harmless because every reader checks the anchor first. The finally block resets the
		/// fields even if removing the adorner throws.
		/// </summary>
		private void ClearInsertionPreview()
		{
			try
			{
				if (_insertionAdorner != null)
				{
					AdornerLayer.GetAdornerLayer(_insertionAdorner.AdornedElement)?.Remove(_insertionAdorner);
				}
			}
			catch
			{
			}
			finally
			{
				_insertionAdorner = null;
				_insertionAnchorPath = null;
			}
		}

		/// <summary>
		/// Walks up the visual tree from the event source to the first element whose Tag is a
		/// dictionary holding "Path". The side is chosen by pointer position: grid mode compares X
		/// with half the width, and list mode compares Y with half the height. For example, a list
		/// tile 40 high with the pointer at Y = 25 gives "after". A miss returns (null, null, true,
		/// NaN, true).
		/// </summary>
		private (FrameworkElement, string, bool, double, bool) FindCellUnderPointer(DragEventArgs e)
		{
			UIElement relativeTo = contentBorder ?? (UIElement)this;
			FrameworkElement cell = null;
			Dictionary<string, object> cellTag = null;
			for (DependencyObject node = e.OriginalSource as DependencyObject; node != null; node = VisualTreeHelper.GetParent(node))
			{
				if (node is FrameworkElement candidate && candidate.Tag is Dictionary<string, object> candidateTag && candidateTag.ContainsKey("Path"))
				{
					cell = candidate;
					cellTag = candidateTag;
					break;
				}
			}
			if (cell == null || cellTag == null)
			{
				return (null, null, true, double.NaN, true);
			}
			string cellPath = cellTag["Path"] as string;
			if (string.IsNullOrEmpty(cellPath))
			{
				return (null, null, true, double.NaN, true);
			}
			bool isGridMode = false;
			// A tile whose tag has no boolean "IsGridMode" is treated as list mode.
			if (cellTag.TryGetValue("IsGridMode", out var value) && value is bool taggedGridMode)
			{
				isGridMode = taggedGridMode;
			}
			Point position = e.GetPosition(cell);
			bool insertBefore = isGridMode ? position.X <= cell.ActualWidth / 2.0 : position.Y <= cell.ActualHeight / 2.0;
			// Math.Max(1, …) keeps the rectangle non-empty for a tile not yet laid out
			// (ActualWidth 0). lineX is then that tile's left or right edge in contentBorder or
			// window coordinates.
			Rect cellBounds = cell.TransformToVisual(relativeTo).TransformBounds(new Rect(0.0, 0.0, Math.Max(1.0, cell.ActualWidth), Math.Max(1.0, cell.ActualHeight)));
			double lineX = insertBefore ? cellBounds.Left : cellBounds.Right;
			return (cell, cellPath, insertBefore, lineX, isGridMode);
		}

		/// <summary>
		/// Returns the target's bounds in relativeTo's coordinates. In list mode the bounds come
		/// from the element stored under "__liftHost" in the tag, when there is one. A null
		/// argument gives an empty rectangle at the origin.
		/// </summary>
		private Rect GetInsertionBandRect(FrameworkElement target, UIElement relativeTo, bool isGridMode)
		{
			if (target == null || relativeTo == null)
			{
				return new Rect(0.0, 0.0, 0.0, 0.0);
			}
			FrameworkElement bandElement = target;
			if (!isGridMode)
			{
				if (target.Tag is Dictionary<string, object> targetTag && targetTag.TryGetValue("__liftHost", out object value) && value is FrameworkElement liftHost)
				{
					bandElement = liftHost;
				}
			}
			Point topLeft = bandElement.TranslatePoint(new Point(0.0, 0.0), relativeTo);
			double width = Math.Max(0.0, bandElement.ActualWidth);
			double height = Math.Max(0.0, bandElement.ActualHeight);
			return new Rect(topLeft.X, topLeft.Y, width, height);
		}

		// Set by the drag source before DoDragDrop; read after it returns.
		private PendingDragDeleteInfo _pendingDragDelete;

		/// <summary>
		/// Records, before an item is dragged out, whether its file name starts a row, whether it
		/// carries a separator and that separator's text, and which item would inherit those marks.
		/// Items are matched by file name only, case-insensitively, and the first match wins.
		/// Returns null for an empty path, an empty list or a name not in finalItems, and also on
		/// any exception. For example, with items A, B, C where B starts a row, dragging B gives
		/// CandidateBase C.
		/// </summary>
		private PendingDragDeleteInfo BuildPendingDragDeletePlan(string sourcePath)
		{
			try
			{
				if (string.IsNullOrEmpty(sourcePath) || finalItems == null || finalItems.Count == 0)
				{
					return null;
				}
				string fileName = Path.GetFileName(sourcePath);
				if (string.IsNullOrEmpty(fileName))
				{
					return null;
				}
				bool hadRowStart = _rowStartSet != null && _rowStartSet.Contains(fileName);
				bool hadSeparator = _separatorNameByRowStart != null && _separatorNameByRowStart.ContainsKey(fileName);
				string carriedText = null;
				if (hadSeparator)
				{
					_separatorNameByRowStart.TryGetValue(fileName, out carriedText);
				}
				List<string> itemNames = new List<string>(finalItems.Count);
				int sourceIndex = -1;
				for (int i = 0; i < finalItems.Count; i++)
				{
					// Items without "ItemPath" keep a null slot, so indexes stay aligned with
					// finalItems; the heir search skips those slots.
					string itemPath = (finalItems[i].ContainsKey("ItemPath") ? (finalItems[i]["ItemPath"] as string) : null);
					string itemName = (string.IsNullOrEmpty(itemPath) ? null : Path.GetFileName(itemPath));
					itemNames.Add(itemName);
					if (sourceIndex < 0 && !string.IsNullOrEmpty(itemName) && string.Equals(itemName, fileName, StringComparison.OrdinalIgnoreCase))
					{
						sourceIndex = i;
					}
				}
				if (sourceIndex < 0)
				{
					return null;
				}
				string candidateBase = null;
				// The heir is the next item, unless it is a row start or has a separator: then it
				// already starts the next row, and taking a later item would split that row. If
				// there is no such heir, CandidateBase stays null and the row start is simply lost.
				for (int j = sourceIndex + 1; j < itemNames.Count; j++)
				{
					string nextName = itemNames[j];
					if (!string.IsNullOrEmpty(nextName))
					{
						bool nextHasSeparator = _separatorNameByRowStart != null && _separatorNameByRowStart.ContainsKey(nextName);
						bool nextIsRowStart = _rowStartSet != null && _rowStartSet.Contains(nextName);
						if (!nextHasSeparator && !nextIsRowStart)
						{
							candidateBase = nextName;
						}
						// Only the first named item after the source is considered; the loop stops
						// there whether or not that item qualifies.
						break;
					}
				}
				return new PendingDragDeleteInfo
				{
					SourcePath = sourcePath,
					SourceBase = fileName,
					CandidateBase = candidateBase,
					HadRowStart = hadRowStart,
					HadSeparator = hadSeparator,
					CarriedText = carriedText
				};
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Runs after a drag that started in this window has ended. All one-shot flags are read and
		/// reset first, so nothing carries into the next drag even on an early return. Row marks
		/// change only when the drop did not land in this window, the item was not reordered, and
		/// the item is judged gone. In that case the plan is applied, or
		/// TransferAttributesOnCellDelete is called when there is no plan, and the order is saved
		/// and the folder reloaded.
		/// </summary>
		private void ApplyPendingDragDeleteIfNeeded(DragDropEffects result, string sourcePath)
		{
			try
			{
				PendingDragDeleteInfo pendingDragDelete = _pendingDragDelete;
				_pendingDragDelete = null;
				bool lastInternalDropOccurredInThisWindow = _lastInternalDropOccurredInThisWindow;
				_lastInternalDropOccurredInThisWindow = false;
				bool reorderedInsideDock = _lastInternalReorderDrop && string.Equals(_lastInternalReorderSourcePath, sourcePath, StringComparison.OrdinalIgnoreCase);
				_lastInternalReorderDrop = false;
				_lastInternalReorderSourcePath = null;
				// The item counts as gone when the effect was Move, or when the file no longer
				// exists after any effect. For example, a Copy to another folder with the file
				// still present changes nothing.
				if (lastInternalDropOccurredInThisWindow || reorderedInsideDock || (result != DragDropEffects.Move && File.Exists(sourcePath)))
				{
					return;
				}
				if (pendingDragDelete != null)
				{
					// HadSeparator is true only if the map existed when the plan was built.
					if (pendingDragDelete.HadSeparator && _separatorNameByRowStart.ContainsKey(pendingDragDelete.SourceBase))
					{
						_separatorNameByRowStart.Remove(pendingDragDelete.SourceBase);
					}
					if (pendingDragDelete.HadRowStart && _rowStartSet != null && _rowStartSet.Contains(pendingDragDelete.SourceBase))
					{
						_rowStartSet.Remove(pendingDragDelete.SourceBase);
					}
					if (!string.IsNullOrEmpty(pendingDragDelete.CandidateBase))
					{
						if (_rowStartSet == null)
						{
							_rowStartSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
						}
						// A separator moves with its text to the heir, and the heir also becomes a
						// row start. For example, B with separator "Tools" hands "Tools" to C. A
						// plain row start just moves. With no heir, both marks are lost.
						if (pendingDragDelete.HadSeparator)
						{
							_rowStartSet.Add(pendingDragDelete.CandidateBase);
							_separatorNameByRowStart[pendingDragDelete.CandidateBase] = pendingDragDelete.CarriedText ?? "";
						}
						else if (pendingDragDelete.HadRowStart)
						{
							_rowStartSet.Add(pendingDragDelete.CandidateBase);
						}
					}
					SaveOrderAndRowStarts();
					LoadFolderContents();
				}
				else
				{
					TransferAttributesOnCellDelete(sourcePath);
					SaveOrderAndRowStarts();
					LoadFolderContents();
				}
			}
			catch (Exception ex)
			{
				LogMessage("ApplyPendingDragDeleteIfNeeded error: " + ex.Message);
			}
		}

		/// <summary>
		/// Creates one ItemEventHandlers per tile holding the tile, its mode and its size setting,
		/// and hooks that object's mouse handlers to the tile. The delegates keep the object alive
		/// as long as the tile holds them. The window-wide drag handlers are also made sure of
		/// here, so a tile's drag never starts without them.
		/// </summary>
		private void AddItemEventHandlers(FrameworkElement element, bool isGridMode, double sizeIncreasePercentage)
		{
			ItemEventHandlers handlers = new ItemEventHandlers();
			handlers.Owner = this;
			handlers.element = element;
			handlers.isGridMode = isGridMode;
			handlers.sizeIncreasePercentage = sizeIncreasePercentage;

			EnsureDragGuardsInstalled();
			handlers.element.MouseLeftButtonDown += handlers.OnMouseLeftButtonDown;
			handlers.element.MouseMove += handlers.OnMouseMove;
			handlers.element.MouseEnter += handlers.OnMouseEnter;
			handlers.element.MouseLeave += handlers.OnMouseLeave;
		}

		/// <summary>
		/// Refused with a message when this dock is redirected. A folder becomes a .lnk in
		/// shortcutsFolder named after the folder, and a file is copied there under its own name. A
		/// path that is neither is logged and skipped. Each failure is logged and the remaining
		/// paths are still processed.
		/// </summary>
		private void HandleFileDrops(string[] files)
		{
			if (_isRedirectedIconDock)
			{
				MessageBox.Show("This IconDock is redirected to another folder. Adding items is disabled.", "Read-only", MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}
			LogMessage("HandleFileDrops => " + string.Join(", ", files));
			List<string> newlyAdded = new List<string>();
			IWshRuntimeLibrary.WshShell wshShell = new IWshRuntimeLibrary.WshShell();
			foreach (string droppedPath in files)
			{
				LogMessage("Checking file => " + droppedPath);
				if (Directory.Exists(droppedPath))
				{
					try
					{
						// Trimming first gives usable names: "C:\Users\Me\" yields "Me.lnk" and a
						// drive root "D:\" yields "D.lnk". Saving over an existing shortcut of
						// that name replaces it.
						string fileName = Path.GetFileName(droppedPath.TrimEnd('\\', ':')) + ".lnk";
						string shortcutPath = Path.Combine(shortcutsFolder, fileName);
						IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)wshShell.CreateShortcut(shortcutPath);
						shortcut.TargetPath = droppedPath;
						shortcut.Save();
						newlyAdded.Add(shortcutPath);
						LogMessage("Created shortcut for folder => " + droppedPath);
					}
					catch (Exception ex)
					{
						LogMessage("Exception while creating shortcut for folder '" + droppedPath + "': " + ex.Message);
					}
				}
				else if (File.Exists(droppedPath))
				{
					try
					{
						string copyPath = Path.Combine(shortcutsFolder, Path.GetFileName(droppedPath));
						// A file with the same name already in shortcutsFolder is overwritten by
						// the new copy.
						File.Copy(droppedPath, copyPath, overwrite: true);
						newlyAdded.Add(copyPath);
						LogMessage("Copied file => " + droppedPath);
					}
					catch (Exception ex)
					{
						LogMessage("Exception while copying file '" + droppedPath + "': " + ex.Message);
					}
				}
				else
				{
					LogMessage("Cannot process => " + droppedPath + ". This might be from a virtual folder like 'shell:AppsFolder' which does not expose a real file path. Drag and drop is not supported for such special folders.");
				}
			}
			// With an insertion hint, the list is reloaded first so MoveItemRelative can find the
			// new files, and then each one is placed in drop order: before the anchor, or after
			// the item placed before it. Without a hint, the window is refreshed later on the
			// dispatcher.
			if (newlyAdded.Count > 0 && !string.IsNullOrEmpty(_externalInsertHintTargetPath))
			{
				try
				{
					LoadFolderContents();
					string anchor = _externalInsertHintTargetPath;
					foreach (string item in newlyAdded)
					{
						try
						{
							MoveItemRelative(item, anchor, _externalInsertHintInsertBefore);
							// For example, X and Y dropped after A end as A, X, Y. Dropped before
							// A, each goes right before A, giving X, Y, A.
							if (!_externalInsertHintInsertBefore) anchor = item;
						}
						catch (Exception ex)
						{
							LogMessage("Reorder after external drop failed for '" + item + "': " + ex.Message);
						}
					}
				}
				finally
				{
					// Cleared in a finally block so the hint is used by this drop only.
					_externalInsertHintTargetPath = null;
				}
			}
			else
			{
				// This branch also runs when nothing was added. A hint left set in that case is
				// cleared by OnAnyDrop's finally block.
				Dispatcher.BeginInvoke(new Action(() => RefreshWindow(true)));
			}
		}

		/// <summary>
		/// An internal drop is only marked handled here; its reorder is done in OnAnyDrop. For an
		/// external drop, the current anchor is copied into the hint first, because OnAnyDrop
		/// clears the preview anchor when it runs afterwards. Unsupported data is swallowed.
		/// </summary>
		private void GridContainer_Drop(object sender, DragEventArgs e)
		{
			bool isSupportedExternal = e.Data != null && IsSupportedExternalDrop(e.Data);
			if (IsInternalDragFromThisWindow(e.Data))
			{
				e.Handled = true;
			}
			else if (isSupportedExternal)
			{
				if (!string.IsNullOrEmpty(_insertionAnchorPath))
				{
					_externalInsertHintTargetPath = _insertionAnchorPath;
					_externalInsertHintInsertBefore = _insertionBefore;
				}
				HandleAnyExternalDrop(e.Data);
				e.Handled = true;
			}
			else
			{
				e.Handled = true;
			}
		}

		/// <summary>
		/// Accepts file lists, shell ID lists, URLs, plain or Unicode text and HTML. Any text
		/// qualifies, so whether it can really become a shortcut is decided in
		/// HandleAnyExternalDrop, which shows a message when nothing comes of it.
		/// </summary>
		private bool IsSupportedExternalDrop(IDataObject data)
		{
			if (data == null)
			{
				return false;
			}
			if (data.GetDataPresent(DataFormats.FileDrop))
			{
				return true;
			}
			if (data.GetDataPresent("Shell IDList Array"))
			{
				return true;
			}
			if (data.GetDataPresent("UniformResourceLocatorW") || data.GetDataPresent("UniformResourceLocator") || data.GetDataPresent(DataFormats.Text) || data.GetDataPresent(DataFormats.UnicodeText) || data.GetDataPresent(DataFormats.Html))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Tries the data in order. A non-empty file list goes straight to HandleFileDrops, which
		/// places the items itself. Otherwise URLs and shell items are both tried. Text is
		/// considered only when neither of those produced a shortcut. The shortcuts made here are
		/// placed at the hint when there is one, and otherwise the list is reloaded.
		/// </summary>
		private void HandleAnyExternalDrop(IDataObject data)
		{
			if (_isRedirectedIconDock)
			{
				LogMessage("External drop ignored: IconDock redirect is active.");
				MessageBox.Show("This IconDock is redirected to another folder. Adding items via drag & drop is disabled.", "Read-only", MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}
			try
			{
				if (data.GetDataPresent(DataFormats.FileDrop))
				{
					string[] files = (string[])data.GetData(DataFormats.FileDrop);
					if (files != null && files.Length != 0)
					{
						HandleFileDrops(files);
						return;
					}
				}
				bool shortcutCreated = false;
				List<string> createdPaths = new List<string>();
				List<string> urls = ExtractUrlsFromDataObject(data);
				if (urls.Count > 0)
				{
					foreach (string url in urls)
					{
						try
						{
							string niceName = GenerateNiceNameForUrl(url);
							string urlShortcutPath = CreateInternetShortcut(url, shortcutsFolder, niceName);
							LogMessage("Created Internet Shortcut: " + urlShortcutPath);
							createdPaths.Add(urlShortcutPath);
							shortcutCreated = true;
						}
						catch (Exception ex)
						{
							LogMessage("Create .url failed: " + ex.Message);
						}
					}
				}
				List<ShellItemResult> shellItems = ExtractShellItemsFromDataObject(data);
				if (shellItems.Count > 0)
				{
					foreach (ShellItemResult shellItem in shellItems)
					{
						try
						{
							if (!string.IsNullOrEmpty(shellItem.FileSystemPath) && FileExistsOrDirectory(shellItem.FileSystemPath))
							{
								// A shell item with a real path is passed to HandleFileDrops,
								// which does its own placement. It is therefore not added to
								// createdPaths.
								HandleFileDrops(new[] { shellItem.FileSystemPath });
								continue;
							}
							if (shellItem.AbsolutePIDL != IntPtr.Zero)
							{
								string displayName = (string.IsNullOrWhiteSpace(shellItem.DisplayName) ? "Shortcut" : shellItem.DisplayName);
								string linkPath = CreateShellLinkFromPIDL(shellItem.AbsolutePIDL, shortcutsFolder, displayName);
								LogMessage("Created Shell .lnk: " + linkPath);
								createdPaths.Add(linkPath);
								shortcutCreated = true;
							}
						}
						catch (Exception ex)
						{
							LogMessage("Create shell .lnk failed: " + ex.Message);
						}
						finally
						{
							// Every non-null PIDL is freed here, whether a link was made from it,
							// its file path was used instead, or link creation threw.
							if (shellItem.AbsolutePIDL != IntPtr.Zero)
							{
								Marshal.FreeCoTaskMem(shellItem.AbsolutePIDL);
							}
						}
					}
				}
				if (!shortcutCreated)
				{
					string droppedText = ExtractText(data);
					if (!string.IsNullOrWhiteSpace(droppedText))
					{
						// Text is tried as an existing path first, which returns at once, then as
						// a shell path, then for its first URL. A shell path and a URL in the same
						// text can each produce a shortcut.
						if (TryParseFilePathFromText(droppedText, out var filePath) && FileExistsOrDirectory(filePath))
						{
							HandleFileDrops(new[] { filePath });
							return;
						}
						if (TryParseShellPathPIDL(droppedText, out var pidl) && pidl != IntPtr.Zero)
						{
							try
							{
								string linkPath = CreateShellLinkFromPIDL(pidl, shortcutsFolder, "Shortcut");
								LogMessage("Created Shell .lnk from shell path: " + linkPath);
								createdPaths.Add(linkPath);
								shortcutCreated = true;
							}
							finally
							{
								Marshal.FreeCoTaskMem(pidl);
							}
						}
						string textUrl = FirstUrlInString(droppedText);
						if (!string.IsNullOrEmpty(textUrl))
						{
							string textUrlName = GenerateNiceNameForUrl(textUrl);
							string textUrlShortcutPath = CreateInternetShortcut(textUrl, shortcutsFolder, textUrlName);
							LogMessage("Created Internet Shortcut from text: " + textUrlShortcutPath);
							createdPaths.Add(textUrlShortcutPath);
							shortcutCreated = true;
						}
					}
				}
				if (shortcutCreated)
				{
					// Same in-order placement as HandleFileDrops, and the hint is again cleared in
					// a finally block after one use.
					if (!string.IsNullOrEmpty(_externalInsertHintTargetPath) && createdPaths.Count > 0)
					{
						try
						{
							LoadFolderContents();
							// In drop order, as in HandleFileDrops.
							string anchor = _externalInsertHintTargetPath;
							foreach (string createdPath in createdPaths)
							{
								try
								{
									MoveItemRelative(createdPath, anchor, _externalInsertHintInsertBefore);
									if (!_externalInsertHintInsertBefore) anchor = createdPath;
								}
								catch (Exception ex)
								{
									LogMessage("Reorder after URL/shell drop failed: " + ex.Message);
								}
							}
						}
						finally
						{
							_externalInsertHintTargetPath = null;
						}
					}
					else
					{
						LoadFolderContents();
					}
				}
				else
				{
					// Reached when no URL, shell item or text produced a shortcut.
					MessageBox.Show("This item can't be converted directly into a shortcut here.\n\nTry dropping from Explorer/Desktop, the Start menu, or a browser URL.", "Drop not supported", MessageBoxButton.OK, MessageBoxImage.Information);
				}
			}
			catch (Exception ex)
			{
				LogMessage("HandleAnyExternalDrop error: " + ex.ToString());
				MessageBox.Show("Unable to handle this drop:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// True for an existing file or directory; any exception from the checks gives false.
		/// </summary>
		private static bool FileExistsOrDirectory(string path)
		{
			try
			{
				if (!File.Exists(path))
				{
					return Directory.Exists(path);
				}
				return true;
			}
			catch
			{
				return false;
			}
		}
	}
}
