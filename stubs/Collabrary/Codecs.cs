// Stand-in for the Collabrary COM codecs (JPEG, PNG) and their Buffer, which cannot be had here;
// written from their callers. The buffers hold real JPEG and PNG files.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Collabrary
{
	/// <summary>Encoded image bytes. Serializable, so it can be stored in a shared dictionary and sent to other processes.</summary>
	[Serializable]
	public class Buffer
	{
		private readonly byte[] bytes;

		internal Buffer( byte[] bytes )
		{
			this.bytes = bytes;
		}

		internal byte[] Bytes
		{
			get { return bytes; }
		}
	}

	public interface JPEG
	{
		Buffer Compress( IPhoto photo );
		IPhoto Decompress( Buffer buffer );
	}

	public interface PNG
	{
		Buffer Compress( IPhoto photo );
		IPhoto Decompress( Buffer buffer );
	}

	public class JPEGClass : JPEG
	{
		public Buffer Compress( IPhoto photo )
		{
			// JPEG has no alpha: the photo is flattened to 24 bpp first.
			Bitmap source = PhotoClass.BitmapOf( photo );
			using ( Bitmap rgb = source.Clone( new Rectangle( Point.Empty, source.Size ), PixelFormat.Format24bppRgb ) )
			using ( EncoderParameters quality = new EncoderParameters( 1 ) )
			{
				quality.Param[0] = new EncoderParameter( Encoder.Quality, 85L );
				return Codec.Encode( rgb, ImageFormat.Jpeg, quality );
			}
		}

		public IPhoto Decompress( Buffer buffer )
		{
			return Codec.Decode( buffer );
		}
	}

	public class PNGClass : PNG
	{
		public Buffer Compress( IPhoto photo )
		{
			return Codec.Encode( PhotoClass.BitmapOf( photo ), ImageFormat.Png, null );
		}

		public IPhoto Decompress( Buffer buffer )
		{
			return Codec.Decode( buffer );
		}
	}

	internal static class Codec
	{
		internal static Buffer Encode( Bitmap bitmap, ImageFormat format, EncoderParameters parameters )
		{
			ImageCodecInfo codec = Array.Find( ImageCodecInfo.GetImageEncoders(), c => c.FormatID == format.Guid );
			using ( MemoryStream stream = new MemoryStream() )
			{
				bitmap.Save( stream, codec, parameters );
				return new Buffer( stream.ToArray() );
			}
		}

		internal static IPhoto Decode( Buffer buffer )
		{
			if ( buffer == null )
				throw new ArgumentNullException( "buffer" );
			using ( MemoryStream stream = new MemoryStream( buffer.Bytes ) )
			using ( Image image = Image.FromStream( stream ) )
				return new PhotoClass( image );
		}
	}
}
