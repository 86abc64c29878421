/*
 * Shows a viewer a full window on another person's presence: their name, status, message and
 * picture, with each part shown only while the owner's nimbus is at least that part's awareness
 * level. Their big video sits beside it. Nimbus, status, message and picture events redraw the
 * left side, while big-image and allow-big-video events redraw the video panel. The constructor
 * asks the PresenceItem for the big video once its handlers are in place.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PresenceItem
{
	/// <summary>
	/// The full window on someone else's presence: what their nimbus lets through, and their big
	/// video while they allow it. Closing it gives back the request through separate_Closed.
	/// </summary>
	public class SlavePresenceFull : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label nameLbl;
		private System.Windows.Forms.Label statusLbl;
		private System.Windows.Forms.PictureBox pictureBox;
		private System.Windows.Forms.Label messageLbl;
		private System.Windows.Forms.Panel bigVideoPanel;
		private System.Windows.Forms.PictureBox bigVideoPictureBox;
		private System.Windows.Forms.Label noVideoLbl;
		private System.ComponentModel.Container components = null;

		private PresenceItem presence;

		public SlavePresenceFull(PresenceItem presence)
		{
			InitializeComponent();
			this.presence = presence;

			this.BackColor = this.presence.Colour.BaseColour;
			this.Text = this.presence.OwnerName + " (" + this.presence.PlaceName + ")";
			this.nameLbl.Text = this.presence.OwnerName;
			this.noVideoLbl.Text = this.presence.OwnerName + " has chosen not to make the large video available.";

			this.RefreshView();
			this.SetLargeVideo();

			this.presence.NimbusChanged += new EventHandler(presence_Changed);
			this.presence.StatusChanged += new EventHandler(presence_Changed);
			this.presence.MessageChanged += new EventHandler(presence_Changed);
			this.presence.PictureChanged += new EventHandler(presence_Changed);
			this.presence.BigImageChanged += new EventHandler(presence_BigImageChanged);
			this.presence.AllowBigVideoChanged += new EventHandler(presence_BigImageChanged);

			// Requested only after the handlers above are attached, so any BigImageChanged that
			// follows is caught.
			this.presence.RequestBigVideo();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}

			// Equal delegates remove the handlers attached in the constructor, so the PresenceItem
			// stops calling this form.
			this.presence.NimbusChanged -= new EventHandler(presence_Changed);
			this.presence.StatusChanged -= new EventHandler(presence_Changed);
			this.presence.MessageChanged -= new EventHandler(presence_Changed);
			this.presence.PictureChanged -= new EventHandler(presence_Changed);
			this.presence.BigImageChanged -= new EventHandler(presence_BigImageChanged);
			this.presence.AllowBigVideoChanged -= new EventHandler(presence_BigImageChanged);

			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			this.nameLbl = new System.Windows.Forms.Label();
			this.statusLbl = new System.Windows.Forms.Label();
			this.pictureBox = new System.Windows.Forms.PictureBox();
			this.messageLbl = new System.Windows.Forms.Label();
			this.bigVideoPanel = new System.Windows.Forms.Panel();
			this.bigVideoPictureBox = new System.Windows.Forms.PictureBox();
			this.noVideoLbl = new System.Windows.Forms.Label();
			this.bigVideoPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// nameLbl
			// 
			this.nameLbl.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.nameLbl.Location = new System.Drawing.Point(8, 8);
			this.nameLbl.Name = "nameLbl";
			this.nameLbl.Size = new System.Drawing.Size(152, 16);
			this.nameLbl.TabIndex = 0;
			// 
			// statusLbl
			// 
			this.statusLbl.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.statusLbl.Location = new System.Drawing.Point(8, 24);
			this.statusLbl.Name = "statusLbl";
			this.statusLbl.Size = new System.Drawing.Size(152, 16);
			this.statusLbl.TabIndex = 1;
			// 
			// pictureBox
			// 
			this.pictureBox.Location = new System.Drawing.Point(8, 44);
			this.pictureBox.Name = "pictureBox";
			this.pictureBox.Size = new System.Drawing.Size(152, 132);
			this.pictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
			this.pictureBox.TabIndex = 2;
			this.pictureBox.TabStop = false;
			// 
			// messageLbl
			// 
			this.messageLbl.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.messageLbl.Location = new System.Drawing.Point(8, 180);
			this.messageLbl.Name = "messageLbl";
			this.messageLbl.Size = new System.Drawing.Size(152, 40);
			this.messageLbl.TabIndex = 3;
			this.messageLbl.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// bigVideoPanel
			// 
			this.bigVideoPanel.Controls.Add(this.noVideoLbl);
			this.bigVideoPanel.Controls.Add(this.bigVideoPictureBox);
			this.bigVideoPanel.Dock = System.Windows.Forms.DockStyle.Right;
			this.bigVideoPanel.Location = new System.Drawing.Point(168, 0);
			this.bigVideoPanel.Name = "bigVideoPanel";
			this.bigVideoPanel.Size = new System.Drawing.Size(208, 228);
			this.bigVideoPanel.TabIndex = 4;
			// 
			// bigVideoPictureBox
			// 
			this.bigVideoPictureBox.Dock = System.Windows.Forms.DockStyle.Top;
			this.bigVideoPictureBox.Location = new System.Drawing.Point(0, 0);
			this.bigVideoPictureBox.Name = "bigVideoPictureBox";
			this.bigVideoPictureBox.Size = new System.Drawing.Size(208, 208);
			this.bigVideoPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
			this.bigVideoPictureBox.TabIndex = 0;
			this.bigVideoPictureBox.TabStop = false;
			// 
			// noVideoLbl
			// 
			this.noVideoLbl.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.noVideoLbl.Location = new System.Drawing.Point(48, 48);
			this.noVideoLbl.Name = "noVideoLbl";
			this.noVideoLbl.Size = new System.Drawing.Size(120, 64);
			this.noVideoLbl.TabIndex = 1;
			this.noVideoLbl.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// SlavePresenceFull
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.Color.CadetBlue;
			this.ClientSize = new System.Drawing.Size(376, 228);
			this.Controls.Add(this.messageLbl);
			this.Controls.Add(this.pictureBox);
			this.Controls.Add(this.statusLbl);
			this.Controls.Add(this.nameLbl);
			this.Controls.Add(this.bigVideoPanel);
			this.ForeColor = System.Drawing.Color.Black;
			this.Name = "SlavePresenceFull";
			this.Text = "PresenceFull";
			this.bigVideoPanel.ResumeLayout(false);
			this.ResumeLayout(false);
		}

		/// <summary>
		/// Shows each part only while the owner's nimbus reaches its level, in the colour of their
		/// status, as the transient does.
		/// </summary>
		private void RefreshView()
		{
			int nimbus = this.presence.Nimbus;
			// Example: with nimbus 2, StatusAwareness 1 and MessageAwareness 3, the status shows
			// and the message label is blank.
			this.statusLbl.Text = (nimbus >= this.presence.StatusAwareness) ? this.presence.Status : string.Empty;
			this.messageLbl.Text = (nimbus >= this.presence.MessageAwareness) ? this.presence.Message : string.Empty;

			Image oldImage = this.pictureBox.Image;
			// Below PictureAwareness the box is cleared to null, and the old image is still
			// disposed below.
			this.pictureBox.Image = (nimbus >= this.presence.PictureAwareness) ? this.presence.GetPicture(this.pictureBox.Size) : null;
			if (oldImage != null)
				oldImage.Dispose();

			// Any status other than exactly "Online" takes the away colour.
			Color colour = (this.presence.Status == "Online") ? this.presence.Colour.PresenceColour : this.presence.Colour.AwayColour;
			this.nameLbl.BackColor = colour;
			this.statusLbl.BackColor = colour;
			this.pictureBox.BackColor = colour;
			this.messageLbl.BackColor = colour;
		}

		private void SetLargeVideo()
		{
			Image oldImage = this.bigVideoPictureBox.Image;
			if (this.presence.AllowBigVideo)
			{
				this.bigVideoPictureBox.Image = this.presence.GetBigImage(this.bigVideoPictureBox.Size);
				this.noVideoLbl.Visible = false;
			}
			else
			{
				this.bigVideoPictureBox.Image = null;
				this.noVideoLbl.Visible = true;
				// BringToFront lifts the notice above the picture box, which is docked to fill the
				// top 208 pixels of the panel.
				this.noVideoLbl.BringToFront();
			}
			// The old frame is disposed after the swap in both branches, including when the big
			// video is turned off.
			if (oldImage != null)
				oldImage.Dispose();
		}

		private void presence_Changed(object sender, System.EventArgs e)
		{
			this.RefreshView();
		}

		private void presence_BigImageChanged(object sender, System.EventArgs e)
		{
			this.SetLargeVideo();
		}
	}
}
