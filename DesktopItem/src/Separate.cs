/*
 * Lets the owner watch and change how their screen is shared, writing each setting straight into
 * the Desktop it is built with. The constructor fills the controls from that Desktop under
 * settingUp, so their change handlers do not write the values back. It then subscribes to
 * ImageChanged to refresh the preview and starts a half-second timer. The timer enables the stop
 * button only while remote activity occurs, and it completes a window choice begun with the Window
 * radio button. Dispose frees the timer and unsubscribes.
 */
namespace DesktopItem {
	using System;
	using System.Drawing;
	using System.Windows.Forms;
	using Collabrary;

	/// <summary>
	/// The owner's window: a preview of what is shared and the settings: what to capture, updating
	/// now or automatically, how far viewers may zoom, distortion and clarity, and stopping a
	/// viewer's remote pointing.
	/// </summary>
	public class Separate : Form {
		private PictureBox previewBox;
		private Label updatedLbl;
		private GroupBox captureGrp;
		private RadioButton regionRb;
		private RadioButton windowRb;
		private RadioButton activeRb;
		private Label windowLbl;
		private CheckBox autoUpdateCb;
		private NumericUpDown updateRateNud;
		private Label rateLbl;
		private Button updateBtn;
		private Label zoomLbl;
		private NumericUpDown maxZoomNud;
		private Label distortLbl;
		private ComboBox distortCb;
		private Label clarityLbl;
		private TrackBar clarityTb;
		private Button stopBtn;
		private Timer timer;
		private Desktop desktop;
		// Set while the controls are filled from the desktop, so their change handlers do nothing.
		private bool settingUp;
		// Set after Window is chosen, until another window than this one becomes active.
		private bool choosingWindow;

		// In the order of PhotoDistortStyleToInt, which gives 0 for none.
		private static readonly PhotoDistortStyle[] STYLES = { PhotoDistortStyle.Square, PhotoDistortStyle.Vertical, PhotoDistortStyle.Horizontal, PhotoDistortStyle.Circle };

		public Separate( Desktop desktop ) {
			InitializeComponent();
			this.desktop = desktop;

			Text = "Screen Sharing - " + desktop.OwnerName + " (" + desktop.PlaceName + ")";
			BackColor = desktop.Colour.BaseColour;
			updateBtn.ForeColor = stopBtn.ForeColor = desktop.Colour.BaseColour;
			updateBtn.BackColor = stopBtn.BackColor = desktop.Colour.DarkColour;

			settingUp = true;
			regionRb.Checked = desktop.CapturingMethod == CaptureMethod.Region;
			windowRb.Checked = desktop.CapturingMethod == CaptureMethod.Window;
			activeRb.Checked = desktop.CapturingMethod == CaptureMethod.ActiveWindow;
			if ( windowRb.Checked )
				windowLbl.Text = desktop.SelectedWindowTitle;
			autoUpdateCb.Checked = desktop.AutoUpdate;
			SetUpdateRate( desktop.UpdateRate );
			SetMaxZoomPercent( desktop.MaxZoomLevelPercent );
			distortCb.SelectedIndex = desktop.PhotoDistortStyleToInt();
			// For a Clarity below 0 the slider rests at 50; otherwise a Clarity of 0.35 shows as
			// 35.
			clarityTb.Value = desktop.Clarity < 0 ? 50 : (int)( desktop.Clarity * 100 );
			clarityTb.Enabled = distortCb.SelectedIndex > 0;
			settingUp = false;

			ShowPreview();
			this.desktop.ImageChanged += new EventHandler( desktop_ImageChanged );
			timer.Start();
		}

		protected override void Dispose( bool disposing ) {
			if ( disposing ) {
				timer.Dispose();
				this.desktop.ImageChanged -= new EventHandler( desktop_ImageChanged );
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent() {
			this.previewBox = new PictureBox();
			this.updatedLbl = new Label();
			this.captureGrp = new GroupBox();
			this.regionRb = new RadioButton();
			this.windowRb = new RadioButton();
			this.activeRb = new RadioButton();
			this.windowLbl = new Label();
			this.autoUpdateCb = new CheckBox();
			this.updateRateNud = new NumericUpDown();
			this.rateLbl = new Label();
			this.updateBtn = new Button();
			this.zoomLbl = new Label();
			this.maxZoomNud = new NumericUpDown();
			this.distortLbl = new Label();
			this.distortCb = new ComboBox();
			this.clarityLbl = new Label();
			this.clarityTb = new TrackBar();
			this.stopBtn = new Button();
			this.timer = new Timer();
			this.captureGrp.SuspendLayout();
			this.SuspendLayout();
			// 
			// previewBox
			// 
			this.previewBox.BackColor = Color.Black;
			this.previewBox.Location = new Point( 8, 8 );
			this.previewBox.Name = "previewBox";
			this.previewBox.Size = Desktop.SEPARATE_CANVAS_SIZE;
			this.previewBox.SizeMode = PictureBoxSizeMode.CenterImage;
			this.previewBox.TabIndex = 0;
			this.previewBox.TabStop = false;
			// 
			// updatedLbl
			// 
			this.updatedLbl.Location = new Point( 8, 312 );
			this.updatedLbl.Name = "updatedLbl";
			this.updatedLbl.Size = new Size( 384, 16 );
			this.updatedLbl.TabIndex = 1;
			this.updatedLbl.Text = "Last Updated:";
			// 
			// captureGrp
			// 
			this.captureGrp.Controls.Add( this.regionRb );
			this.captureGrp.Controls.Add( this.windowRb );
			this.captureGrp.Controls.Add( this.activeRb );
			this.captureGrp.Controls.Add( this.windowLbl );
			this.captureGrp.Location = new Point( 400, 4 );
			this.captureGrp.Name = "captureGrp";
			this.captureGrp.Size = new Size( 212, 112 );
			this.captureGrp.TabIndex = 2;
			this.captureGrp.TabStop = false;
			this.captureGrp.Text = "Share";
			// 
			// regionRb
			// 
			this.regionRb.Location = new Point( 8, 16 );
			this.regionRb.Name = "regionRb";
			this.regionRb.Size = new Size( 196, 20 );
			this.regionRb.TabIndex = 0;
			this.regionRb.Text = "A region of the screen";
			this.regionRb.CheckedChanged += new EventHandler( this.captureRb_CheckedChanged );
			// 
			// windowRb
			// 
			this.windowRb.Location = new Point( 8, 36 );
			this.windowRb.Name = "windowRb";
			this.windowRb.Size = new Size( 196, 20 );
			this.windowRb.TabIndex = 1;
			this.windowRb.Text = "A window";
			this.windowRb.CheckedChanged += new EventHandler( this.captureRb_CheckedChanged );
			// 
			// windowLbl
			// 
			this.windowLbl.Location = new Point( 24, 56 );
			this.windowLbl.Name = "windowLbl";
			this.windowLbl.Size = new Size( 180, 28 );
			this.windowLbl.TabIndex = 2;
			// 
			// activeRb
			// 
			this.activeRb.Location = new Point( 8, 86 );
			this.activeRb.Name = "activeRb";
			this.activeRb.Size = new Size( 196, 20 );
			this.activeRb.TabIndex = 3;
			this.activeRb.Text = "The active window";
			this.activeRb.CheckedChanged += new EventHandler( this.captureRb_CheckedChanged );
			// 
			// autoUpdateCb
			// 
			this.autoUpdateCb.Location = new Point( 400, 122 );
			this.autoUpdateCb.Name = "autoUpdateCb";
			this.autoUpdateCb.Size = new Size( 212, 20 );
			this.autoUpdateCb.TabIndex = 3;
			this.autoUpdateCb.Text = "Update automatically every";
			this.autoUpdateCb.CheckedChanged += new EventHandler( this.autoUpdateCb_CheckedChanged );
			// 
			// updateRateNud
			// 
			this.updateRateNud.Location = new Point( 416, 144 );
			this.updateRateNud.Maximum = new decimal( 60 );
			this.updateRateNud.Minimum = new decimal( 1 );
			this.updateRateNud.Name = "updateRateNud";
			this.updateRateNud.Size = new Size( 48, 20 );
			this.updateRateNud.TabIndex = 4;
			this.updateRateNud.Value = new decimal( 6 );
			this.updateRateNud.ValueChanged += new EventHandler( this.updateRateNud_ValueChanged );
			// 
			// rateLbl
			// 
			this.rateLbl.Location = new Point( 468, 147 );
			this.rateLbl.Name = "rateLbl";
			this.rateLbl.Size = new Size( 140, 16 );
			this.rateLbl.TabIndex = 5;
			this.rateLbl.Text = "x 10 seconds";
			// 
			// updateBtn
			// 
			this.updateBtn.Location = new Point( 400, 170 );
			this.updateBtn.Name = "updateBtn";
			this.updateBtn.Size = new Size( 212, 24 );
			this.updateBtn.TabIndex = 6;
			this.updateBtn.Text = "Update Now";
			this.updateBtn.Click += new EventHandler( this.updateBtn_Click );
			// 
			// zoomLbl
			// 
			this.zoomLbl.Location = new Point( 400, 204 );
			this.zoomLbl.Name = "zoomLbl";
			this.zoomLbl.Size = new Size( 150, 16 );
			this.zoomLbl.TabIndex = 7;
			this.zoomLbl.Text = "Viewers may zoom to (%)";
			// 
			// maxZoomNud
			// 
			this.maxZoomNud.Increment = new decimal( 5 );
			this.maxZoomNud.Location = new Point( 556, 201 );
			this.maxZoomNud.Name = "maxZoomNud";
			this.maxZoomNud.Size = new Size( 56, 20 );
			this.maxZoomNud.TabIndex = 8;
			this.maxZoomNud.ValueChanged += new EventHandler( this.maxZoomNud_ValueChanged );
			// 
			// distortLbl
			// 
			this.distortLbl.Location = new Point( 400, 234 );
			this.distortLbl.Name = "distortLbl";
			this.distortLbl.Size = new Size( 64, 16 );
			this.distortLbl.TabIndex = 9;
			this.distortLbl.Text = "Distortion";
			// 
			// distortCb
			// 
			this.distortCb.DropDownStyle = ComboBoxStyle.DropDownList;
			this.distortCb.Items.AddRange( new object[] { "None", "Squares", "Vertical", "Horizontal", "Circles" } );
			this.distortCb.Location = new Point( 468, 231 );
			this.distortCb.Name = "distortCb";
			this.distortCb.Size = new Size( 144, 21 );
			this.distortCb.TabIndex = 10;
			this.distortCb.SelectedIndexChanged += new EventHandler( this.distortion_Changed );
			// 
			// clarityLbl
			// 
			this.clarityLbl.Location = new Point( 400, 262 );
			this.clarityLbl.Name = "clarityLbl";
			this.clarityLbl.Size = new Size( 64, 16 );
			this.clarityLbl.TabIndex = 11;
			this.clarityLbl.Text = "Clarity";
			// 
			// clarityTb
			// 
			this.clarityTb.AutoSize = false;
			this.clarityTb.LargeChange = 10;
			this.clarityTb.Location = new Point( 464, 256 );
			this.clarityTb.Maximum = 100;
			this.clarityTb.Name = "clarityTb";
			this.clarityTb.Size = new Size( 148, 32 );
			this.clarityTb.TabIndex = 12;
			this.clarityTb.TickFrequency = 10;
			this.clarityTb.ValueChanged += new EventHandler( this.distortion_Changed );
			// 
			// stopBtn
			// 
			this.stopBtn.Enabled = false;
			this.stopBtn.Location = new Point( 400, 300 );
			this.stopBtn.Name = "stopBtn";
			this.stopBtn.Size = new Size( 212, 28 );
			this.stopBtn.TabIndex = 13;
			this.stopBtn.Text = "Stop Remote Pointing";
			this.stopBtn.Click += new EventHandler( this.stopBtn_Click );
			// 
			// timer
			// 
			this.timer.Interval = 500;
			this.timer.Tick += new EventHandler( this.timer_Tick );
			// 
			// Separate
			// 
			this.ClientSize = new Size( 620, 336 );
			this.Controls.Add( this.previewBox );
			this.Controls.Add( this.updatedLbl );
			this.Controls.Add( this.captureGrp );
			this.Controls.Add( this.autoUpdateCb );
			this.Controls.Add( this.updateRateNud );
			this.Controls.Add( this.rateLbl );
			this.Controls.Add( this.updateBtn );
			this.Controls.Add( this.zoomLbl );
			this.Controls.Add( this.maxZoomNud );
			this.Controls.Add( this.distortLbl );
			this.Controls.Add( this.distortCb );
			this.Controls.Add( this.clarityLbl );
			this.Controls.Add( this.clarityTb );
			this.Controls.Add( this.stopBtn );
			this.FormBorderStyle = FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.Name = "Separate";
			this.Text = "Screen Sharing";
			this.captureGrp.ResumeLayout( false );
			this.ResumeLayout( false );
		}

		public void SetUpdateRate( int rate ) {
			settingUp = true;
			// The value is clamped into the box's range of 1 to 60, because NumericUpDown throws
			// on a value outside it, so 75 becomes 60; settingUp keeps updateRateNud_ValueChanged
			// from writing it back to the desktop.
			updateRateNud.Value = Math.Max( updateRateNud.Minimum, Math.Min( updateRateNud.Maximum, rate ) );
			settingUp = false;
		}

		public void SetMaxZoomPercent( int percent ) {
			settingUp = true;
			// The same clamp applies with the box's default range of 0 to 100, so 150 becomes 100.
			maxZoomNud.Value = Math.Max( maxZoomNud.Minimum, Math.Min( maxZoomNud.Maximum, percent ) );
			settingUp = false;
		}

		private void ShowPreview() {
			SetPreview( desktop.GetImagePreview( previewBox.Size, true ) );
			updatedLbl.Text = "Last Updated: " + desktop.GetLastUpdated();
		}

		private void SetPreview( Image image ) {
			Image old = previewBox.Image;
			previewBox.Image = image;
			// The old image is disposed only once the box holds the new one, so the box never
			// paints a freed image.
			if ( old != null )
				old.Dispose();
		}

		private void desktop_ImageChanged( object sender, EventArgs e ) {
			ShowPreview();
		}

		private void captureRb_CheckedChanged( object sender, EventArgs e ) {
			RadioButton rb = (RadioButton)sender;
			// Each change fires twice, once for the button unchecked and once for the one checked,
			// and only the checked one acts.
			if ( settingUp || !rb.Checked )
				return;
			// Picking Window changes nothing on the desktop yet; timer_Tick completes the choice
			// once another window is active.
			choosingWindow = rb == windowRb;
			if ( choosingWindow )
				windowLbl.Text = "Click the window to share.";
			else
				desktop.ChangeCaptureMethod( rb == regionRb ? CaptureMethod.Region : CaptureMethod.ActiveWindow, null );
		}

		private void timer_Tick( object sender, EventArgs e ) {
			stopBtn.Enabled = desktop.RemoteActivityOccurring();
			// The window to share is the first other than this one that becomes active.
			if ( choosingWindow && Form.ActiveForm != this ) {
				IntPtr handle = Win32.GetActiveWindowHandle();
				// On a zero handle choosingWindow stays set, and the next tick tries again.
				if ( !handle.Equals( IntPtr.Zero ) ) {
					choosingWindow = false;
					desktop.ImageDescription = Win32.GetWindowText( handle );
					desktop.ChangeCaptureMethod( CaptureMethod.Window, handle );
					windowLbl.Text = desktop.SelectedWindowTitle;
				}
			}
		}

		private void autoUpdateCb_CheckedChanged( object sender, EventArgs e ) {
			if ( settingUp )
				return;
			desktop.AutoUpdate = autoUpdateCb.Checked;
			if ( autoUpdateCb.Checked ) {
				// UpdateRate is in tens of seconds, as rateLbl shows, so a rate of 6 gives an
				// UpdateInterval of 60000.
				desktop.UpdateInterval = desktop.UpdateRate * 10000;
				desktop.UpdateTimer.Start();
			}
			else
				desktop.UpdateTimer.Stop();
		}

		private void updateRateNud_ValueChanged( object sender, EventArgs e ) {
			if ( settingUp )
				return;
			desktop.UpdateRate = (int)updateRateNud.Value;
			// The interval is kept in step with the rate, computed the same way
			// autoUpdateCb_CheckedChanged computes it.
			desktop.UpdateInterval = desktop.UpdateRate * 10000;
		}

		private void updateBtn_Click( object sender, EventArgs e ) {
			desktop.UpdateImage();
		}

		private void maxZoomNud_ValueChanged( object sender, EventArgs e ) {
			if ( !settingUp )
				desktop.MaxZoomLevelPercent = (int)maxZoomNud.Value;
		}

		// A Clarity below 0 means no distortion. The preview is grabbed anew as viewers will see it.
		private void distortion_Changed( object sender, EventArgs e ) {
			// This runs before the settingUp check so that the slider's enabled state follows the
			// combo during setup too.
			clarityTb.Enabled = distortCb.SelectedIndex > 0;
			if ( settingUp )
				return;
			if ( distortCb.SelectedIndex > 0 ) {
				// Index 1, Squares, maps to STYLES[0], and a slider at 35 gives a Clarity of 0.35.
				desktop.DistortStyle = STYLES[distortCb.SelectedIndex - 1];
				desktop.Clarity = clarityTb.Value / 100f;
			}
			else
				desktop.Clarity = -1;
			Image preview = desktop.GrabImagePreview( previewBox.Size );
			// A null grab leaves the current preview in place.
			if ( preview != null )
				SetPreview( preview );
		}

		private void stopBtn_Click( object sender, EventArgs e ) {
			desktop.KillRemoteActivity();
		}
	}
}
