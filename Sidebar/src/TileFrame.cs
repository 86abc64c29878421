/*
 * Shows an item's tile docked to fill a sidebar panel, with a right-hand column of close, open and
 * lock controls whose handlers log through the item. ChangeFocus swaps in the item's tile for a
 * new focus unless the lock box is checked. When the pointer enters the tile or any nested child,
 * a 400 ms timer starts polling. It opens a top-most borderless popup holding the item's transient
 * control while the pointer is on the panel. It closes the popup once the pointer is off both the
 * panel and the popup.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CbModel;

namespace Sidebar
{
	/// <summary>
	/// Holds an item's tile beside its buttons: open its separate window, lock its size and
	/// close it. Resting the pointer on the tile shows the item's transient in a popup.
	/// </summary>
	public class TileFrame : Panel
	{
		private Item item;
		private Control tile;
		private CheckBox lockBox;
		private Form popup;
		private Timer hoverTmr;

		public TileFrame(Item item, int focus)
		{
			this.item = item;
			this.Margin = new Padding(3, 1, 3, 1);

			FlowLayoutPanel buttons = new FlowLayoutPanel();
			buttons.FlowDirection = FlowDirection.TopDown;
			buttons.Dock = DockStyle.Right;
			buttons.Width = 24;
			// The top-down flow stacks these in the order added: close, open, then the lock box.
			buttons.Controls.Add(MakeButton("x", new EventHandler(closeBtn_Click)));
			buttons.Controls.Add(MakeButton("^", new EventHandler(openBtn_Click)));
			this.lockBox = new CheckBox();
			this.lockBox.Size = new Size(20, 20);
			this.lockBox.CheckedChanged += new EventHandler(lockBox_CheckedChanged);
			buttons.Controls.Add(this.lockBox);
			this.Controls.Add(buttons);

			this.hoverTmr = new Timer();
			this.hoverTmr.Interval = 400;
			this.hoverTmr.Tick += new EventHandler(hoverTmr_Tick);

			item.ItemChanged += new SideItem.ChangeEventHandler(item_ItemChanged);
			ShowTile(focus);
		}

		private Button MakeButton(string text, EventHandler click)
		{
			Button button = new Button();
			button.Text = text;
			button.Size = new Size(20, 20);
			button.Margin = new Padding(0);
			button.FlatStyle = FlatStyle.Flat;
			button.Font = new Font(button.Font.FontFamily, 7);
			button.Click += click;
			return button;
		}

		/// <summary>
		/// Gets the tile again with the place's new focus, unless it is locked.
		/// </summary>
		public void ChangeFocus(int focus)
		{
			if (!lockBox.Checked)
			{
				ShowTile(focus);
				item.logFocusChange(focus);
			}
		}

		private void ShowTile(int focus)
		{
			// Only a different control replaces the old one and gets docked and hooked; the same
			// control just has its height refreshed.
			Control newTile = item.GetTile(focus);
			if (newTile != tile)
			{
				if (tile != null)
				{
					this.Controls.Remove(tile);
				}
				tile = newTile;
				tile.Dock = DockStyle.Fill;
				this.Controls.Add(tile);
				// Docking runs in reverse z-order, so bringing the tile to the front lets Fill
				// take only the space left beside the right-docked button column.
				tile.BringToFront();
				HookMouse(tile);
			}
			// The height follows the tile with a floor of 64: a 40-pixel tile gives 64, a
			// 100-pixel tile gives 100.
			this.Height = Math.Max(tile.Height, 64);
		}

		/// <summary>
		/// Recursing is needed because entering a child does not raise MouseEnter on its parent.
		/// </summary>
		private void HookMouse(Control control)
		{
			control.MouseEnter += new EventHandler(tile_MouseEnter);
			foreach (Control child in control.Controls)
			{
				HookMouse(child);
			}
		}

		private void tile_MouseEnter(object sender, EventArgs e)
		{
			hoverTmr.Start();
		}

		private void hoverTmr_Tick(object sender, EventArgs e)
		{
			Point pointer = Control.MousePosition;
			// The whole panel's screen rectangle counts, buttons included.
			bool onTile = RectangleToScreen(ClientRectangle).Contains(pointer);
			if (popup == null && onTile)
			{
				popup = new Form();
				popup.FormBorderStyle = FormBorderStyle.None;
				popup.ShowInTaskbar = false;
				popup.TopMost = true;
				popup.StartPosition = FormStartPosition.Manual;
				Control transient = item.GetTransientFocus(new Size(250, 180));
				popup.ClientSize = transient.Size;
				popup.Controls.Add(transient);
				Form sidebar = this.FindForm();
				// The popup goes left of the sidebar form if the space left of it is at least the
				// popup's width, else right: Left 100 with width 250 gives Right.
				int left = sidebar.Left >= popup.Width ? sidebar.Left - popup.Width : sidebar.Right;
				popup.Location = new Point(left, PointToScreen(Point.Empty).Y);
				popup.Show();
				item.logDisplayTooltip();
			}
			else if (popup != null && !onTile && !popup.Bounds.Contains(pointer))
			{
				// The popup stays open while the pointer is over it.
				ClosePopup();
			}
			else if (popup == null)
			{
				// With no popup and the pointer off the panel, polling ends until the next
				// MouseEnter.
				hoverTmr.Stop();
			}
		}

		private void ClosePopup()
		{
			hoverTmr.Stop();
			popup.Close();
			popup.Dispose();
			popup = null;
			item.logCloseTooltip();
		}

		private void item_ItemChanged(object sender, SideItem.ChangeEventArgs e)
		{
			this.Height = Math.Max(tile.Height, 64);
		}

		private void openBtn_Click(object sender, EventArgs e)
		{
			item.SeparateItem();
			item.logDisplaySeparate();
		}

		private void lockBox_CheckedChanged(object sender, EventArgs e)
		{
			item.logLockChange(lockBox.Checked.ToString());
		}

		private void closeBtn_Click(object sender, EventArgs e)
		{
			// This logs before Delete, with an empty key when there is no owner.
			item.logCloseTile(item.Master, item.Owner == null ? "" : item.Owner.Key);
			item.Delete();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				hoverTmr.Dispose();
				if (popup != null)
				{
					popup.Dispose();
				}
			}
			base.Dispose(disposing);
		}
	}
}
