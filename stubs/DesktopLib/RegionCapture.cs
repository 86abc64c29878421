// Stand-in for the DesktopLib COM screen capture library (region capture), which cannot be had
// here; written from its callers. The region is shown on screen by its "handles": a coloured
// frame just outside it, made of four top-most borderless forms (X draws no holes in a form) that
// the user drags to move the region, or by a corner to size it. The frame is not in the grab.
using System;
using System.Drawing;
using System.Windows.Forms;
using Collabrary;

namespace DesktopLib
{
	public class RegionCapture : IDisposable
	{
		private const int EDGE = 5;
		private const int GRIP = 20;
		private const int SMALLEST = 16;
		private readonly Strip[] strips = new Strip[4];
		private Point upperLeft = new Point( 100, 100 );
		private Point lowerRight = new Point( 420, 340 );
		private bool visible;
		private Color colour = Color.Red;
		private double opacity = 1;

		public RegionCapture()
		{
			for ( int i = 0; i < strips.Length; i++ )
				strips[i] = new Strip( this );
			Place();
			HandlesVisible = true;
		}

		/// <summary>The region's upper left corner on the screen; moving it sizes the region.</summary>
		public Point UpperLeftCornerLocation
		{
			get { return upperLeft; }
			set
			{
				upperLeft = new Point( Math.Min( value.X, lowerRight.X - SMALLEST ), Math.Min( value.Y, lowerRight.Y - SMALLEST ) );
				Place();
			}
		}

		/// <summary>The region's lower right corner on the screen (just outside it); moving it sizes the region.</summary>
		public Point LowerRightCornerLocation
		{
			get { return lowerRight; }
			set
			{
				lowerRight = new Point( Math.Max( value.X, upperLeft.X + SMALLEST ), Math.Max( value.Y, upperLeft.Y + SMALLEST ) );
				Place();
			}
		}

		public string Description
		{
			get { return "Region " + ( lowerRight.X - upperLeft.X ) + "x" + ( lowerRight.Y - upperLeft.Y ) + " at " + upperLeft.X + "," + upperLeft.Y; }
		}

		public bool HandlesVisible
		{
			get { return visible; }
			set
			{
				visible = value;
				foreach ( Strip s in strips )
					s.Visible = value;
			}
		}

		public Color HandlesColor
		{
			get { return colour; }
			set
			{
				colour = value;
				foreach ( Strip s in strips )
					s.BackColor = value;
			}
		}

		public double HandlesOpacity
		{
			get { return opacity; }
			set
			{
				opacity = Math.Max( 0, Math.Min( 1, value ) );
				foreach ( Strip s in strips )
					s.Opacity = opacity;
			}
		}

		public Photo GrabRegionPhoto()
		{
			return ScreenGrab.Grab( Rectangle.FromLTRB( upperLeft.X, upperLeft.Y, lowerRight.X, lowerRight.Y ) );
		}

		public Photo GrabRegionPhoto( float clarity, PhotoDistortStyle style )
		{
			Photo photo = GrabRegionPhoto();
			photo.Distort( clarity, style );
			return photo;
		}

		public void Dispose()
		{
			foreach ( Strip s in strips )
				s.Dispose();
		}

		/// <summary>Lays the four strips (top, bottom, left, right) around the region.</summary>
		private void Place()
		{
			Rectangle outer = Rectangle.FromLTRB( upperLeft.X - EDGE, upperLeft.Y - EDGE, lowerRight.X + EDGE, lowerRight.Y + EDGE );
			strips[0].Bounds = new Rectangle( outer.X, outer.Y, outer.Width, EDGE );
			strips[1].Bounds = new Rectangle( outer.X, lowerRight.Y, outer.Width, EDGE );
			strips[2].Bounds = new Rectangle( outer.X, upperLeft.Y, EDGE, lowerRight.Y - upperLeft.Y );
			strips[3].Bounds = new Rectangle( lowerRight.X, upperLeft.Y, EDGE, lowerRight.Y - upperLeft.Y );
		}

		/// <summary>The corners a press at this screen point takes hold of: both when the point is no corner, to move.</summary>
		private void Grab( Point p, out bool left, out bool top, out bool right, out bool bottom )
		{
			bool nearLeft = p.X < upperLeft.X + GRIP, nearRight = p.X >= lowerRight.X - GRIP;
			bool nearTop = p.Y < upperLeft.Y + GRIP, nearBottom = p.Y >= lowerRight.Y - GRIP;
			bool corner = ( nearLeft || nearRight ) && ( nearTop || nearBottom );
			left = !corner || nearLeft;
			right = !corner || ( nearRight && !nearLeft );
			top = !corner || nearTop;
			bottom = !corner || ( nearBottom && !nearTop );
		}

		private class Strip : Form
		{
			private readonly RegionCapture owner;
			private Point last;
			private bool dragging, left, top, right, bottom;

			public Strip( RegionCapture owner )
			{
				this.owner = owner;
				FormBorderStyle = FormBorderStyle.None;
				ShowInTaskbar = false;
				TopMost = true;
				StartPosition = FormStartPosition.Manual;
				BackColor = owner.colour;
				MinimumSize = new Size( 1, 1 );
				Text = "Region";
			}

			protected override void OnMouseDown( MouseEventArgs e )
			{
				base.OnMouseDown( e );
				if ( e.Button != MouseButtons.Left )
					return;
				last = Cursor.Position;
				owner.Grab( last, out left, out top, out right, out bottom );
				dragging = true;
			}

			protected override void OnMouseMove( MouseEventArgs e )
			{
				base.OnMouseMove( e );
				Point p = Cursor.Position;
				if ( !dragging )
				{
					bool l, t, r, b;
					owner.Grab( p, out l, out t, out r, out b );
					Cursor = l && r ? Cursors.SizeAll : ( l && t ) || ( r && b ) ? Cursors.SizeNWSE : Cursors.SizeNESW;
					return;
				}
				int dx = p.X - last.X, dy = p.Y - last.Y;
				last = p;
				if ( left && right && top && bottom )
				{
					owner.upperLeft.Offset( dx, dy );
					owner.lowerRight.Offset( dx, dy );
					owner.Place();
					return;
				}
				Point ul = owner.upperLeft, lr = owner.lowerRight;
				owner.UpperLeftCornerLocation = new Point( left ? ul.X + dx : ul.X, top ? ul.Y + dy : ul.Y );
				owner.LowerRightCornerLocation = new Point( right ? lr.X + dx : lr.X, bottom ? lr.Y + dy : lr.Y );
			}

			protected override void OnMouseUp( MouseEventArgs e )
			{
				base.OnMouseUp( e );
				dragging = false;
			}
		}
	}
}
