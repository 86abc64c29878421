/*
 * Shows one joined place as a vertical stack: a name label with the people count, then a row with
 * Leave, a focus spinner, an item-type list and Add, then one TileFrame per item, kept in frames
 * by item key. The place's item and people events keep the tiles and the name current. The focus
 * spinner pushes its value to the place and to every tile. On construction the panel adds tiles
 * for the existing items and creates the user's Presence item if the place holds none of theirs.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using CbModel;

namespace Sidebar
{
	/// <summary>
	/// A joined place in its colour: its name and people, leave, focus, adding an item of an
	/// installed type, and the tiles of its items.
	/// </summary>
	public class PlacePanel : FlowLayoutPanel
	{
		private MainModel model;
		private Place place;
		private Label nameLbl;
		private NumericUpDown focusBox;
		private ComboBox typeBox;
		private ToolTip toolTip;
		private Hashtable frames;	// item key => TileFrame

		public PlacePanel(MainModel model, Place place)
		{
			this.model = model;
			this.place = place;
			this.frames = new Hashtable();
			this.FlowDirection = FlowDirection.TopDown;
			this.WrapContents = false;
			this.AutoSize = true;
			this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			this.BackColor = place.Colour.BaseColour;
			this.toolTip = new ToolTip();

			this.nameLbl = new Label();
			this.nameLbl.ForeColor = place.Colour.DarkColour;
			this.nameLbl.Font = new Font(this.Font, FontStyle.Bold);
			this.nameLbl.MouseEnter += new EventHandler(nameLbl_MouseEnter);
			this.nameLbl.MouseLeave += new EventHandler(nameLbl_MouseLeave);
			this.Controls.Add(this.nameLbl);

			FlowLayoutPanel row = new FlowLayoutPanel();
			row.AutoSize = true;
			Button leaveBtn = new Button();
			leaveBtn.Text = "Leave";
			leaveBtn.Width = 48;
			leaveBtn.Click += new EventHandler(leaveBtn_Click);
			this.focusBox = new NumericUpDown();
			this.focusBox.Width = 45;
			this.focusBox.Minimum = 20;
			this.focusBox.Maximum = 300;
			this.focusBox.Increment = 20;
			// The stored focus is clamped into the spinner's 20 to 300 range because
			// NumericUpDown.Value throws outside it; for example, 500 becomes 300 and 0 becomes
			// 20.
			this.focusBox.Value = Math.Max(20, Math.Min(300, place.Focus));
			// The handler is attached after the initial value is set, so that value is not written
			// back or logged.
			this.focusBox.ValueChanged += new EventHandler(focusBox_ValueChanged);
			this.typeBox = new ComboBox();
			this.typeBox.DropDownStyle = ComboBoxStyle.DropDownList;
			this.typeBox.Width = 68;
			foreach (string type in model.ItemTypes)
			{
				this.typeBox.Items.Add(type);
			}
			if (this.typeBox.Items.Count > 0)
			{
				// Selecting the first type lets Add work without a choice being made; with no
				// installed types the box stays empty and Add does nothing.
				this.typeBox.SelectedIndex = 0;
			}
			Button addBtn = new Button();
			addBtn.Text = "Add";
			addBtn.Width = 38;
			addBtn.Click += new EventHandler(addBtn_Click);
			row.Controls.Add(leaveBtn);
			row.Controls.Add(this.focusBox);
			row.Controls.Add(this.typeBox);
			row.Controls.Add(addBtn);
			this.Controls.Add(row);

			place.ItemAdded += new ItemEventHandler(place_ItemAdded);
			place.ItemRemoved += new ItemEventHandler(place_ItemRemoved);
			place.PersonSubscribed += new PersonEventHandler(place_PeopleChanged);
			place.PersonUnsubscribed += new PersonEventHandler(place_PeopleChanged);

			bool hasPresence = false;
			foreach (Item item in place.Items)
			{
				AddTile(item);
				// Only a Presence item owned by this user counts; another person's presence does
				// not.
				hasPresence |= item.Type == "Presence" && item.Owner == (Person)model.Owner;
			}
			// The user's own presence joins the place with them.
			if (!hasPresence)
			{
				place.CreateItem("Presence");
			}
			ShowName();
		}

		protected override void OnSizeChanged(EventArgs e)
		{
			base.OnSizeChanged(e);
			// Size changes can arrive while the constructor is still setting up, before nameLbl is
			// made, so the null check skips them.
			if (nameLbl != null)
			{
				// Each child spans the panel's width less its own margins, so the name label and
				// the tiles stretch with the panel.
				nameLbl.Width = this.Width - nameLbl.Margin.Horizontal;
				foreach (TileFrame frame in frames.Values)
				{
					frame.Width = this.Width - frame.Margin.Horizontal;
				}
			}
		}

		private void ShowName()
		{
			nameLbl.Text = place.Name + " (" + place.NumPeople + ")";
		}

		private string PeopleText()
		{
			string text = place.Name + ":";
			foreach (Person person in place.People)
			{
				text += "\n" + person.DisplayName;
			}
			return text;
		}

		private void AddTile(Item item)
		{
			// Items already shown are skipped, so an ItemAdded for an item that was tiled during
			// construction does not make a second tile.
			if (!frames.Contains(item.Key))
			{
				TileFrame frame = new TileFrame(item, (int)focusBox.Value);
				frame.Width = this.Width - frame.Margin.Horizontal;
				frames[item.Key] = frame;
				this.Controls.Add(frame);
			}
		}

		private void place_ItemAdded(object sender, ItemEventArgs e)
		{
			AddTile(e.Item);
		}

		private void place_ItemRemoved(object sender, ItemEventArgs e)
		{
			// The tile is removed from this panel and disposed, and its key is dropped from
			// frames.
			SidebarForm.RemoveShown(frames, e.Item.Key, this);
		}

		private void place_PeopleChanged(object sender, PersonEventArgs e)
		{
			ShowName();
		}

		private void nameLbl_MouseEnter(object sender, EventArgs e)
		{
			toolTip.Show(PeopleText(), nameLbl, 0, nameLbl.Height);
			place.logPlaceToolTipDisplay();
		}

		private void nameLbl_MouseLeave(object sender, EventArgs e)
		{
			toolTip.Hide(nameLbl);
			place.logPlaceToolTipDispose();
		}

		private void leaveBtn_Click(object sender, EventArgs e)
		{
			model.Owner.UnsubscribePlace(place);
		}

		private void focusBox_ValueChanged(object sender, EventArgs e)
		{
			// Example: stepping from 60 to 80 stores 80 on the place, logs it, and refits every
			// tile to the new focus.
			int focus = (int)focusBox.Value;
			place.Focus = focus;
			place.logPlaceFocus(focus);
			foreach (TileFrame frame in frames.Values)
			{
				frame.ChangeFocus(focus);
			}
		}

		private void addBtn_Click(object sender, EventArgs e)
		{
			string type = typeBox.SelectedItem as string;
			if (type != null)
			{
				place.CreateItem(type);
				place.createItem_btnClick(type, model.Owner.Key, model.Owner.DisplayName);
			}
		}
	}
}
