// Stand-in for the Collabrary COM video capture (Camera), which cannot be had here; written from
// its callers. There is no camera device: it draws its frames (a moving colour gradient with a
// clock showing the time), 320x240, and while started delivers them at FrameRate frames per
// second through Captured, on a timer thread.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Threading;

namespace Collabrary
{
	public delegate void CameraCapturedEventHandler( IPhoto Frame );
	public delegate void CameraDeviceChangedEventHandler( bool Connected );

	public interface ICameraEx
	{
		string DeviceId { get; }
		bool IsDeviceAvailable( string deviceId );
	}

	public class Camera : ICameraEx
	{
		private const int FRAME_WIDTH = 320;
		private const int FRAME_HEIGHT = 240;
		private readonly object sync = new object();
		private float frameRate = 1;
		private Timer timer;
		private int busy;

		/// <summary>Raised with a new photo per frame, on a timer thread.</summary>
		public event CameraCapturedEventHandler Captured;
		/// <summary>Raised when the device comes or goes; the drawn camera never does.</summary>
		public event CameraDeviceChangedEventHandler DeviceChanged;

		public string DeviceId
		{
			get { return "Collabrary generated camera"; }
		}

		public bool IsDeviceAvailable( string deviceId )
		{
			return deviceId == DeviceId;
		}

		/// <summary>Frames per second; fractions give one frame every few seconds, 0 or less none.</summary>
		public float FrameRate
		{
			get { return frameRate; }
			set
			{
				lock ( sync )
				{
					frameRate = value;
					if ( timer != null )
						timer.Change( Period, Period );
				}
			}
		}

		/// <summary>The latest frame, as a new photo of the caller's own; there is one before Start too.</summary>
		public IPhoto Frame
		{
			get { return Draw(); }
		}

		public void Start()
		{
			lock ( sync )
			{
				if ( timer == null )
					timer = new Timer( Tick, null, 0, Period );
			}
		}

		public void Stop()
		{
			lock ( sync )
			{
				if ( timer != null )
					timer.Dispose();
				timer = null;
			}
		}

		private int Period
		{
			get { return frameRate > 0 ? (int)Math.Max( 1, Math.Min( int.MaxValue - 1, 1000.0 / frameRate ) ) : Timeout.Infinite; }
		}

		private void Tick( object state )
		{
			// A slow handler makes the next frames drop rather than pile up.
			if ( Interlocked.Exchange( ref busy, 1 ) == 1 )
				return;
			try
			{
				CameraCapturedEventHandler handler = Captured;
				if ( handler != null && timer != null )
					handler( Draw() );
			}
			finally
			{
				busy = 0;
			}
		}

		private static IPhoto Draw()
		{
			DateTime now = DateTime.Now;
			double t = now.TimeOfDay.TotalSeconds;
			using ( Bitmap frame = new Bitmap( FRAME_WIDTH, FRAME_HEIGHT, PixelFormat.Format32bppArgb ) )
			{
				using ( Graphics g = Graphics.FromImage( frame ) )
				{
					g.SmoothingMode = SmoothingMode.AntiAlias;
					Rectangle all = new Rectangle( 0, 0, FRAME_WIDTH, FRAME_HEIGHT );
					float angle = (float)( t * 12 % 360 );
					using ( LinearGradientBrush ground = new LinearGradientBrush( all, Hue( t * 10 ), Hue( t * 10 + 180 ), angle ) )
						g.FillRectangle( ground, all );
					Rectangle face = new Rectangle( FRAME_WIDTH / 2 - 90, FRAME_HEIGHT / 2 - 90, 180, 180 );
					g.FillEllipse( Brushes.White, face );
					using ( Pen rim = new Pen( Color.Black, 4 ) )
						g.DrawEllipse( rim, face );
					PointF c = new PointF( FRAME_WIDTH / 2f, FRAME_HEIGHT / 2f );
					for ( int i = 0; i < 12; i++ )
						g.FillEllipse( Brushes.Black, c.X + 78 * (float)Math.Sin( i * Math.PI / 6 ) - 3, c.Y - 78 * (float)Math.Cos( i * Math.PI / 6 ) - 3, 6, 6 );
					Hand( g, c, ( now.Hour % 12 + now.Minute / 60.0 ) / 12, 45, 8, Color.Black );
					Hand( g, c, ( now.Minute + now.Second / 60.0 ) / 60, 70, 5, Color.Black );
					Hand( g, c, ( now.Second + now.Millisecond / 1000.0 ) / 60, 80, 2, Color.Red );
				}
				return new PhotoClass( frame );
			}
		}

		private static void Hand( Graphics g, PointF c, double turn, float length, float width, Color colour )
		{
			using ( Pen pen = new Pen( colour, width ) )
			{
				pen.StartCap = pen.EndCap = LineCap.Round;
				g.DrawLine( pen, c, new PointF( c.X + length * (float)Math.Sin( turn * 2 * Math.PI ), c.Y - length * (float)Math.Cos( turn * 2 * Math.PI ) ) );
			}
		}

		private static Color Hue( double degrees )
		{
			double h = ( degrees % 360 + 360 ) % 360 / 60;
			int x = (int)( 255 * ( 1 - Math.Abs( h % 2 - 1 ) ) );
			switch ( (int)h )
			{
				case 0: return Color.FromArgb( 255, x, 0 );
				case 1: return Color.FromArgb( x, 255, 0 );
				case 2: return Color.FromArgb( 0, 255, x );
				case 3: return Color.FromArgb( 0, x, 255 );
				case 4: return Color.FromArgb( x, 0, 255 );
				default: return Color.FromArgb( 255, 0, x );
			}
		}
	}
}
