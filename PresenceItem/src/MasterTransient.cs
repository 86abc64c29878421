/*
 * Lets the owner edit their own presence: a status list, a message box committed with Enter, and a
 * picture chosen from a file. Each edit is written to the PresenceItem and is also logged when
 * either logging flag is set. The item's change events then flow back to redraw the controls, so
 * the display follows the stored state. The picture area shows the live camera snapshot while the
 * camera is available and in video mode, and the stored picture otherwise.
 */
namespace PresenceItem
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;

	/// <summary>
	/// The owner's own transient: where the owner sets status, message and picture.
	/// </summary>
	public class MasterTransient : UserControl
	{
		private Label nameLbl;
		private ComboBox statusBox;
		private PictureBox pictureBox;
		private TextBox messageBox;
		private Button pictureBtn;
		private System.ComponentModel.Container components = null;

		// The parent PresenceItem.
		private PresenceItem presence;

		public MasterTransient(PresenceItem presence)
		{
			this.presence = presence;
			InitializeComponent();

			// Colour the picture button based on the owner's assigned colour.
			this.pictureBtn.BackColor = this.presence.Colour.DarkColour;
			this.pictureBtn.ForeColor = this.presence.Colour.BaseColour;
			this.BackColor = this.presence.Colour.PresenceColour;

			nameLbl.Text = this.presence.OwnerName;
			messageBox.Text = this.presence.Message;
			ShowPicture();

			// Hook up to state change events.
			this.presence.StatusChanged += new EventHandler(presence_StatusChanged);
			this.presence.MessageChanged += new EventHandler(presence_MessageChanged);
			this.presence.PictureChanged += new EventHandler(presence_PictureChanged);
			// ImageChanged shares the picture handler, so each new camera snapshot redraws the
			// picture area through ShowPicture.
			this.presence.ImageChanged += new EventHandler(presence_PictureChanged);

			// Called once by hand so that the status box and the tints match the current status
			// before any StatusChanged event arrives.
			presence_StatusChanged(this.presence, new EventArgs());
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
			this.presence.StatusChanged -= new EventHandler(presence_StatusChanged);
			this.presence.MessageChanged -= new EventHandler(presence_MessageChanged);
			this.presence.PictureChanged -= new EventHandler(presence_PictureChanged);
			this.presence.ImageChanged -= new EventHandler(presence_PictureChanged);

			base.Dispose( disposing );
		}

		#region Component Designer generated code
		private void InitializeComponent()
		{
			this.nameLbl = new System.Windows.Forms.Label();
			this.statusBox = new System.Windows.Forms.ComboBox();
			this.pictureBox = new System.Windows.Forms.PictureBox();
			this.messageBox = new System.Windows.Forms.TextBox();
			this.pictureBtn = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// nameLbl
			// 
			this.nameLbl.Font = new System.Drawing.Font("Tahoma", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.nameLbl.Location = new System.Drawing.Point(0, 0);
			this.nameLbl.Name = "nameLbl";
			this.nameLbl.Size = new System.Drawing.Size(80, 12);
			this.nameLbl.TabIndex = 0;
			this.nameLbl.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// statusBox
			// 
			this.statusBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.statusBox.Font = new System.Drawing.Font("Tahoma", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.statusBox.Items.AddRange(new object[] {"Online", "Away", "Busy", "On the Phone"});
			this.statusBox.Location = new System.Drawing.Point(80, 0);
			this.statusBox.Name = "statusBox";
			this.statusBox.Size = new System.Drawing.Size(70, 12);
			this.statusBox.TabIndex = 1;
			this.statusBox.SelectedIndexChanged += new System.EventHandler(this.statusBox_SelectedIndexChanged);
			// 
			// pictureBox
			// 
			this.pictureBox.Location = new System.Drawing.Point(0, 12);
			this.pictureBox.Name = "pictureBox";
			this.pictureBox.Size = new System.Drawing.Size(150, 108);
			this.pictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
			this.pictureBox.TabIndex = 4;
			this.pictureBox.TabStop = false;
			// 
			// messageBox
			// 
			this.messageBox.Font = new System.Drawing.Font("Tahoma", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.messageBox.Location = new System.Drawing.Point(0, 120);
			this.messageBox.Multiline = true;
			this.messageBox.Name = "messageBox";
			this.messageBox.Size = new System.Drawing.Size(96, 30);
			this.messageBox.TabIndex = 2;
			this.messageBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.messageBox_KeyDown);
			// 
			// pictureBtn
			// 
			this.pictureBtn.BackColor = System.Drawing.Color.Navy;
			this.pictureBtn.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.pictureBtn.Font = new System.Drawing.Font("Tahoma", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.pictureBtn.ForeColor = System.Drawing.Color.SkyBlue;
			this.pictureBtn.Location = new System.Drawing.Point(96, 120);
			this.pictureBtn.Name = "pictureBtn";
			this.pictureBtn.Size = new System.Drawing.Size(56, 30);
			this.pictureBtn.TabIndex = 3;
			this.pictureBtn.Text = "Change Picture";
			this.pictureBtn.Click += new System.EventHandler(this.pictureBtn_Click);
			// 
			// MasterTransient
			// 
			this.BackColor = System.Drawing.Color.SkyBlue;
			this.Controls.Add(this.pictureBtn);
			this.Controls.Add(this.messageBox);
			this.Controls.Add(this.statusBox);
			this.Controls.Add(this.nameLbl);
			this.Controls.Add(this.pictureBox);
			this.Name = "MasterTransient";
			this.ResumeLayout(false);

		}
		#endregion

		// Shows the live snapshot while the camera runs, the picture otherwise.
		private void ShowPicture()
		{
			// The previous image is disposed only after the new one is in place, so the box never
			// paints a disposed image.
			Image oldImage = pictureBox.Image;
			if (this.presence.CameraAvailable && this.presence.VideoMode)
			{
				pictureBox.Image = this.presence.GetImage(pictureBox.Size);
			}
			else
			{
				pictureBox.Image = this.presence.GetPicture(pictureBox.Size);
			}
			if (oldImage != null)
			{
				oldImage.Dispose();
			}
		}

		private void presence_StatusChanged(object sender, EventArgs e)
		{
			// Setting the box to the stored status raises no write, as the handler below sees no
			// change.
			statusBox.SelectedItem = this.presence.Status;

			// As on the tiles, any status other than "Online" tints with the away colour.
			if (this.presence.Status != "Online")
			{
				nameLbl.BackColor = this.presence.Colour.AwayColour;
				pictureBox.BackColor = this.presence.Colour.AwayColour;
			}
			else
			{
				nameLbl.BackColor = this.presence.Colour.PresenceColour;
				pictureBox.BackColor = this.presence.Colour.PresenceColour;
			}
		}

		private void presence_MessageChanged(object sender, EventArgs e)
		{
			messageBox.Text = this.presence.Message;
		}

		private void presence_PictureChanged(object sender, EventArgs e)
		{
			ShowPicture();
		}

		// The owner picks a status from the list.
		private void statusBox_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			string status = statusBox.SelectedItem as string;
			// Skipping an unchanged status stops the echo, where presence_StatusChanged sets
			// SelectedItem, from becoming a second write and a second log entry.
			if (status != null && status != this.presence.Status)
			{
				this.presence.Status = status;

				if ((this.presence.isEventQuestions) || (this.presence.isLogSD))
				{
					this.presence.logStatusChange(status);
				}
			}
		}

		// Enter sets the typed message.
		private void messageBox_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Enter)
			{
				// SuppressKeyPress keeps Enter from adding a line break to the multiline box, so
				// the stored message is the text as typed.
				e.SuppressKeyPress = true;
				this.presence.Message = messageBox.Text;

				if ((this.presence.isEventQuestions) || (this.presence.isLogSD))
				{
					this.presence.logMessageChange(messageBox.Text);
				}
			}
		}

		// The owner picks a picture file.
		private void pictureBtn_Click(object sender, System.EventArgs e)
		{
			OpenFileDialog dialog = new OpenFileDialog();
			dialog.Filter = "Pictures (*.jpg;*.gif;*.bmp;*.png)|*.jpg;*.jpeg;*.gif;*.bmp;*.png";
			if (dialog.ShowDialog() == DialogResult.OK)
			{
				this.presence.SetPicture(dialog.FileName);

				if ((this.presence.isEventQuestions) || (this.presence.isLogSD))
				{
					this.presence.logPictureChange(dialog.FileName);
				}
			}
			// The dialog is disposed whether or not a file was chosen.
			dialog.Dispose();
		}
	}
}
