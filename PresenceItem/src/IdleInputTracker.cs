using System;
namespace PresenceItem {
	/// <summary>
	/// IdleInputTracker checks for user input idling via the Windows native GetLastInputInfo API.
	/// When user input has been idle for longer than a specified interval the InputIdle event is fired.
	/// When user input is received the InputActive event is fired.
	/// </summary>
	public class IdleInputTracker {
		/// <summary>
		/// Field order and types follow the native struct: the byte size first, then the tick count
		/// at the last input.
		/// </summary>
		private struct LASTINPUTINFO {
			public int size;
			public uint ticks;
		}
		[System.Runtime.InteropServices.DllImport("user32", EntryPoint="GetLastInputInfo")]
		private static extern bool GetLastInputInfo(ref LASTINPUTINFO lii);
		[System.Runtime.InteropServices.DllImport("kernel32", EntryPoint="GetTickCount")]
		private static extern uint GetTickCount();
		private System.Windows.Forms.Timer pollTimer;
		private int triggerTime = 300000;
		/// <summary>
		/// True while InputIdle has been raised without a matching InputActive, so each event fires
		/// once per transition.
		/// </summary>
		private bool triggered = false;
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="tickInterval">Interval at which to check input idle state.</param>
		/// <param name="timeout">Time in Milliseconds to wait before triggering InputIdle.</param>
		public IdleInputTracker(int tickInterval, int timeout) {
			triggerTime = timeout;
			// A Windows Forms timer raises Tick on the thread running the message loop, so both
			// events are raised there.
			pollTimer = new System.Windows.Forms.Timer();
			pollTimer.Interval=tickInterval;
			pollTimer.Tick+=new System.EventHandler(pollTimer_Tick);
			pollTimer.Enabled = true;
		}
		private void pollTimer_Tick(object sender, System.EventArgs e) {
			TimeSpan ts = IdleTime;

			// Detection lags by up to one tick. With a 1000 ms tick and 300000 ms timeout,
			// InputIdle fires on the first tick at or past 300 s idle.
			if(!triggered && ts.TotalMilliseconds >= triggerTime) {
				triggered=true;
				this.OnInputIdle(EventArgs.Empty);
			} else if (triggered && ts.TotalMilliseconds < triggerTime) {
				triggered=false;
				this.OnInputActive(EventArgs.Empty);
			}
		}
		/// <summary>
		/// IdleTime returns the amount of time since the last user input.
		/// </summary>
		public static TimeSpan IdleTime {
			get {
				LASTINPUTINFO li = new LASTINPUTINFO();
				// GetLastInputInfo requires the size field to be set before the call.
				li.size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(LASTINPUTINFO));
				GetLastInputInfo(ref li);
				// Both values come from the same millisecond counter since system start. For
				// example, 5000 - 2000 gives 3 s idle.
				uint current = GetTickCount();
				if(current >= li.ticks)
					return TimeSpan.FromMilliseconds(current-li.ticks);
				else
					// count rolled over. need to account for that.
					return TimeSpan.FromMilliseconds(System.UInt32.MaxValue-li.ticks+current);
			}
		}
		/// <summary>
		/// Gets or sets the interval between triggering InputIdle.
		/// </summary>    
		[System.ComponentModel.DefaultValue(300000),System.ComponentModel.Description("Time, in milliseconds, before triggering the InputIdle event.")]
		public int Interval {
			get {
				return this.triggerTime;
			}
			set {
				// Takes effect at the next tick. Moving it past the current idle time can raise
				// InputIdle or InputActive without new input.
				this.triggerTime = value;
			}
		}
		/// <summary>
		/// Occurs when there has been no user input for the duration given by the Interval property.
		/// </summary>    
		[System.ComponentModel.Description("Occurs when there has been no user input for the duration given by the TiggerTime property.")]
		public event System.EventHandler InputIdle;
		/// <summary>
		/// OnInputIdle raises the InputIdle event.
		/// </summary>
		/// <param name="e">Event arguments.</param>
		protected virtual void OnInputIdle(System.EventArgs e) {
			if (InputIdle != null)
				InputIdle(this, e);
		}
		/// <summary>
		/// Occurs when user input is received after an InputIdle event.
		/// </summary>    
		public event System.EventHandler InputActive;
		/// <summary>
		/// OnInputActive raises the InputActive event.
		/// </summary>
		/// <param name="e">Event arguments.</param>
		protected virtual void OnInputActive(System.EventArgs e) {
			if (InputActive != null)
				InputActive(this, e);
		}

		/// <summary>
		/// Gets or sets a value that determines if this tracker is active.
		/// </summary>
		[System.ComponentModel.DefaultValue(true),
		 System.ComponentModel.Description("Gets or sets a value that determines if this tracker is active.")]
		public bool Enabled {
			get {
				return pollTimer.Enabled;
			}
			set {
				pollTimer.Enabled = value;
			}
		}
	}
}
