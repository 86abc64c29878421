using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using CbModel;

namespace Sidebar
{
	/// <summary>
	/// The sidebar window: it creates the model, lists the known places, creates and joins them,
	/// shows the invitations and one panel for each joined place.
	/// </summary>
	public class SidebarForm : Form
	{
		private MainModel model;
		private ListBox placesList;
		private TextBox newPlaceText;
		private Button createBtn;
		private Button joinBtn;
		private FlowLayoutPanel invitationsPanel;
		private FlowLayoutPanel joinedPanel;
		private Hashtable invitationTiles;	// place key => invitation tile
		private Hashtable placePanels;		// place key => PlacePanel

		public SidebarForm()
		{
			this.Text = "Sidebar";
			this.Size = new Size(270, Screen.PrimaryScreen.WorkingArea.Height);
			this.invitationTiles = new Hashtable();
			this.placePanels = new Hashtable();

			this.joinedPanel = new FlowLayoutPanel();
			this.joinedPanel.Dock = DockStyle.Fill;
			this.joinedPanel.FlowDirection = FlowDirection.TopDown;
			this.joinedPanel.WrapContents = false;
			this.joinedPanel.AutoScroll = true;

			this.invitationsPanel = new FlowLayoutPanel();
			this.invitationsPanel.Dock = DockStyle.Top;
			this.invitationsPanel.FlowDirection = FlowDirection.TopDown;
			this.invitationsPanel.Height = 0;

			GroupBox placesBox = new GroupBox();
			placesBox.Text = "Places";
			placesBox.Dock = DockStyle.Top;
			placesBox.Height = 150;
			this.placesList = new ListBox();
			this.placesList.Dock = DockStyle.Fill;
			Panel placeRow = new Panel();
			placeRow.Dock = DockStyle.Bottom;
			placeRow.Height = 26;
			this.newPlaceText = new TextBox();
			this.newPlaceText.Dock = DockStyle.Fill;
			this.createBtn = new Button();
			this.createBtn.Text = "Create";
			this.createBtn.Dock = DockStyle.Right;
			this.createBtn.Width = 55;
			this.createBtn.Click += new EventHandler(createBtn_Click);
			this.joinBtn = new Button();
			this.joinBtn.Text = "Join";
			this.joinBtn.Dock = DockStyle.Right;
			this.joinBtn.Width = 45;
			this.joinBtn.Click += new EventHandler(joinBtn_Click);
			placeRow.Controls.Add(this.newPlaceText);
			placeRow.Controls.Add(this.createBtn);
			placeRow.Controls.Add(this.joinBtn);
			placesBox.Controls.Add(this.placesList);
			placesBox.Controls.Add(placeRow);

			this.Controls.Add(this.joinedPanel);
			this.Controls.Add(this.invitationsPanel);
			this.Controls.Add(placesBox);

			this.model = new MainModel();
			this.model.SynchronizingObject = this;
			this.model.Started += new EventHandler(model_Started);
			this.model.PlaceAdded += new PlaceEventHandler(model_PlaceAdded);
			this.model.PlaceRemoved += new PlaceEventHandler(model_PlaceRemoved);
			this.Closed += new EventHandler(SidebarForm_Closed);
		}

		/// <summary>
		/// Shows the login form and, on OK, connects; the dictionary's events come through this
		/// window, so its handle is made first.
		/// </summary>
		public DialogResult Login()
		{
			DialogResult result = model.PromptForLogin();
			if (result == DialogResult.OK)
			{
				IntPtr handle = this.Handle;
				model.Start();
			}
			return result;
		}

		private void model_Started(object sender, EventArgs e)
		{
			this.Text = "Sidebar - " + model.Owner.DisplayName;
			model.Owner.SubscribedPlace += new PlaceEventHandler(owner_SubscribedPlace);
			model.Owner.UnsubscribedPlace += new PlaceEventHandler(owner_UnsubscribedPlace);
			model.Owner.InvitedPlace += new PlaceEventHandler(owner_InvitedPlace);
			model.Owner.UninvitedPlace += new PlaceEventHandler(owner_UninvitedPlace);
		}

		private void model_PlaceAdded(object sender, PlaceEventArgs e)
		{
			placesList.Items.Add(e.Place);
		}

		private void model_PlaceRemoved(object sender, PlaceEventArgs e)
		{
			placesList.Items.Remove(e.Place);
		}

		private void createBtn_Click(object sender, EventArgs e)
		{
			if (newPlaceText.Text.Length > 0)
			{
				model.CreatePlace(newPlaceText.Text);
				newPlaceText.Text = "";
			}
		}

		private void joinBtn_Click(object sender, EventArgs e)
		{
			Place place = placesList.SelectedItem as Place;
			// SubscribePlace writes a new membership at each call, so only a place the user is not
			// in is joined.
			if (place != null && !model.Owner.IsSubscribed(place))
			{
				model.Owner.SubscribePlace(place);
			}
		}

		private void owner_SubscribedPlace(object sender, PlaceEventArgs e)
		{
			PlacePanel panel = new PlacePanel(model, e.Place);
			// Sized from the window: the panel may come before the window is laid out.
			panel.Width = this.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - panel.Margin.Horizontal;
			placePanels[e.Place.Key] = panel;
			joinedPanel.Controls.Add(panel);
		}

		private void owner_UnsubscribedPlace(object sender, PlaceEventArgs e)
		{
			RemoveShown(placePanels, e.Place.Key, joinedPanel);
		}

		/// <summary>
		/// Takes the control shown for a key out of its container and disposes it.
		/// </summary>
		public static void RemoveShown(Hashtable shown, string key, Control container)
		{
			Control control = shown[key] as Control;
			if (control != null)
			{
				shown.Remove(key);
				container.Controls.Remove(control);
				control.Dispose();
			}
		}

		private void owner_InvitedPlace(object sender, PlaceEventArgs e)
		{
			Control tile = model.Owner.Invitation(e.Place).GetTile(60);
			tile.Width = invitationsPanel.ClientSize.Width;
			invitationTiles[e.Place.Key] = tile;
			invitationsPanel.Controls.Add(tile);
			// Each invitation's tile is 60 high, and 66 with its margins.
			invitationsPanel.Height = invitationTiles.Count * 66;
		}

		private void owner_UninvitedPlace(object sender, PlaceEventArgs e)
		{
			RemoveShown(invitationTiles, e.Place.Key, invitationsPanel);
			invitationsPanel.Height = invitationTiles.Count * 66;
		}

		private void SidebarForm_Closed(object sender, EventArgs e)
		{
			if (model.Owner != null)
			{
				model.Stop();
			}
		}
	}
}
