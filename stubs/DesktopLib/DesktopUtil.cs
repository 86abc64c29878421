// Stand-in for the DesktopLib COM screen capture library (helpers and the screen grab), which
// cannot be had here; written from its callers.
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Collabrary;

namespace DesktopLib
{
	public class DesktopUtil
	{
		public static Bitmap PhotoToBitmap( Photo photo )
		{
			return Image.FromHbitmap( photo.Hbitmap );
		}
	}

	internal static class ScreenGrab
	{
		/// <summary>A photo of the screen area; parts off the screen stay black.</summary>
		internal static Photo Grab( Rectangle area )
		{
			if ( area.Width <= 0 || area.Height <= 0 )
				area.Size = new Size( 1, 1 );
			using ( Bitmap shot = new Bitmap( area.Width, area.Height, PixelFormat.Format32bppArgb ) )
			{
				Rectangle visible = Rectangle.Intersect( area, SystemInformation.VirtualScreen );
				using ( Graphics g = Graphics.FromImage( shot ) )
				{
					g.Clear( Color.Black );
					if ( visible.Width > 0 && visible.Height > 0 )
						g.CopyFromScreen( visible.Location, new Point( visible.X - area.X, visible.Y - area.Y ), visible.Size );
				}
				return new PhotoClass( shot );
			}
		}
	}
}
