namespace DesktopItem {
	using System;
	using System.Drawing;
	using System.Text;
	using System.Runtime.InteropServices;

	/// <summary>
	/// The window calls of user32 that the desktop item makes.
	/// </summary>
	public class Win32 {
		private struct RECT {
			public int Left, Top, Right, Bottom;
		}

		[DllImport( "user32" )]
		private static extern IntPtr GetForegroundWindow();
		[DllImport( "user32" )]
		private static extern bool GetWindowRect( IntPtr hWnd, out RECT rect );
		[DllImport( "user32" )]
		private static extern bool IsWindow( IntPtr hWnd );
		[DllImport( "user32", CharSet = CharSet.Auto )]
		private static extern int GetWindowTextLength( IntPtr hWnd );
		[DllImport( "user32", CharSet = CharSet.Auto )]
		private static extern int GetWindowText( IntPtr hWnd, StringBuilder text, int max );

		/// <summary>
		/// The window's bounds on the screen.
		/// </summary>
		public static Rectangle GetWindowBounds( IntPtr hWnd ) {
			RECT r;
			if ( !GetWindowRect( hWnd, out r ) )
				return Rectangle.Empty;
			return Rectangle.FromLTRB( r.Left, r.Top, r.Right, r.Bottom );
		}

		public static IntPtr GetActiveWindowHandle() {
			return GetForegroundWindow();
		}

		public static string GetActiveWindowTitle() {
			return Title( GetForegroundWindow() );
		}

		/// <summary>
		/// The window's title; throws when the window no longer exists.
		/// </summary>
		public static string GetWindowText( IntPtr hWnd ) {
			if ( !IsWindow( hWnd ) )
				throw new ArgumentException( "The window does not exist.", "hWnd" );
			return Title( hWnd );
		}

		private static string Title( IntPtr hWnd ) {
			StringBuilder text = new StringBuilder( GetWindowTextLength( hWnd ) + 1 );
			GetWindowText( hWnd, text, text.Capacity );
			return text.ToString();
		}
	}
}
