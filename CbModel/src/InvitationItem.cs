/*
 * Shows one pending invitation read from the shared dictionary and lets the invitee answer it.
 * StartItem must run first: it stores the dictionary, the invitation's path and the user's key,
 * which both button handlers later write with, and it fills and colours the tile from the entries
 * the invitation points to. The host then sizes and takes the tile through GetTile, or a bare copy
 * of its text through GetTransientFocus.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GroupLab.Networking;
using SideItem;

namespace InvitationItem
{
    /// <summary>
    /// The invitation that InviteForm writes under /places/(place)/invited/(guid), shown to the
    /// invitee: its tile says who invites the user to which place. Accept makes the user a member
    /// of the place; Accept and Decline both remove the invitation entry.
    /// </summary>
    public class InvitationItem : IItem
    {
        SharedDictionary sd;
        string key;
        string placeKey;
        string currentUserKey;

        private Panel tile;
        private Label inviteLbl;
        private Button acceptBtn;
        private Button declineBtn;

        public InvitationItem()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.tile = new Panel();
            this.inviteLbl = new Label();
            this.acceptBtn = new Button();
            this.declineBtn = new Button();
            this.tile.SuspendLayout();
            // 
            // inviteLbl
            // 
            this.inviteLbl.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.inviteLbl.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.inviteLbl.Location = new Point(4, 2);
            this.inviteLbl.Name = "inviteLbl";
            this.inviteLbl.Size = new Size(142, 30);
            this.inviteLbl.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // acceptBtn
            // 
            this.acceptBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.acceptBtn.FlatStyle = FlatStyle.Flat;
            this.acceptBtn.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.acceptBtn.Location = new Point(4, 34);
            this.acceptBtn.Name = "acceptBtn";
            this.acceptBtn.Size = new Size(68, 22);
            this.acceptBtn.Text = "Accept";
            this.acceptBtn.Click += new EventHandler(this.acceptBtn_Click);
            // 
            // declineBtn
            // 
            this.declineBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.declineBtn.FlatStyle = FlatStyle.Flat;
            this.declineBtn.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.declineBtn.Location = new Point(78, 34);
            this.declineBtn.Name = "declineBtn";
            this.declineBtn.Size = new Size(68, 22);
            this.declineBtn.Text = "Decline";
            this.declineBtn.Click += new EventHandler(this.declineBtn_Click);
            // 
            // tile
            // 
            this.tile.Controls.Add(this.inviteLbl);
            this.tile.Controls.Add(this.acceptBtn);
            this.tile.Controls.Add(this.declineBtn);
            this.tile.Name = "tile";
            this.tile.Size = new Size(150, 60);
            this.tile.ResumeLayout(false);
        }

        public void StartItem(SharedDictionary sd, string path, bool master,
                              string currentUserKey)
        {
            this.sd = sd;
            key = path;
            this.currentUserKey = currentUserKey;

            // The entry at the path is a map whose "place" and "inviter" values are themselves
            // dictionary keys, and the label reads the names stored under those keys.
            Map invitation = sd[key] as Map;
            placeKey = invitation["place"] as string;
            inviteLbl.Text = sd[invitation["inviter"] as string] + " invites you to " + sd[placeKey];

            // Coloured like the place, from its colour map, as InviteForm colours itself.
            Map colourMap = sd[placeKey + "/colour"] as Map;
            // The colour map holds red, green and blue as ints, cast straight into the base
            // colour; the buttons take the dark shade, with the base colour as their text.
            ColourGenerator.ColourGenerator colour = new ColourGenerator.ColourGenerator(Color.FromArgb((int)colourMap["red"], (int)colourMap["green"], (int)colourMap["blue"]));
            tile.BackColor = colour.BaseColour;
            acceptBtn.BackColor = colour.DarkColour;
            acceptBtn.ForeColor = colour.BaseColour;
            declineBtn.BackColor = colour.DarkColour;
            declineBtn.ForeColor = colour.BaseColour;
        }

        public void StopItem()
        {
        }

        public Control GetTile(int focus)
        {
            // The focus is used directly as the tile's height in pixels; the label stretches with
            // it while both buttons stay anchored to the bottom.
            tile.Height = focus;
            return tile;
        }

        public Control GetTransientFocus(Size size)
        {
            Label label = new Label();
            label.Text = inviteLbl.Text;
            label.TextAlign = ContentAlignment.MiddleCenter;
            label.Size = size;
            return label;
        }

        public void SeparateItem()
        {
        }

        public event ChangeEventHandler ItemChanged;

        private void acceptBtn_Click(object sender, EventArgs e)
        {
            // A membership written the way Owner.SubscribePlace writes one.
            string pkey = placeKey + "/member/" + Guid.NewGuid().ToString();
            sd[pkey] = currentUserKey;
            // The new member entry's focus starts at 100.
            sd[pkey + "/focus"] = 100;
            sd.Remove(key);
        }

        private void declineBtn_Click(object sender, EventArgs e)
        {
            sd.Remove(key);
        }
    }
}
