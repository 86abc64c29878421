// Stand-in for the unavailable GroupLab.Networking shared-dictionary library, written from its
// callers: a subscription delivers the changes to the keys of a dictionary matching a pattern.
using System;
using System.ComponentModel;

namespace GroupLab.Networking
{
	/// <summary>
	/// Active once Dictionary and Pattern are set, Enabled is true, EndInit has run (when
	/// BeginInit was called) and the dictionary is open. On becoming active it raises
	/// SubscriptionChanged (Added), then Notified (Added) for every key already matching; after
	/// that every change to a matching key. Events are raised as the dictionary raises its own.
	/// </summary>
	public class Subscription : ISupportInitialize
	{
		private SharedDictionary dictionary;
		private string pattern;
		private bool enabled = true;
		private bool initializing;
		private bool active;

		public event SubscriptionEventHandler Notified;

		public event SubscriptionChangedEventHandler SubscriptionChanged;

		public SharedDictionary Dictionary
		{
			get { return dictionary; }
			set
			{
				if (value == dictionary)
					return;
				SharedDictionary old = dictionary;
				if (old != null)
				{
					lock (old.SyncRoot)
					{
						old.Subscriptions.Remove(this);
						Deactivate(old);
					}
					old.Pump();
				}
				if (value != null)
				{
					lock (value.SyncRoot)
						value.Subscriptions.Add(this);
				}
				dictionary = value;
				Update();
			}
		}

		public string Pattern
		{
			get { return pattern; }
			set
			{
				SharedDictionary d = dictionary;
				if (d == null)
				{
					pattern = value;
					return;
				}
				lock (d.SyncRoot)
				{
					pattern = value;
					if (active && Wanted)
					{
						d.Post(() => OnSubscriptionChanged(SubscriptionNotification.Modified));
						DeliverExisting(d);
					}
				}
				Update();
			}
		}

		public bool Enabled
		{
			get { return enabled; }
			set
			{
				enabled = value;
				Update();
			}
		}

		public void BeginInit()
		{
			initializing = true;
		}

		public void EndInit()
		{
			initializing = false;
			Update();
		}

		internal bool Active => active;

		private bool Wanted => !initializing && enabled && pattern != null && dictionary != null;

		/// <summary>Activates or deactivates to follow the settings, then raises the events.</summary>
		private void Update()
		{
			SharedDictionary d = dictionary;
			if (d == null)
				return;
			lock (d.SyncRoot)
				Refresh(d);
			d.Pump();
		}

		/// <summary>Activates or deactivates to follow the settings; call under the dictionary's lock.</summary>
		internal void Refresh(SharedDictionary d)
		{
			if (Wanted && !active && d.IsOpen)
			{
				active = true;
				d.Post(() => OnSubscriptionChanged(SubscriptionNotification.Added));
				DeliverExisting(d);
			}
			else if (!Wanted)
				Deactivate(d);
		}

		internal void OnNotified(SubscriptionEventArgs e)
		{
			Notified?.Invoke(this, e);
		}

		private void Deactivate(SharedDictionary d)
		{
			if (!active)
				return;
			active = false;
			d.Post(() => OnSubscriptionChanged(SubscriptionNotification.Removed));
		}

		private void DeliverExisting(SharedDictionary d)
		{
			foreach (SharedDictionary.Entry entry in d.Entries(pattern))
			{
				SubscriptionEventArgs e = new SubscriptionEventArgs(SubscriptionNotification.Added, entry.Path, entry.Value, null);
				d.Post(() => OnNotified(e));
			}
		}

		private void OnSubscriptionChanged(SubscriptionNotification reason)
		{
			SubscriptionChanged?.Invoke(this, new SubscriptionChangedEventArgs(reason));
		}
	}
}
