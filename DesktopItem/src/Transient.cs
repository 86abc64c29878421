/*
 * Shows the preview of a Desktop owner's screen: the owner's name, the image description, a
 * snapshot sized to the picture box, and when it was last updated. The preview refreshes on every
 * ImageChanged. Viewers also get a button that starts remote pointing, and the owner's copy hides
 * it.
 */
namespace DesktopItem {
	using System;
	using System.Drawing;
	using System.Windows.Forms;

	/// <summary>
	/// The item's hover control: whose screen it is, what is shared, a preview and when it was
	/// last updated; a viewer can ask from here to point at the owner's screen.
	/// </summary>
	public class Transient : UserControl {
		private Label ownerLbl;
		private Label descLbl;
		private PictureBox pictureBox;
		private Label updatedLbl;
		private Button pointBtn;
		private Desktop desktop;

		public Transient( Desktop desktop ) {
			InitializeComponent();
			this.desktop = desktop;
			BackColor = desktop.Colour.BaseColour;
			pointBtn.ForeColor = desktop.Colour.BaseColour;
			pointBtn.BackColor = desktop.Colour.DarkColour;
			ownerLbl.Text = desktop.OwnerName + "'s Screen";
			// Only viewers point at a screen; the owner's transient ends above the button.
			if ( desktop.IsMaster() ) {
				pointBtn.Visible = false;
				// The button sits at 164, so the owner's control shrinks from 192 to 164 high and
				// the hidden button's space is cut off.
				Height = pointBtn.Top;
			}
			SetImage();
			this.desktop.ImageChanged += new EventHandler( desktop_ImageChanged );
		}

		protected override void Dispose( bool disposing ) {
			if ( disposing )
				this.desktop.ImageChanged -= new EventHandler( desktop_ImageChanged );
			base.Dispose( disposing );
		}

		private void InitializeComponent() {
			this.ownerLbl = new Label();
			this.descLbl = new Label();
			this.pictureBox = new PictureBox();
			this.updatedLbl = new Label();
			this.pointBtn = new Button();
			this.SuspendLayout();
			// 
			// ownerLbl
			// 
			this.ownerLbl.Font = new Font( "Tahoma", 8.25F, FontStyle.Bold );
			this.ownerLbl.Location = new Point( 4, 4 );
			this.ownerLbl.Name = "ownerLbl";
			this.ownerLbl.Size = new Size( 132, 14 );
			this.ownerLbl.TabIndex = 0;
			// 
			// descLbl
			// 
			this.descLbl.Font = new Font( "Tahoma", 6.75F );
			this.descLbl.Location = new Point( 4, 18 );
			this.descLbl.Name = "descLbl";
			this.descLbl.Size = new Size( 132, 14 );
			this.descLbl.TabIndex = 1;
			// 
			// pictureBox
			// 
			this.pictureBox.BackColor = Color.Black;
			this.pictureBox.Location = new Point( 4, 34 );
			this.pictureBox.Name = "pictureBox";
			this.pictureBox.Size = new Size( 132, 100 );
			this.pictureBox.SizeMode = PictureBoxSizeMode.CenterImage;
			this.pictureBox.TabIndex = 2;
			this.pictureBox.TabStop = false;
			// 
			// updatedLbl
			// 
			this.updatedLbl.Font = new Font( "Tahoma", 6.75F );
			this.updatedLbl.Location = new Point( 4, 136 );
			this.updatedLbl.Name = "updatedLbl";
			this.updatedLbl.Size = new Size( 132, 26 );
			this.updatedLbl.TabIndex = 3;
			// 
			// pointBtn
			// 
			this.pointBtn.Location = new Point( 4, 164 );
			this.pointBtn.Name = "pointBtn";
			this.pointBtn.Size = new Size( 132, 24 );
			this.pointBtn.TabIndex = 4;
			this.pointBtn.Text = "Remote Pointing";
			this.pointBtn.Click += new EventHandler( this.pointBtn_Click );
			// 
			// Transient
			// 
			this.Controls.Add( this.pointBtn );
			this.Controls.Add( this.updatedLbl );
			this.Controls.Add( this.pictureBox );
			this.Controls.Add( this.descLbl );
			this.Controls.Add( this.ownerLbl );
			this.Name = "Transient";
			this.Size = new Size( 140, 192 );
			this.ResumeLayout( false );
		}

		private void SetImage() {
			descLbl.Text = desktop.ImageDescription;
			updatedLbl.Text = "Last Updated:\n" + desktop.GetLastUpdated();
			// The old image is disposed only after the box holds the new one, so the box never
			// paints a disposed image.
			Image old = pictureBox.Image;
			pictureBox.Image = desktop.GetImage( pictureBox.Size );
			if ( old != null )
				old.Dispose();
		}

		private void desktop_ImageChanged( object sender, EventArgs e ) {
			SetImage();
		}

		private void pointBtn_Click( object sender, EventArgs e ) {
			desktop.StartRemotePointing();
		}
	}
}
