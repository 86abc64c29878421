namespace DesktopItem {
	using System;
	using System.Drawing;
	using System.Windows.Forms;

	/// <summary>
	/// The item's tile: the shared screen's thumbnail under the owner's name, framed by a border
	/// while an automatic update is near (yellow) or someone views the big image (red), or an error
	/// message in place of the thumbnail.
	/// </summary>
	public class Tile : UserControl {
		private Label nameLbl;
		private PictureBox pictureBox;
		private Label errorLbl;
		private Desktop desktop;
		private int focus;
		private bool borderVisible;
		private Color borderColor;

		public Tile( Desktop desktop ) {
			InitializeComponent();
			this.desktop = desktop;
			this.focus = 100;
			this.borderColor = Color.Yellow;
			this.nameLbl.Text = desktop.OwnerName;
			BackColor = desktop.Colour.BaseColour;
			ShowIdleStatus();
			SetImage();
			this.desktop.ImageChanged += new EventHandler( desktop_ImageChanged );
			this.desktop.IdleStatusChanged += new EventHandler( desktop_IdleStatusChanged );
		}

		protected override void Dispose( bool disposing ) {
			if ( disposing ) {
				this.desktop.ImageChanged -= new EventHandler( desktop_ImageChanged );
				this.desktop.IdleStatusChanged -= new EventHandler( desktop_IdleStatusChanged );
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent() {
			this.nameLbl = new Label();
			this.pictureBox = new PictureBox();
			this.errorLbl = new Label();
			this.SuspendLayout();
			// 
			// nameLbl
			// 
			this.nameLbl.Dock = DockStyle.Top;
			this.nameLbl.Font = new Font( "Tahoma", 6.75F );
			this.nameLbl.Height = 12;
			this.nameLbl.Name = "nameLbl";
			this.nameLbl.TabIndex = 0;
			this.nameLbl.TextAlign = ContentAlignment.MiddleLeft;
			// 
			// pictureBox
			// 
			this.pictureBox.BackColor = Color.Black;
			this.pictureBox.Dock = DockStyle.Fill;
			this.pictureBox.Name = "pictureBox";
			this.pictureBox.SizeMode = PictureBoxSizeMode.CenterImage;
			this.pictureBox.TabIndex = 1;
			this.pictureBox.TabStop = false;
			this.pictureBox.SizeChanged += new EventHandler( this.pictureBox_SizeChanged );
			// 
			// errorLbl
			// 
			this.errorLbl.Dock = DockStyle.Fill;
			this.errorLbl.Font = new Font( "Tahoma", 6.75F );
			this.errorLbl.Name = "errorLbl";
			this.errorLbl.TabIndex = 2;
			this.errorLbl.TextAlign = ContentAlignment.MiddleCenter;
			this.errorLbl.Visible = false;
			// 
			// Tile
			// 
			this.Controls.Add( this.errorLbl );
			this.Controls.Add( this.pictureBox );
			this.Controls.Add( this.nameLbl );
			this.Name = "Tile";
			this.Size = new Size( 150, 100 );
			this.ResumeLayout( false );
		}

		/// <summary>
		/// Gets or sets the focus the user gives the item: the tile's height in pixels.
		/// </summary>
		public int UserFocus {
			get { return focus; }
			set {
				focus = value;
				Height = focus;
			}
		}

		/// <summary>
		/// Gets or sets whether the coloured border shows around the thumbnail.
		/// </summary>
		public bool BorderVisible {
			get { return borderVisible; }
			set {
				borderVisible = value;
				Padding = new Padding( value ? 3 : 0 );
				BackColor = value ? borderColor : desktop.Colour.BaseColour;
			}
		}

		public Color BorderColor {
			get { return borderColor; }
			set {
				borderColor = value;
				if ( borderVisible )
					BackColor = value;
			}
		}

		public void SetErrorMsg( string msg, Color colour ) {
			errorLbl.Text = msg;
			errorLbl.BackColor = colour;
		}

		/// <summary>
		/// Gets or sets whether the error message shows in place of the thumbnail.
		/// </summary>
		public bool ShowErrorMsg {
			get { return errorLbl.Visible; }
			set {
				errorLbl.Visible = value;
				pictureBox.Visible = !value;
			}
		}

		private void SetImage() {
			Image old = pictureBox.Image;
			pictureBox.Image = desktop.GetImage( pictureBox.Size );
			if ( old != null )
				old.Dispose();
		}

		// The owner's name turns to the away colour while the owner's input is idle.
		private void ShowIdleStatus() {
			nameLbl.BackColor = desktop.IdleStatus ? desktop.Colour.AwayColour : desktop.Colour.PresenceColour;
		}

		private void desktop_ImageChanged( object sender, EventArgs e ) {
			SetImage();
		}

		private void desktop_IdleStatusChanged( object sender, EventArgs e ) {
			ShowIdleStatus();
		}

		private void pictureBox_SizeChanged( object sender, EventArgs e ) {
			if ( desktop != null && pictureBox.Width > 0 && pictureBox.Height > 0 )
				SetImage();
		}
	}
}
