// Stand-in for the DesktopLib COM screen capture library (window capture), which cannot be had
// here; written from its callers. It grabs the screen area that the window covers, as user32
// (on Linux the libuser32.so stand-in over X) reports it.
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Collabrary;

namespace DesktopLib
{
	/// <summary>Thrown when the window to grab is minimized.</summary>
	public class WindowMinimizedException : Exception
	{
		public WindowMinimizedException() : base( "The window is minimized." )
		{
		}
	}

	/// <summary>Thrown when the window to grab no longer exists.</summary>
	public class WindowClosedException : Exception
	{
		public WindowClosedException() : base( "The window has been closed." )
		{
		}
	}

	public class WindowCapture
	{
		private readonly IntPtr handle;

		public WindowCapture( IntPtr hwnd )
		{
			handle = hwnd;
		}

		public IntPtr Handle
		{
			get { return handle; }
		}

		public Photo GrabWindowPhoto()
		{
			if ( !IsWindow( handle ) )
				throw new WindowClosedException();
			if ( IsIconic( handle ) )
				throw new WindowMinimizedException();
			RECT r;
			if ( !GetWindowRect( handle, out r ) )
				throw new WindowClosedException();
			return ScreenGrab.Grab( Rectangle.FromLTRB( r.Left, r.Top, r.Right, r.Bottom ) );
		}

		public Photo GrabWindowPhoto( float clarity, PhotoDistortStyle style )
		{
			Photo photo = GrabWindowPhoto();
			photo.Distort( clarity, style );
			return photo;
		}

		private struct RECT
		{
			public int Left, Top, Right, Bottom;
		}

		[DllImport( "user32" )]
		private static extern bool IsWindow( IntPtr hwnd );
		[DllImport( "user32" )]
		private static extern bool IsIconic( IntPtr hwnd );
		[DllImport( "user32" )]
		private static extern bool GetWindowRect( IntPtr hwnd, out RECT rect );
	}
}
