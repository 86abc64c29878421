// Stand-in for the WINDOWSHOOKERLib COM library (a system-wide Windows mouse hook), which cannot
// be had here; written from its callers. It sees only the mouse-downs of this program's own
// windows: a message filter of the Windows Forms thread that starts the hook.
using System;
using System.Windows.Forms;

namespace WINDOWSHOOKERLib
{
	/// <summary>A mouse button went down: screen position, window, message (WM_*BUTTONDOWN), hit-test code, extra info.</summary>
	public delegate void HookMouseDownEventHandler( int x, int y, int hWnd, int MouseMessage, int HitTestCode, int dwExtraInfo );

	public class HookManager
	{
		private const int HTCLIENT = 1;
		private Filter filter;

		public event HookMouseDownEventHandler MouseDown;

		public void StartWindowsHook()
		{
			if ( filter != null )
				return;
			filter = new Filter( this );
			Application.AddMessageFilter( filter );
		}

		public void StopWindowsHook()
		{
			if ( filter == null )
				return;
			Application.RemoveMessageFilter( filter );
			filter = null;
		}

		private class Filter : IMessageFilter
		{
			private readonly HookManager owner;

			public Filter( HookManager owner )
			{
				this.owner = owner;
			}

			public bool PreFilterMessage( ref Message m )
			{
				bool client;
				switch ( m.Msg )
				{
					case 0x201: case 0x204: case 0x207: case 0x20B:	// WM_LBUTTONDOWN, WM_RBUTTONDOWN, WM_MBUTTONDOWN, WM_XBUTTONDOWN
						client = true;
						break;
					case 0xA1: case 0xA4: case 0xA7: case 0xAB:		// the same outside the client area (WM_NC*)
						client = false;
						break;
					default:
						return false;
				}
				HookMouseDownEventHandler handler = owner.MouseDown;
				if ( handler != null )
				{
					System.Drawing.Point p = Control.MousePosition;
					handler( p.X, p.Y, unchecked( (int)m.HWnd.ToInt64() ), m.Msg, client ? HTCLIENT : unchecked( (int)m.WParam.ToInt64() ), 0 );
				}
				return false;
			}
		}
	}
}
