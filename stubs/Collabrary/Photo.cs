// Stand-in for the Collabrary COM imaging library (Photo), which cannot be had here; written from
// its callers. A photo holds a System.Drawing.Bitmap (32 bpp ARGB) and really crops, scales and
// distorts it.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// DesktopLib makes photos of the screen.
[assembly: InternalsVisibleTo( "DesktopLib" )]

namespace Collabrary
{
	public enum PhotoCopyStyle
	{
		None = 0,
		PhotoCopyStyleNone = None
	}

	/// <summary>How Distort hides detail: square blocks, vertical or horizontal smears, or dots.</summary>
	public enum PhotoDistortStyle
	{
		Square,
		Vertical,
		Horizontal,
		Circle
	}

	public interface IPhoto
	{
		int Width { get; }
		int Height { get; }
		/// <summary>A bitmap handle owned by the photo (valid until the photo changes) for Image.FromHbitmap.</summary>
		IntPtr Hbitmap { get; }
		void Load( string file );
		/// <summary>A new photo of the given area; a width or height of 0 reaches to the right or bottom edge.</summary>
		IPhoto Copy( int x, int y, int width, int height, PhotoCopyStyle style );
		/// <summary>Scales the photo in place; smooth picks bicubic over nearest-neighbour sampling.</summary>
		void Resize( int width, int height, bool smooth );
		/// <summary>Coarsens the photo in place. Clarity 1 (or more) keeps it as it is, 0 is the coarsest; below 0 does nothing.</summary>
		void Distort( float clarity, PhotoDistortStyle style );
	}

	public interface Photo : IPhoto
	{
	}

	public class PhotoClass : Photo
	{
		private Bitmap bitmap;
		private IntPtr hbitmap;

		public PhotoClass()
		{
		}

		internal PhotoClass( Image image )
		{
			Set( ToArgb( image ) );
		}

		~PhotoClass()
		{
			FreeHbitmap();
		}

		public int Width
		{
			get { return bitmap == null ? 0 : bitmap.Width; }
		}

		public int Height
		{
			get { return bitmap == null ? 0 : bitmap.Height; }
		}

		public IntPtr Hbitmap
		{
			get
			{
				lock ( this )
				{
					if ( hbitmap == IntPtr.Zero )
						hbitmap = Bits.GetHbitmap();
					return hbitmap;
				}
			}
		}

		public void Load( string file )
		{
			using ( MemoryStream stream = new MemoryStream( File.ReadAllBytes( file ) ) )
			using ( Image image = Image.FromStream( stream ) )
				Set( ToArgb( image ) );
		}

		public IPhoto Copy( int x, int y, int width, int height, PhotoCopyStyle style )
		{
			Bitmap source = Bits;
			Rectangle area = new Rectangle( x, y, width > 0 ? width : source.Width - x, height > 0 ? height : source.Height - y );
			area.Intersect( new Rectangle( Point.Empty, source.Size ) );
			if ( area.Width <= 0 || area.Height <= 0 )
				throw new ArgumentException( "The area to copy lies outside the photo." );
			Bitmap copy = new Bitmap( area.Width, area.Height, PixelFormat.Format32bppArgb );
			using ( Graphics g = Graphics.FromImage( copy ) )
			{
				g.CompositingMode = CompositingMode.SourceCopy;
				g.DrawImage( source, new Rectangle( Point.Empty, area.Size ), area, GraphicsUnit.Pixel );
			}
			PhotoClass photo = new PhotoClass();
			photo.Set( copy );
			return photo;
		}

		public void Resize( int width, int height, bool smooth )
		{
			if ( width <= 0 || height <= 0 )
				throw new ArgumentOutOfRangeException( "width", "A photo needs a width and height of at least 1." );
			Bitmap source = Bits;
			Bitmap scaled = new Bitmap( width, height, PixelFormat.Format32bppArgb );
			using ( Graphics g = Graphics.FromImage( scaled ) )
			using ( ImageAttributes edges = new ImageAttributes() )
			{
				edges.SetWrapMode( WrapMode.TileFlipXY );
				g.CompositingMode = CompositingMode.SourceCopy;
				g.InterpolationMode = smooth ? InterpolationMode.HighQualityBicubic : InterpolationMode.NearestNeighbor;
				g.PixelOffsetMode = PixelOffsetMode.Half;
				g.DrawImage( source, new Rectangle( 0, 0, width, height ), 0, 0, source.Width, source.Height, GraphicsUnit.Pixel, edges );
			}
			Set( scaled );
		}

		public void Distort( float clarity, PhotoDistortStyle style )
		{
			Bitmap source = Bits;
			if ( clarity < 0 || clarity >= 1 || float.IsNaN( clarity ) )
				return;
			int w = source.Width;
			int h = source.Height;
			// The cell over which colours are averaged grows as clarity falls: up to a sixteenth of
			// the longer side at clarity 0.
			int n = 1 + (int)( ( 1 - clarity ) * Math.Max( w, h ) / 16 );
			if ( n < 2 )
				return;
			int cw = n, ch = n;
			if ( style == PhotoDistortStyle.Vertical )
			{
				cw = Math.Max( 1, n / 4 );
				ch = 2 * n;
			}
			else if ( style == PhotoDistortStyle.Horizontal )
			{
				cw = 2 * n;
				ch = Math.Max( 1, n / 4 );
			}
			int[] pixels = new int[w * h];
			BitmapData data = source.LockBits( new Rectangle( 0, 0, w, h ), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb );
			try
			{
				for ( int row = 0; row < h; row++ )
					Marshal.Copy( data.Scan0 + row * data.Stride, pixels, row * w, w );
				for ( int top = 0; top < h; top += ch )
					for ( int left = 0; left < w; left += cw )
						FillCell( pixels, w, left, top, Math.Min( cw, w - left ), Math.Min( ch, h - top ), style == PhotoDistortStyle.Circle );
				for ( int row = 0; row < h; row++ )
					Marshal.Copy( pixels, row * w, data.Scan0 + row * data.Stride, w );
			}
			finally
			{
				source.UnlockBits( data );
			}
			FreeHbitmap();
		}

		/// <summary>Paints a cell in its average colour: whole, or as a dot on a darker ground.</summary>
		private static void FillCell( int[] pixels, int stride, int left, int top, int cw, int ch, bool dot )
		{
			long a = 0, r = 0, g = 0, b = 0;
			for ( int y = top; y < top + ch; y++ )
				for ( int x = left; x < left + cw; x++ )
				{
					int p = pixels[y * stride + x];
					a += ( p >> 24 ) & 255;
					r += ( p >> 16 ) & 255;
					g += ( p >> 8 ) & 255;
					b += p & 255;
				}
			long count = cw * ch;
			int mean = (int)( ( a / count ) << 24 | ( r / count ) << 16 | ( g / count ) << 8 | ( b / count ) );
			int ground = (int)( ( a / count ) << 24 | ( r / count / 2 ) << 16 | ( g / count / 2 ) << 8 | ( b / count / 2 ) );
			double rx = cw / 2.0, ry = ch / 2.0;
			for ( int y = top; y < top + ch; y++ )
				for ( int x = left; x < left + cw; x++ )
				{
					double dx = ( x - left + 0.5 - rx ) / rx, dy = ( y - top + 0.5 - ry ) / ry;
					pixels[y * stride + x] = !dot || dx * dx + dy * dy <= 1 ? mean : ground;
				}
		}

		/// <summary>The bitmap of a photo of this library, for the codecs and the screen grabber.</summary>
		internal static Bitmap BitmapOf( IPhoto photo )
		{
			PhotoClass p = photo as PhotoClass;
			if ( p == null )
				throw new ArgumentException( "Only photos made by this library can be used here." );
			return p.Bits;
		}

		private Bitmap Bits
		{
			get
			{
				if ( bitmap == null )
					throw new InvalidOperationException( "The photo holds no image; Load one first." );
				return bitmap;
			}
		}

		private void Set( Bitmap b )
		{
			FreeHbitmap();
			Bitmap old = bitmap;
			bitmap = b;
			if ( old != null )
				old.Dispose();
		}

		private static Bitmap ToArgb( Image image )
		{
			Bitmap b = new Bitmap( image.Width, image.Height, PixelFormat.Format32bppArgb );
			using ( Graphics g = Graphics.FromImage( b ) )
			{
				g.CompositingMode = CompositingMode.SourceCopy;
				g.DrawImage( image, new Rectangle( 0, 0, image.Width, image.Height ), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel );
			}
			return b;
		}

		// An HBITMAP is a GDI object on Windows and a cloned GDI+ bitmap under Mono's libgdiplus.
		[DllImport( "gdi32", EntryPoint = "DeleteObject" )]
		private static extern bool DeleteObject( IntPtr handle );
		[DllImport( "gdiplus", EntryPoint = "GdipDisposeImage" )]
		private static extern int GdipDisposeImage( IntPtr image );
		private static readonly bool mono = Type.GetType( "Mono.Runtime" ) != null;

		private void FreeHbitmap()
		{
			lock ( this )
			{
				if ( hbitmap == IntPtr.Zero )
					return;
				if ( mono )
					GdipDisposeImage( hbitmap );
				else
					DeleteObject( hbitmap );
				hbitmap = IntPtr.Zero;
			}
		}
	}
}
