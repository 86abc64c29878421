namespace DesktopItem {
	using System;
	using System.Drawing;
	using System.Windows.Forms;

	/// <summary>
	/// A viewer's window: the big image of the owner's screen, zoomed from fitting the canvas
	/// towards full size as far as the owner allows, when it was last updated, and the way to ask
	/// for remote pointing.
	/// </summary>
	public class SlaveSeparate : Form {
		private Panel canvas;
		private PictureBox pictureBox;
		private Label zoomLbl;
		private TrackBar zoomTb;
		private Label updatedLbl;
		private Button pointBtn;
		private Desktop desktop;

		public SlaveSeparate( Desktop desktop ) {
			InitializeComponent();
			this.desktop = desktop;

			Text = "Screen Sharing - " + desktop.OwnerName + " (" + desktop.PlaceName + ")";
			BackColor = desktop.Colour.BaseColour;
			pointBtn.ForeColor = desktop.Colour.BaseColour;
			pointBtn.BackColor = desktop.Colour.DarkColour;
			zoomTb.Maximum = desktop.MaxZoomLevelPercent;
			zoomTb.Value = Math.Min( desktop.ZoomLevelPercent, zoomTb.Maximum );

			// The owner publishes the big image while someone asks for it; closing this window
			// releases the request (Desktop.separate_Closed).
			this.desktop.RequestBigImage();
			SetImage();
			this.desktop.ImageChanged += new EventHandler( desktop_ImageChanged );
			this.zoomTb.ValueChanged += new EventHandler( zoomTb_ValueChanged );
		}

		protected override void Dispose( bool disposing ) {
			if ( disposing )
				this.desktop.ImageChanged -= new EventHandler( desktop_ImageChanged );
			base.Dispose( disposing );
		}

		private void InitializeComponent() {
			this.canvas = new Panel();
			this.pictureBox = new PictureBox();
			this.zoomLbl = new Label();
			this.zoomTb = new TrackBar();
			this.updatedLbl = new Label();
			this.pointBtn = new Button();
			this.canvas.SuspendLayout();
			this.SuspendLayout();
			// 
			// canvas
			// 
			this.canvas.AutoScroll = true;
			this.canvas.BackColor = Color.Black;
			this.canvas.Controls.Add( this.pictureBox );
			this.canvas.Location = new Point( 8, 8 );
			this.canvas.Name = "canvas";
			this.canvas.Size = Desktop.SEPARATE_CANVAS_SIZE;
			this.canvas.TabIndex = 0;
			// 
			// pictureBox
			// 
			this.pictureBox.Location = new Point( 0, 0 );
			this.pictureBox.Name = "pictureBox";
			this.pictureBox.SizeMode = PictureBoxSizeMode.CenterImage;
			this.pictureBox.TabIndex = 0;
			this.pictureBox.TabStop = false;
			// 
			// zoomLbl
			// 
			this.zoomLbl.Location = new Point( 8, 318 );
			this.zoomLbl.Name = "zoomLbl";
			this.zoomLbl.Size = new Size( 40, 16 );
			this.zoomLbl.TabIndex = 1;
			this.zoomLbl.Text = "Zoom";
			// 
			// zoomTb
			// 
			this.zoomTb.AutoSize = false;
			this.zoomTb.LargeChange = 10;
			this.zoomTb.Location = new Point( 48, 312 );
			this.zoomTb.Name = "zoomTb";
			this.zoomTb.Size = new Size( 344, 32 );
			this.zoomTb.TabIndex = 2;
			this.zoomTb.TickFrequency = 10;
			// 
			// updatedLbl
			// 
			this.updatedLbl.Location = new Point( 8, 352 );
			this.updatedLbl.Name = "updatedLbl";
			this.updatedLbl.Size = new Size( 240, 16 );
			this.updatedLbl.TabIndex = 3;
			this.updatedLbl.Text = "Last Updated:";
			// 
			// pointBtn
			// 
			this.pointBtn.Location = new Point( 256, 346 );
			this.pointBtn.Name = "pointBtn";
			this.pointBtn.Size = new Size( 136, 24 );
			this.pointBtn.TabIndex = 4;
			this.pointBtn.Text = "Remote Pointing";
			this.pointBtn.Click += new EventHandler( this.pointBtn_Click );
			// 
			// SlaveSeparate
			// 
			this.ClientSize = new Size( 400, 376 );
			this.Controls.Add( this.canvas );
			this.Controls.Add( this.zoomLbl );
			this.Controls.Add( this.zoomTb );
			this.Controls.Add( this.updatedLbl );
			this.Controls.Add( this.pointBtn );
			this.FormBorderStyle = FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.Name = "SlaveSeparate";
			this.Text = "Screen Sharing";
			this.canvas.ResumeLayout( false );
			this.ResumeLayout( false );
		}

		public void SetMaxZoomPercent( int percent ) {
			// A lower maximum pulls the zoom down with it, which shows the image anew.
			zoomTb.Maximum = percent;
		}

		/// <summary>
		/// Shows the big image at the zoom: 0 fits the canvas, 100 is full size.
		/// </summary>
		private void SetImage() {
			Size big = desktop.GetBigImageSize();
			float fit = Math.Min( (float)canvas.Width / big.Width, (float)canvas.Height / big.Height );
			float scale = fit + ( 1f - fit ) * desktop.ZoomLevelPercent / 100f;
			Size size = new Size( Math.Max( 1, (int)( big.Width * scale ) ), Math.Max( 1, (int)( big.Height * scale ) ) );

			Image old = pictureBox.Image;
			pictureBox.Size = size;
			pictureBox.Image = desktop.GetBigImage( size );
			if ( old != null )
				old.Dispose();
			updatedLbl.Text = "Last Updated: " + desktop.GetLastUpdated();
		}

		private void desktop_ImageChanged( object sender, EventArgs e ) {
			SetImage();
		}

		private void zoomTb_ValueChanged( object sender, EventArgs e ) {
			desktop.ZoomLevelPercent = zoomTb.Value;
			SetImage();
		}

		private void pointBtn_Click( object sender, EventArgs e ) {
			desktop.StartRemotePointing();
		}
	}
}
