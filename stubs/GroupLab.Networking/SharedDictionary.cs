// Stand-in for the unavailable GroupLab.Networking shared-dictionary library, written from its
// callers: the client, which keeps a mirror of the server's dictionary and raises the events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

namespace GroupLab.Networking
{
	/// <summary>
	/// A client of the server at Url ("tcp://HOST:PORT"). Reads are answered from a local mirror
	/// of the whole dictionary: the server's state as last received, with this client's own
	/// writes that the server has not echoed yet laid over it. Writes made while not open are
	/// dropped. Events (its own and its subscriptions') are raised in order: through
	/// SynchronizingObject when set, else on the thread that delivers them (the receive thread,
	/// or the thread calling the Subscription member that activates a subscription).
	/// </summary>
	public class SharedDictionary
	{
		private enum State { Closed, Connecting, Open }

		private class Pending
		{
			internal int Seq;
			internal byte Op;
			internal byte[] Bytes;
		}

		private static readonly AnyAssemblyBinder binder = new AnyAssemblyBinder();

		private readonly object sync = new object();
		private OrderedDictionary values = new OrderedDictionary();
		private readonly Dictionary<string, List<Pending>> pending = new Dictionary<string, List<Pending>>();
		private readonly Queue<Action> events = new Queue<Action>();
		private bool pumping;
		private State state = State.Closed;
		private Link link;
		private int generation;
		private int seq;

		internal readonly List<Subscription> Subscriptions = new List<Subscription>();

		public event EventHandler Opened;

		public event DisconnectedEventHandler Disconnected;

		public string Url { get; set; }

		/// <summary>This connection's id, given by the server (null before the first open).</summary>
		public string Id { get; private set; }

		public object SyncRoot => sync;

		public ISynchronizeInvoke SynchronizingObject { get; set; }

		internal bool IsOpen => state == State.Open;

		/// <summary>Starts connecting in the background; raises Opened, or Disconnected on failure.</summary>
		public void Open()
		{
			int gen;
			lock (sync)
			{
				if (state != State.Closed)
					return;
				state = State.Connecting;
				gen = ++generation;
			}
			Wire.StartThread(() => Connect(gen, 1, 0), "SharedDictionary connection");
		}

		/// <summary>Disconnects (after sending the writes already made) and raises Disconnected.</summary>
		public void Close()
		{
			Link closing;
			lock (sync)
			{
				if (state == State.Closed)
					return;
				state = State.Closed;
				closing = link;
				link = null;
				pending.Clear();
				PostDisconnected(++generation);
			}
			if (closing != null)
				closing.Flush(2000);
			Pump();
		}

		/// <summary>
		/// Get: a key's value (null when absent; a Vector for a key appended to with "#-0"), or for
		/// a pattern an IEnumerable of Entry. Set: stores the value; "path#-0" appends to the vector
		/// at path; "path.transient" = Id ties path to this client (the server removes path when it
		/// disconnects); "path/.nostore" = true makes later writes to path reach subscriptions
		/// without being stored. Neither of the last two stores a key.
		/// </summary>
		public object this[string path]
		{
			get
			{
				lock (sync)
					return Wire.IsPattern(path) ? Entries(path) : ToObject(View(path));
			}
			set
			{
				if (path.EndsWith(".transient"))
				{
					string owner = Convert.ToString(value);
					Send(Wire.Transient, path.Substring(0, path.Length - ".transient".Length), w => w.Write(owner));
					return;
				}
				if (path.EndsWith("/.nostore"))
				{
					bool on = value is bool && (bool)value;
					Send(Wire.NoStore, path.Substring(0, path.Length - "/.nostore".Length), w => w.Write(on));
					return;
				}
				byte op = path.EndsWith("#-0") ? Wire.Append : Wire.Set;
				if (op == Wire.Append)
					path = path.Substring(0, path.Length - 3);
				byte[] bytes = Serialize(value);
				lock (sync)
				{
					if (Send(op, path, w => Wire.WriteBytes(w, bytes)))
						AddPending(path, new Pending { Seq = seq, Op = op, Bytes = bytes });
				}
			}
		}

		/// <summary>Whether a key, or any key matching a pattern, exists.</summary>
		public bool Contains(string pattern)
		{
			lock (sync)
				return Keys(pattern).Count > 0;
		}

		/// <summary>Removes a key, or every key matching a pattern.</summary>
		public void Remove(string pattern)
		{
			lock (sync)
			{
				List<string> keys = Keys(pattern);
				if (Send(Wire.Remove, pattern, null))
				{
					foreach (string key in keys)
						AddPending(key, new Pending { Seq = seq, Op = Wire.Remove });
				}
			}
		}

		public class Entry
		{
			internal Entry(string path, object value)
			{
				Path = path;
				Value = value;
			}

			public string Path { get; private set; }

			public object Value { get; private set; }
		}

		/// <summary>The values appended to a key with "#-0", oldest first.</summary>
		public class Vector
		{
			private readonly List<byte[]> items;

			internal Vector(List<byte[]> items)
			{
				this.items = items;
			}

			public int Count => items.Count;

			public object this[int index] => Deserialize(items[index]);
		}

		/// <summary>The keys matching a pattern (or the key itself) with their values; call under the lock.</summary>
		internal List<Entry> Entries(string pattern)
		{
			return Keys(pattern).ConvertAll(key => new Entry(key, ToObject(View(key))));
		}

		/// <summary>Queues an event; call under the lock, then Pump after leaving it.</summary>
		internal void Post(Action raise)
		{
			ISynchronizeInvoke target = SynchronizingObject;
			try
			{
				if (target != null)
				{
					target.BeginInvoke(raise, null);
					return;
				}
			}
			catch (Exception)
			{
				// No window handle (yet): raised here instead.
			}
			events.Enqueue(raise);
		}

		/// <summary>Raises the queued events, unless another thread is already doing so.</summary>
		internal void Pump()
		{
			lock (sync)
			{
				if (pumping)
					return;
				pumping = true;
			}
			while (true)
			{
				Action raise;
				lock (sync)
				{
					if (events.Count == 0)
					{
						pumping = false;
						return;
					}
					raise = events.Dequeue();
				}
				try
				{
					raise();
				}
				catch (Exception ex) when (!(ex is ThreadAbortException))
				{
					Console.Error.WriteLine("SharedDictionary: event handler failed: " + ex);
				}
			}
		}

		private bool Send(byte op, string path, Action<BinaryWriter> rest)
		{
			lock (sync)
			{
				if (state == State.Open)
					link.Send(Wire.Payload(op, ++seq, path, rest));
				return state == State.Open;
			}
		}

		private void AddPending(string path, Pending p)
		{
			List<Pending> list;
			if (!pending.TryGetValue(path, out list))
				pending[path] = list = new List<Pending>();
			list.Add(p);
		}

		private void DropPending(string path, int s)
		{
			List<Pending> list;
			if (pending.TryGetValue(path, out list) && list.RemoveAll(p => p.Seq == s) > 0 && list.Count == 0)
				pending.Remove(path);
		}

		/// <summary>A key's state as this client sees it: the server's, then own pending writes.</summary>
		private object View(string path)
		{
			object current = values[path];
			List<Pending> list;
			if (pending.TryGetValue(path, out list))
			{
				foreach (Pending p in list)
					current = Wire.Apply(current, p.Op, p.Bytes);
			}
			return current;
		}

		private List<string> Keys(string pattern)
		{
			List<string> keys = new List<string>();
			if (!Wire.IsPattern(pattern))
			{
				if (View(pattern) != null)
					keys.Add(pattern);
				return keys;
			}
			foreach (string key in values.Keys)
			{
				if (Wire.Match(pattern, key) && View(key) != null)
					keys.Add(key);
			}
			foreach (string key in pending.Keys)
			{
				if (!values.Contains(key) && Wire.Match(pattern, key) && View(key) != null)
					keys.Add(key);
			}
			return keys;
		}

		/// <summary>Tries to connect (attempts times, delay ms before each); then receives until the connection ends.</summary>
		private void Connect(int gen, int attempts, int delay)
		{
			for (int i = 0; i < attempts; i++)
			{
				Thread.Sleep(delay);
				lock (sync)
				{
					if (gen != generation)
						return;
				}
				TcpClient client = new TcpClient(AddressFamily.InterNetwork);
				try
				{
					Uri uri = new Uri(Url);
					client.Connect(uri.Host, uri.Port);
				}
				catch (Exception)
				{
					client.Close();
					continue;
				}
				Link l = new Link(client);
				lock (sync)
				{
					if (gen == generation)
						link = l;
					else
						l.Close();
				}
				Receive(l, gen);
				return;
			}
			Lost(gen);
		}

		private void Receive(Link l, int gen)
		{
			try
			{
				while (true)
				{
					byte[] frame = l.Receive();
					lock (sync)
					{
						if (gen == generation)
							Handle(new BinaryReader(new MemoryStream(frame)));
					}
					Pump();
				}
			}
			catch (Exception ex)
			{
				if (!(ex is IOException || ex is SocketException || ex is ObjectDisposedException || ex is ThreadAbortException))
					Console.Error.WriteLine("SharedDictionary: connection failed: " + ex);
			}
			l.Dispose();
			Lost(gen);
		}

		/// <summary>The connection (or the attempt to make one) of this generation has ended.</summary>
		private void Lost(int gen)
		{
			lock (sync)
			{
				if (gen != generation)
					return;
				link = null;
				state = State.Closed;
				pending.Clear();
				PostDisconnected(gen);
			}
			Pump();
		}

		private void Handle(BinaryReader r)
		{
			byte op = r.ReadByte();
			int s = r.ReadInt32();
			string path = r.ReadString();
			if (op == Wire.Welcome)
			{
				OrderedDictionary fresh = new OrderedDictionary();
				for (int n = r.ReadInt32(); n > 0; n--)
					fresh[r.ReadString()] = Wire.ReadState(r);
				Reopen(path, fresh);
			}
			else if (op == Wire.Change)
			{
				SubscriptionNotification reason = (SubscriptionNotification)r.ReadByte();
				bool append = r.ReadBoolean();
				bool stored = r.ReadBoolean();
				string origin = r.ReadString();
				object value = Wire.ReadState(r);
				object previous = Wire.ReadState(r);
				if (stored && reason == SubscriptionNotification.Removed)
					values.Remove(path);
				else if (stored)
					values[path] = Wire.Apply(values[path], append ? Wire.Append : Wire.Set, (byte[])value);
				if (origin == Id)
					DropPending(path, s);
				Notify(reason, path, value, previous);
			}
			else if (op == Wire.Ack)
			{
				foreach (string key in new List<string>(pending.Keys))
					DropPending(key, s);
			}
		}

		/// <summary>
		/// Takes the server's snapshot. Subscriptions that stayed active across a drop are told what
		/// changed meanwhile; then Opened is raised and waiting subscriptions become active.
		/// </summary>
		private void Reopen(string id, OrderedDictionary fresh)
		{
			OrderedDictionary old = values;
			values = fresh;
			Id = id;
			state = State.Open;
			foreach (DictionaryEntry e in fresh)
			{
				object before = old[e.Key];
				if (before == null)
					Notify(SubscriptionNotification.Added, (string)e.Key, e.Value, null);
				else if (!Wire.Same(before, e.Value))
					Notify(SubscriptionNotification.Modified, (string)e.Key, e.Value, before);
			}
			foreach (DictionaryEntry e in old)
			{
				if (!fresh.Contains(e.Key))
					Notify(SubscriptionNotification.Removed, (string)e.Key, null, e.Value);
			}
			Post(() => Opened?.Invoke(this, EventArgs.Empty));
			foreach (Subscription sub in Subscriptions.ToArray())
				sub.Refresh(this);
		}

		/// <summary>Queues Notified for every active subscription whose pattern matches.</summary>
		private void Notify(SubscriptionNotification reason, string path, object value, object previous)
		{
			SubscriptionEventArgs args = null;
			foreach (Subscription sub in Subscriptions)
			{
				if (!sub.Active || !Wire.Match(sub.Pattern, path))
					continue;
				args = args ?? new SubscriptionEventArgs(reason, path, ToObject(value), ToObject(previous));
				SubscriptionEventArgs e = args;
				Post(() => sub.OnNotified(e));
			}
		}

		/// <summary>Raises Disconnected; after the handler, retries as it asked unless Open or Close came first.</summary>
		private void PostDisconnected(int gen)
		{
			Post(() =>
			{
				DisconnectedEventArgs e = new DisconnectedEventArgs();
				Disconnected?.Invoke(this, e);
				if (e.RetryCount <= 0)
					return;
				int next;
				lock (sync)
				{
					if (gen != generation || state != State.Closed)
						return;
					state = State.Connecting;
					next = ++generation;
				}
				Wire.StartThread(() => Connect(next, e.RetryCount, Math.Max(0, e.RetryTimeout)), "SharedDictionary connection");
			});
		}

		private static object ToObject(object state)
		{
			if (state is List<byte[]>)
				return new Vector((List<byte[]>)state);
			return state == null ? null : Deserialize((byte[])state);
		}

		private static byte[] Serialize(object value)
		{
			if (value == null)
				return new byte[0];
			MemoryStream m = new MemoryStream();
			new BinaryFormatter().Serialize(m, value);
			return m.ToArray();
		}

		private static object Deserialize(byte[] bytes)
		{
			if (bytes.Length == 0)
				return null;
			try
			{
				return new BinaryFormatter { Binder = binder }.Deserialize(new MemoryStream(bytes));
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine("SharedDictionary: cannot read a value: " + ex.Message);
				return null;
			}
		}

		/// <summary>Finds types among the loaded assemblies too (plug-ins are loaded with LoadFrom).</summary>
		private sealed class AnyAssemblyBinder : SerializationBinder
		{
			private readonly Hashtable found = new Hashtable();

			public override Type BindToType(string assemblyName, string typeName)
			{
				string key = typeName + ", " + assemblyName;
				lock (found)
				{
					if (found.ContainsKey(key))
						return (Type)found[key];
				}
				string simple = new AssemblyName(assemblyName).Name;
				Type type = null;
				foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
				{
					if (type == null && a.GetName().Name == simple)
						type = a.GetType(typeName, false);
				}
				type = type ?? Type.GetType(key, false);
				if (type != null)
				{
					lock (found)
						found[key] = type;
				}
				return type;
			}
		}
	}
}
