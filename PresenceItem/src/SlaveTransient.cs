namespace PresenceItem
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;

	public class SlaveTransient : UserControl
	{
		private Label statusLbl;
		private Button alertBtn;
		private Button inviteBtn;
		private Label messageLbl;
		private PictureBox pictureBox;
		private Label pictureLbl;
		private Label nameLbl;
		private Label ownerAwarenessNmLbl;
		private Label ownerAwarenessStLbl;
		private System.ComponentModel.Container components = null;

		// The parent PresenceItem.
		private PresenceItem presence;

		public SlaveTransient(PresenceItem presence)
		{
			this.presence = presence;
			InitializeComponent();

			if (this.presence.isDisplayAlert)
			{
				// Colour the alert button based on the occupant's assigned colour.
				this.alertBtn.BackColor = this.presence.Colour.DarkColour;
				this.alertBtn.ForeColor = this.presence.Colour.BaseColour;
			}
			else
			{
				this.alertBtn.Visible = false;
			}

			// Colour the invite button based on the occupant's assigned colour.
			this.inviteBtn.BackColor = this.presence.Colour.DarkColour;
			this.inviteBtn.ForeColor = this.presence.Colour.BaseColour;

			// Colour the entire PresenceItem according to the user's assigned colour.
			this.BackColor = this.presence.Colour.PresenceColour;

			// Start out with the "no picture" label hidden.
			this.pictureLbl.Visible = false;

			// Set the initial presence data.
			nameLbl.Text = this.presence.OwnerName;
			statusLbl.Text = this.presence.Status;
			messageLbl.Text = this.presence.Message;
			// The previous image is disposed only after the new one is assigned, so the picture
			// box never holds a disposed image.
			Image oldImage = pictureBox.Image;
			pictureBox.Image = this.presence.GetImage(pictureBox.Size);
			if (oldImage != null)
			{
				oldImage.Dispose();
			}

			if (this.presence.IsDisplayAwareness)
			{
				// Initialize the owner awareness labels to match those of name and status.
				// Since we're extending the line from 0 to 100% by 50%, we need two labels
				// per line.
				this.ownerAwarenessNmLbl = new System.Windows.Forms.Label();
				this.ownerAwarenessStLbl = new System.Windows.Forms.Label();

				// Each bar copies its label's position and size so the two bars together read as
				// one line across the top.
				this.ownerAwarenessNmLbl.Location = nameLbl.Location;
				this.ownerAwarenessNmLbl.Size = new Size(nameLbl.Width, nameLbl.Height);
				this.ownerAwarenessNmLbl.Name = "ownerAwarenessNmLbl";
				this.ownerAwarenessNmLbl.TabIndex = 6;
				// This font lands on the status bar, not the name bar, and is set again on the
				// status bar further down.
				this.ownerAwarenessStLbl.Font = new System.Drawing.Font("Tahoma", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
				this.ownerAwarenessNmLbl.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
				this.ownerAwarenessNmLbl.Text = nameLbl.Text;
				this.ownerAwarenessNmLbl.BackColor = this.presence.Colour.DarkColour;
				this.ownerAwarenessNmLbl.ForeColor = this.presence.Colour.BaseColour;
				// Called before the label is added to Controls; the raise that counts is the one
				// in UpdateOwnerAwareness.
				this.ownerAwarenessNmLbl.BringToFront();

				this.ownerAwarenessStLbl.Location = statusLbl.Location;
				this.ownerAwarenessStLbl.Size = new Size(statusLbl.Width, statusLbl.Height);
				this.ownerAwarenessStLbl.Name = "ownerAwarenessStLbl";
				this.ownerAwarenessStLbl.TabIndex = 7;
				this.ownerAwarenessStLbl.Font = new System.Drawing.Font("Tahoma", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
				this.ownerAwarenessStLbl.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
				this.ownerAwarenessStLbl.Text = statusLbl.Text;
				this.ownerAwarenessStLbl.BackColor = this.presence.Colour.DarkColour;
				this.ownerAwarenessStLbl.ForeColor = this.presence.Colour.BaseColour;
				this.ownerAwarenessStLbl.BringToFront();
				this.Controls.Add(this.ownerAwarenessStLbl);
				this.Controls.Add(this.ownerAwarenessNmLbl);

				// Hook up to state change events.
				this.presence.OwnerAwarenessChanged += new EventHandler(presence_OwnerAwarenessChanged);
			}

			// Hook up to state change events.
			this.presence.NimbusChanged += new EventHandler(presence_NimbusChanged);
			this.presence.StatusChanged += new EventHandler(presence_StatusChanged);
			this.presence.MessageChanged += new EventHandler(presence_MessageChanged);
			this.presence.PictureChanged += new EventHandler(presence_PictureChanged);
			this.presence.ImageChanged += new EventHandler(presence_ImageChanged);

			// Do not move the call to RefreshView(), as it references data we are creating right here.
			presence_StatusChanged(this.presence, new EventArgs());

			// Runs after the status handler so the nimbus-based text, picture and awareness bar
			// overwrite whatever that handler set; the awareness bar must already exist because
			// RefreshView calls UpdateOwnerAwareness.
			RefreshView();
		}

		// Refresh the view according to the current nimbus and status settings.
		private void RefreshView()
		{
			// Each field shows only when Nimbus reaches its own threshold; below it the field is
			// cleared, so lowering the nimbus hides data again.
			if (this.presence.Nimbus >= this.presence.PictureAwareness)
			{
				// The no-picture label is hidden on both paths, whichever image takes its place.
				pictureLbl.Visible = false;

				// The nimbus allows us to see a picture, see if we need to use the
				// static picture or the video image.
				if (this.presence.VideoMode)
				{
					// First, dispose of old image as we're about to overwrite it.
					Image oldImage = pictureBox.Image;
					pictureBox.Image = this.presence.GetImage(pictureBox.Size);
					if (oldImage != null)
					{
						oldImage.Dispose();
					}
				}
				else
				{
					Image oldImage = pictureBox.Image;
					pictureBox.Image = this.presence.GetPicture(pictureBox.Size);
					if (oldImage != null)
					{
						oldImage.Dispose();
					}
				}
			}
			else
			{
				// We're too far away to see the presence's picture.
				Image oldImage = pictureBox.Image;
				pictureBox.Image = null;
				if (oldImage != null)
				{
					oldImage.Dispose();
				}
				pictureLbl.Visible = true;
			}

			if (this.presence.Nimbus >= this.presence.MessageAwareness)
			{
				// We're close enough to see the presence's message.
				messageLbl.Text = this.presence.Message;
			}
			else
			{
				// We're too far away to see the presence's message.
				messageLbl.Text = string.Empty;
			}

			if (this.presence.Nimbus >= this.presence.StatusAwareness)
			{
				// We're close enough to see the presence's status.
				statusLbl.Text = this.presence.Status;
			}
			else
			{
				// We're too far away to see the presence's status.
				statusLbl.Text = string.Empty;
			}

			if (this.presence.IsDisplayAwareness)
			{
				// Update the owner awareness ticker.
				UpdateOwnerAwareness();
			}
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}

			// Unhook from state change events.
			this.presence.NimbusChanged -= new EventHandler(presence_NimbusChanged);
			this.presence.StatusChanged -= new EventHandler(presence_StatusChanged);
			this.presence.MessageChanged -= new EventHandler(presence_MessageChanged);
			this.presence.PictureChanged -= new EventHandler(presence_PictureChanged);
			this.presence.ImageChanged -= new EventHandler(presence_ImageChanged);
			// Hooked only when awareness is displayed; detaching one never attached does nothing.
			this.presence.OwnerAwarenessChanged -= new EventHandler(presence_OwnerAwarenessChanged);

			// Base disposal runs last, after the handlers are detached.
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.statusLbl = new System.Windows.Forms.Label();
			this.inviteBtn = new System.Windows.Forms.Button();
			this.messageLbl = new System.Windows.Forms.Label();
			this.pictureBox = new System.Windows.Forms.PictureBox();
			this.pictureLbl = new System.Windows.Forms.Label();
			this.nameLbl = new System.Windows.Forms.Label();
			this.alertBtn = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// statusLbl
			// 
			this.statusLbl.BackColor = System.Drawing.Color.SkyBlue;
			this.statusLbl.Font = new System.Drawing.Font("Tahoma", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.statusLbl.ForeColor = System.Drawing.Color.Black;
			this.statusLbl.Location = new System.Drawing.Point(80, 0);
			this.statusLbl.Name = "statusLbl";
			this.statusLbl.Size = new System.Drawing.Size(70, 12);
			this.statusLbl.TabIndex = 0;
			this.statusLbl.Text = "<status>";
			this.statusLbl.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// inviteBtn
			// 
			this.inviteBtn.BackColor = System.Drawing.Color.Navy;
			this.inviteBtn.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.inviteBtn.Font = new System.Drawing.Font("Tahoma", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.inviteBtn.ForeColor = System.Drawing.Color.SkyBlue;
			this.inviteBtn.Location = new System.Drawing.Point(96, 120);
			this.inviteBtn.Name = "inviteBtn";
			this.inviteBtn.Size = new System.Drawing.Size(56, 30);
			this.inviteBtn.TabIndex = 2;
			this.inviteBtn.Text = "Invite to Place";
			this.inviteBtn.Click += new System.EventHandler(this.inviteBtn_Click);
			// 
			// messageLbl
			// 
			this.messageLbl.BackColor = System.Drawing.Color.SkyBlue;
			this.messageLbl.Font = new System.Drawing.Font("Tahoma", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.messageLbl.ForeColor = System.Drawing.Color.Black;
			this.messageLbl.Location = new System.Drawing.Point(0, 120);
			this.messageLbl.Name = "messageLbl";
			this.messageLbl.Size = new System.Drawing.Size(96, 30);
			this.messageLbl.TabIndex = 3;
			this.messageLbl.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// pictureBox
			// 
			this.pictureBox.Location = new System.Drawing.Point(0, 12);
			this.pictureBox.Name = "pictureBox";
			this.pictureBox.Size = new System.Drawing.Size(150, 108);
			this.pictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
			this.pictureBox.TabIndex = 3;
			this.pictureBox.TabStop = false;
			// 
			// pictureLbl
			// 
			this.pictureLbl.Font = new System.Drawing.Font("Tahoma", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.pictureLbl.Location = new System.Drawing.Point(16, 48);
			this.pictureLbl.Name = "pictureLbl";
			this.pictureLbl.Size = new System.Drawing.Size(112, 23);
			this.pictureLbl.TabIndex = 4;
			this.pictureLbl.Text = "No Picture Available";
			this.pictureLbl.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// nameLbl
			// 
			this.nameLbl.Location = new System.Drawing.Point(0, 0);
			this.nameLbl.Name = "nameLbl";
			this.nameLbl.Size = new System.Drawing.Size(80, 12);
			this.nameLbl.TabIndex = 5;
			this.nameLbl.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// alertBtn
			// 
			this.alertBtn.BackColor = System.Drawing.Color.Navy;
			this.alertBtn.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.alertBtn.Font = new System.Drawing.Font("Tahoma", 6.75F);
			this.alertBtn.ForeColor = System.Drawing.Color.SkyBlue;
			this.alertBtn.Location = new System.Drawing.Point(0, 120);
			this.alertBtn.Name = "alertBtn";
			this.alertBtn.Size = new System.Drawing.Size(56, 30);
			this.alertBtn.TabIndex = 1;
			this.alertBtn.Text = "Get My Attention";
			this.alertBtn.Click += new System.EventHandler(this.alertBtn_Click);
			// 
			// SlaveTransient
			// 
			this.BackColor = System.Drawing.Color.SkyBlue;
			this.Controls.Add(this.alertBtn);
			this.Controls.Add(this.nameLbl);
			this.Controls.Add(this.pictureLbl);
			this.Controls.Add(this.pictureBox);
			this.Controls.Add(this.messageLbl);
			this.Controls.Add(this.inviteBtn);
			this.Controls.Add(this.statusLbl);
			this.Name = "SlaveTransient";
			this.ResumeLayout(false);

		}
		#endregion

		private void presence_NimbusChanged(object sender, EventArgs e)
		{
			RefreshView();
		}
		
		private void presence_StatusChanged(object sender, EventArgs e)
		{
			// Below the status threshold the old text stays; RefreshView is what clears it.
			if (this.presence.Nimbus >= this.presence.StatusAwareness)
			{
				// We're close enough to see the presence's status.
				statusLbl.Text = this.presence.Status;
			}

			// Any status other than exactly "Online", empty included, counts as away and tints the
			// tile with the away colour.
			if (this.presence.Status != "Online")
			{
				// The user's status has changed to away.
				nameLbl.BackColor = this.presence.Colour.AwayColour;
				pictureLbl.BackColor = this.presence.Colour.AwayColour;
				pictureBox.BackColor = this.presence.Colour.AwayColour;
				statusLbl.BackColor = this.presence.Colour.AwayColour;
				messageLbl.BackColor = this.presence.Colour.AwayColour;
			}
			else if (this.presence.Status == "Online")
			{
				// The user's status has been restored to online.
				nameLbl.BackColor = this.presence.Colour.PresenceColour;
				pictureLbl.BackColor = this.presence.Colour.PresenceColour;
				pictureBox.BackColor = this.presence.Colour.PresenceColour;
				statusLbl.BackColor = this.presence.Colour.PresenceColour;
				messageLbl.BackColor = this.presence.Colour.PresenceColour;
			}
		}

		private void presence_MessageChanged(object sender, EventArgs e)
		{
			if (this.presence.Nimbus >= this.presence.MessageAwareness)
			{
				// We're close enough to see the presence's message.
				messageLbl.Text = this.presence.Message;
			}
		}
		
		private void presence_PictureChanged(object sender, EventArgs e)
		{
			// A static picture shows only between the picture and video thresholds; at or above
			// the video threshold the live image takes over.
			if (this.presence.Nimbus >= this.presence.PictureAwareness &&
				this.presence.Nimbus < this.presence.VideoAwareness)
			{
				pictureBox.Image = this.presence.GetPicture(pictureBox.Size);
			}
		}
		
		private void presence_ImageChanged(object sender, EventArgs e)
		{
			// Gated on VideoAwareness, while RefreshView picks video by VideoMode; the two
			// conditions can disagree.
			if (this.presence.Nimbus >= this.presence.VideoAwareness)
			{
				// We're close enough to see the video image.
				// First, kill the old one as we're about to overwrite it.
				Image oldImage = pictureBox.Image;
				pictureBox.Image = this.presence.GetImage(pictureBox.Size);
				if (oldImage != null)
				{
					oldImage.Dispose();
				}
			}
		}

		// The user would like to call the person's attention via his SideShow.
		private void alertBtn_Click(object sender, System.EventArgs e)
		{
			this.presence.SendAlert();
		}

		// The user would like to invite the person to his place in OWL.
		private void inviteBtn_Click(object sender, System.EventArgs e)
		{
			this.presence.ShowInvite();
		}

		private void presence_OwnerAwarenessChanged(object sender, EventArgs e)
		{
			UpdateOwnerAwareness();
		}

		// Update the state of the owner awareness bar based on the data found
		// in the parent PresenceItem.
		private void UpdateOwnerAwareness()
		{
			// Calculate the total width of the nameLbl and statusLbl labels as a single line.
			int totalWidth = this.nameLbl.Width + this.statusLbl.Width;

			// Calculate how wide the owner awareness bar should be in pixels.
			int width = (int)(((float)this.presence.OwnerAwareness / 100) * totalWidth);

			// If the owner awareness is extending past the nameLbl, we need to use the secondary setup.
			if (width > this.nameLbl.Width)
			{
				// Extend the owner awareness nameLbl all the way across.
				this.ownerAwarenessNmLbl.Width = this.nameLbl.Width;

				// Extend the owner awareness statusLbl based on what remains.
				this.ownerAwarenessStLbl.Visible = true;
				// Always greater than zero here, and no wider than the status label while
				// OwnerAwareness stays at or below 100.
				this.ownerAwarenessStLbl.Width = width - this.nameLbl.Width;
			}
			else
			{
				// Hide the owner awareness statusLbl as it's not needed in this setup.
				this.ownerAwarenessStLbl.Visible = false;

				// Extend the owner awareness nameLbl based on what we know.
				this.ownerAwarenessNmLbl.Width = width;
			}

			// Always bring both owner awareness bars to the front at the end of this method.
			this.ownerAwarenessNmLbl.BringToFront();
			this.ownerAwarenessStLbl.BringToFront();
		}
	}
}
