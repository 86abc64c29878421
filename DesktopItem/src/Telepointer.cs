namespace DesktopItem {
	using System;
	using System.Drawing;
	using System.Windows.Forms;

	/// <summary>
	/// A small top-most window on the owner's screen that shows where a viewer points: an arrow
	/// whose tip is at the window's Location, and the viewer's name beside it.
	/// </summary>
	public class Telepointer : Form {
		private Label nameLbl;
		private static readonly Point[] ARROW = { new Point( 0, 0 ), new Point( 0, 16 ), new Point( 4, 12 ), new Point( 8, 19 ), new Point( 10, 18 ), new Point( 7, 11 ), new Point( 12, 11 ) };

		public Telepointer() {
			InitializeComponent();
		}

		private void InitializeComponent() {
			this.nameLbl = new Label();
			this.SuspendLayout();
			// 
			// nameLbl
			// 
			this.nameLbl.AutoSize = true;
			this.nameLbl.BackColor = Color.LightYellow;
			this.nameLbl.Font = new Font( "Tahoma", 8.25F );
			this.nameLbl.Location = new Point( 14, 12 );
			this.nameLbl.Name = "nameLbl";
			this.nameLbl.TabIndex = 0;
			// 
			// Telepointer
			// 
			this.BackColor = Color.White;
			this.ClientSize = new Size( 120, 28 );
			this.Controls.Add( this.nameLbl );
			this.FormBorderStyle = FormBorderStyle.None;
			this.Name = "Telepointer";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.Manual;
			this.Text = "Telepointer";
			this.TopMost = true;
			this.ResumeLayout( false );
		}

		/// <summary>
		/// Gets or sets the name of the person pointing.
		/// </summary>
		public string TelepointerName {
			get { return nameLbl.Text; }
			set {
				nameLbl.Text = value;
				Width = nameLbl.Right + 2;
			}
		}

		// The pointer shows without taking the focus from what the owner is doing.
		protected override bool ShowWithoutActivation {
			get { return true; }
		}

		protected override void OnPaint( PaintEventArgs e ) {
			base.OnPaint( e );
			e.Graphics.FillPolygon( Brushes.Red, ARROW );
			e.Graphics.DrawPolygon( Pens.Black, ARROW );
		}
	}
}
