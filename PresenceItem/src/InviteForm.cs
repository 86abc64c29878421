/*
 * Lets the current user invite another user, given by ownerKey, into places from the shared
 * dictionary. The constructor reads the invitee's name and the place's colour to title and style
 * the form, then PopulateListBox lists the places the current user belongs to or is invited to but
 * the invitee is not. PlacesForUser builds both place lists from member and invitation entries. OK
 * writes one invitation per selected place into the dictionary and closes the form; Cancel only
 * closes it.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using GroupLab.Networking;
using ColourGenerator;

namespace PresenceItem
{
	public class InviteForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button okBtn;
		private System.Windows.Forms.ListBox placeListBox;

		private System.Windows.Forms.Button cancelBtn;

		private SharedDictionary sd;
		private System.ComponentModel.Container components = null;
		private string ownerKey;
		private string ownerName;
		private System.Windows.Forms.Label noPlaceLbl;
		private string currentUserKey;

		public InviteForm(SharedDictionary sd, string placeKey, string ownerKey, string currentUserKey)		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			this.sd = sd;
			this.ownerKey = ownerKey;
			ownerName = sd[ownerKey] as string;
			this.Text = "Invite " +ownerName;
			this.currentUserKey = currentUserKey;
			// The colour map must hold int values under "red", "green" and "blue", or the casts
			// below throw.
			Map colourMap = sd[placeKey +"/colour"] as Map;
			ColourGenerator.ColourGenerator colour = new ColourGenerator.ColourGenerator(Color.FromArgb((int)colourMap["red"],(int)colourMap["green"],(int)colourMap["blue"]));
			this.BackColor = colour.BaseColour;
			this.okBtn.ForeColor = colour.BaseColour;
			this.cancelBtn.ForeColor = colour.BaseColour;
			this.cancelBtn.BackColor = colour.DarkColour;
			this.okBtn.BackColor = colour.DarkColour;
			noPlaceLbl.Text = ownerName + " is already a member of all the places that you are in.";
			// Stays hidden unless PopulateListBox finds no place to offer.
			noPlaceLbl.Visible = false;
			this.PopulateListBox();
		}
		private void PopulateListBox() {
			ArrayList currentUserPlaceKeys = PlacesForUser(currentUserKey);
			ArrayList ownerPlaceKeys = PlacesForUser(ownerKey);
			// Removes the invitee's places from the current user's list, e.g. user in A and B,
			// invitee in B, leaves only A.
			foreach(string placeKey in ownerPlaceKeys) {
				if(currentUserPlaceKeys.Contains(placeKey)) {
					currentUserPlaceKeys.Remove(placeKey);
				}
			}
			// The label replaces the list when nothing is left; the loop below then adds nothing.
			if(currentUserPlaceKeys.Count == 0) {
				noPlaceLbl.Visible = true;
				placeListBox.Visible = false;
			}
			foreach(string placeKey in currentUserPlaceKeys) {
				string placeName = sd[placeKey] as string;
				MiniPlace place = new MiniPlace(placeKey,placeName);
				placeListBox.Items.Add(place);
			}
		}
		/// <summary>
		/// The place key is the path before "/member" or "/invited", so "/places/p1/member/x"
		/// yields "/places/p1".
		/// </summary>
		private ArrayList PlacesForUser(string userKey) {
			ArrayList places = new ArrayList();
			foreach(SharedDictionary.Entry entry in (sd["/places/?/member/?"] as IEnumerable)) {
				if((string)entry.Value == userKey) {
					int index = entry.Path.LastIndexOf("/member");
					string placeKey = entry.Path.Substring(0,index);
					places.Add(placeKey);
				}
			}
			// Pending invitations count as places too, but only when the value is a Map with an
			// "invitee" entry.
			foreach(SharedDictionary.Entry entry in (sd["/places/?/invited/?"] as IEnumerable)) {
				Map invitedMap = entry.Value as Map;
				if((invitedMap != null) && invitedMap.Contains("invitee")) {
					if((invitedMap["invitee"] as string) == userKey) {
						int index = entry.Path.LastIndexOf("/invited");
						string placeKey = entry.Path.Substring(0,index);
						places.Add(placeKey);
					}
				}
			}
			return places;
		}
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if(components != null) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}


		private void InitializeComponent() {
			this.placeListBox = new System.Windows.Forms.ListBox();
			this.okBtn = new System.Windows.Forms.Button();
			this.cancelBtn = new System.Windows.Forms.Button();
			this.noPlaceLbl = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// placeListBox
			// 
			this.placeListBox.Location = new System.Drawing.Point(8, 8);
			this.placeListBox.Name = "placeListBox";
			this.placeListBox.Size = new System.Drawing.Size(160, 134);
			this.placeListBox.TabIndex = 0;
			// 
			// okBtn
			// 
			this.okBtn.BackColor = System.Drawing.Color.MediumBlue;
			this.okBtn.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.okBtn.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.okBtn.ForeColor = System.Drawing.Color.SkyBlue;
			this.okBtn.Location = new System.Drawing.Point(8, 152);
			this.okBtn.Name = "okBtn";
			this.okBtn.TabIndex = 1;
			this.okBtn.Text = "OK";
			this.okBtn.Click += new System.EventHandler(this.okBtn_Click);
			// 
			// cancelBtn
			// 
			this.cancelBtn.BackColor = System.Drawing.Color.MediumBlue;
			this.cancelBtn.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cancelBtn.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.cancelBtn.ForeColor = System.Drawing.Color.SkyBlue;
			this.cancelBtn.Location = new System.Drawing.Point(96, 152);
			this.cancelBtn.Name = "cancelBtn";
			this.cancelBtn.TabIndex = 2;
			this.cancelBtn.Text = "Cancel";
			this.cancelBtn.Click += new System.EventHandler(this.cancelBtn_Click);
			// 
			// noPlaceLbl
			// 
			this.noPlaceLbl.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.noPlaceLbl.Location = new System.Drawing.Point(8, 8);
			this.noPlaceLbl.Name = "noPlaceLbl";
			this.noPlaceLbl.Size = new System.Drawing.Size(160, 134);
			this.noPlaceLbl.TabIndex = 3;
			this.noPlaceLbl.Text = "No Places Available";
			this.noPlaceLbl.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// InviteForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.Color.Azure;
			this.ClientSize = new System.Drawing.Size(176, 181);
			this.Controls.Add(this.noPlaceLbl);
			this.Controls.Add(this.cancelBtn);
			this.Controls.Add(this.okBtn);
			this.Controls.Add(this.placeListBox);
			this.Name = "InviteForm";
			this.Text = "Invite";
			this.ResumeLayout(false);

		}
		private void okBtn_Click(object sender, System.EventArgs e) {
			// Items are MiniPlace objects added by PopulateListBox; with no selection, nothing is
			// written.
			ICollection places = placeListBox.SelectedItems;
			foreach(MiniPlace  place in places) {
				Map invitation = new Map();
				invitation["type"] = "invitation";
				invitation["owner"]=currentUserKey;
				invitation["place"] = place.Key;
				
				invitation["inviter"] = currentUserKey;
				invitation["invitee"] = ownerKey;
				// A new GUID gives each invitation its own path; PlacesForUser reads these back,
				// so that place is not offered for this invitee again.
				sd[place.Key+"/invited/"+Guid.NewGuid().ToString()] = invitation;
				
			}
			this.Close();
		}

		private void cancelBtn_Click(object sender, System.EventArgs e) {
			this.Close();
		}
	}
}
