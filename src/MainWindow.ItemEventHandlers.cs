using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace IconDockWpf
{
	public partial class MainWindow : Window
	{
		private sealed partial class ItemEventHandlers
		{
			// One hover style for every tile. It reads CellAnimationConfig.Active, which the Effects
			// menu sets, and keeps its per-tile state in the tile's Tag.
			internal static readonly MagnifyCellAnimationStyle HoverStyle = new MagnifyCellAnimationStyle();

			// Where the left button went down on this tile; null when no press can start a drag.
			private Point? pressPoint;

			public void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
			{
				Owner.BringWindowToFront();
				pressPoint = e.GetPosition(element);

				// Mode 1 launches on a single click, otherwise a double click is needed, as for the
				// title icon. The feedback goes first: it takes the launch hold, so the collapse that
				// HandleItemDoubleClick asks for waits for the ripple.
				if (Owner.GetInt("clickMode") == 1 || e.ClickCount == 2)
				{
					// A launched item does not start a drag.
					pressPoint = null;
					e.Handled = true;
					if (element.Tag is Dictionary<string, object> tag && tag.TryGetValue("Path", out var pathObj) && pathObj is string path)
					{
						bool isDirectory = tag.TryGetValue("IsDirectory", out var dirObj) && dirObj is bool dir && dir;
						ImageSource icon = tag.TryGetValue("IconSource", out var iconObj) ? iconObj as ImageSource : null;
						Owner.AnimateDoubleClickFeedback(element);
						Owner.HandleItemDoubleClick(path, isDirectory, icon);
					}
				}
			}

			public void OnMouseMove(object sender, MouseEventArgs e)
			{
				if (pressPoint == null)
				{
					return;
				}
				if (e.LeftButton != MouseButtonState.Pressed)
				{
					pressPoint = null;
					return;
				}
				Point position = e.GetPosition(element);
				if (Math.Abs(position.X - pressPoint.Value.X) < SystemParameters.MinimumHorizontalDragDistance
					&& Math.Abs(position.Y - pressPoint.Value.Y) < SystemParameters.MinimumVerticalDragDistance)
				{
					return;
				}
				pressPoint = null;
				if (!(element.Tag is Dictionary<string, object> tag) || !tag.TryGetValue("Path", out var pathObj) || !(pathObj is string path))
				{
					return;
				}
				try
				{
					// The window token tells a reorder inside this dock from a drop coming from another
					// dock; FileDrop lets other docks and Explorer take the item.
					DataObject data = new DataObject();
					data.SetData("IconDockItem", path);
					data.SetData("IconDockWindowToken", Owner._thisWindowDragToken);
					data.SetData(DataFormats.FileDrop, new[] { path });
					Owner._pendingDragDelete = Owner.BuildPendingDragDeletePlan(path);
					DragDropEffects result;
					try
					{
						result = DragDrop.DoDragDrop(element, data, DragDropEffects.Move | DragDropEffects.Copy);
					}
					finally
					{
						// A drag cancelled inside the window ends with a DragLeave that still sees the
						// pointer inside, so the session is closed here as OnAnyDrop would.
						Owner._dragSessionActive = false;
						Owner.suppressRollUp = false;
						Owner.ClearInsertionPreview();
					}
					// The drop may have rebuilt the tiles, so only the path is used from here on.
					Owner.ApplyPendingDragDeleteIfNeeded(result, path);
				}
				catch (Exception ex)
				{
					LogMessage("Item drag error: " + ex.Message);
				}
			}

			public void OnMouseEnter(object sender, MouseEventArgs e)
			{
				if (element.Tag is Dictionary<string, object> tag)
				{
					HoverStyle.Lift(element, tag);
					HoverStyle.ApplyHover(element, tag, true, isGridMode, sizeIncreasePercentage);
				}
			}

			public void OnMouseLeave(object sender, MouseEventArgs e)
			{
				if (!(element.Tag is Dictionary<string, object> tag))
				{
					return;
				}
				// The pointer leaves the tile for its open menu; the menu's Closed handler restores
				// the tile.
				if (Owner.currentlyRightClickedItem == element && element.ContextMenu != null && element.ContextMenu.IsOpen)
				{
					return;
				}
				HoverStyle.ApplyHover(element, tag, false, isGridMode, sizeIncreasePercentage);
				HoverStyle.RestoreZ(element, tag);
			}
		}
	}
}
