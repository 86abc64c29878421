// Stand-in for the unavailable GroupLab.Networking shared-dictionary library, written from its
// callers: the kinds of change, the event arguments and the event delegates.
using System;

namespace GroupLab.Networking
{
	/// <summary>One value per kind of change.</summary>
	public enum SubscriptionNotification
	{
		/// <summary>A key was created (for SubscriptionChanged: the subscription became active).</summary>
		Added = 0,
		/// <summary>A key's value was replaced (for SubscriptionChanged: the pattern changed).</summary>
		Modified = 1,
		/// <summary>A key was removed (for SubscriptionChanged: the subscription was disabled).</summary>
		Removed = 2,
	}

	public delegate void DisconnectedEventHandler(object sender, DisconnectedEventArgs e);

	public delegate void SubscriptionEventHandler(object sender, SubscriptionEventArgs e);

	public delegate void SubscriptionChangedEventHandler(object sender, SubscriptionChangedEventArgs e);

	public class DisconnectedEventArgs : EventArgs
	{
		/// <summary>How many times to try to connect again (set by the handler; 0 = none).</summary>
		public int RetryCount { get; set; }

		/// <summary>Milliseconds to wait before each new try.</summary>
		public int RetryTimeout { get; set; }
	}

	public class SubscriptionEventArgs : EventArgs
	{
		internal SubscriptionEventArgs(SubscriptionNotification reason, string path, object value, object previousValue)
		{
			Reason = reason;
			Path = path;
			Value = value;
			PreviousValue = previousValue;
		}

		public SubscriptionNotification Reason { get; private set; }

		public string Path { get; private set; }

		/// <summary>The new value (the appended one for a vector); null on a removal.</summary>
		public object Value { get; private set; }

		/// <summary>The value that was replaced or removed, when there was one.</summary>
		public object PreviousValue { get; private set; }
	}

	public class SubscriptionChangedEventArgs : EventArgs
	{
		internal SubscriptionChangedEventArgs(SubscriptionNotification reason)
		{
			Reason = reason;
		}

		public SubscriptionNotification Reason { get; private set; }
	}
}
