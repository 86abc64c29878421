// Stand-in for the unavailable GroupLab.Networking shared-dictionary server, written from the
// callers of its client library: it keeps the one shared copy in memory and tells every client
// of every change.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GroupLab.Networking;

namespace SdServer
{
	/// <summary>
	/// Listens on 127.0.0.1. Applies each client's changes in arrival order and sends each
	/// applied change to every connected client (the writer too). A new client gets its id and a
	/// snapshot. Keys tied to a client with ".transient" are removed when it disconnects; writes
	/// to a path flagged "/.nostore" are sent on but not kept. Nothing is kept on disk.
	/// </summary>
	public class Server
	{
		private class Peer
		{
			internal string Id;
			internal Link Link;
			internal HashSet<string> Transients = new HashSet<string>();
		}

		private readonly object gate = new object();
		private readonly OrderedDictionary store = new OrderedDictionary();
		private readonly HashSet<string> noStore = new HashSet<string>();
		private readonly List<Peer> peers = new List<Peer>();
		private TcpListener listener;
		private int lastId;

		/// <summary>A server for the given port; 0 picks a free port (see Port after Start).</summary>
		public Server(int port)
		{
			Port = port;
		}

		/// <summary>The port listened on (the one picked, after Start, when 0 was given).</summary>
		public int Port { get; private set; }

		public void Start()
		{
			listener = new TcpListener(IPAddress.Loopback, Port);
			listener.Start();
			Port = ((IPEndPoint)listener.LocalEndpoint).Port;
			Wire.StartThread(Accept, "SdServer accept");
		}

		/// <summary>Stops listening and drops every client.</summary>
		public void Stop()
		{
			listener.Stop();
			lock (gate)
			{
				foreach (Peer peer in peers)
					peer.Link.Abort();
			}
		}

		private void Accept()
		{
			while (true)
			{
				TcpClient client;
				try
				{
					client = listener.AcceptTcpClient();
				}
				catch (Exception)
				{
					return;
				}
				Wire.StartThread(() => Serve(client), "SdServer client");
			}
		}

		private void Serve(TcpClient client)
		{
			Peer peer = new Peer();
			peer.Link = new Link(client);
			lock (gate)
			{
				peer.Id = (++lastId).ToString();
				peers.Add(peer);
				peer.Link.Send(Wire.Payload(Wire.Welcome, 0, peer.Id, w =>
				{
					w.Write(store.Count);
					foreach (System.Collections.DictionaryEntry e in store)
					{
						w.Write((string)e.Key);
						Wire.WriteState(w, e.Value);
					}
				}));
			}
			try
			{
				while (true)
				{
					byte[] frame = peer.Link.Receive();
					lock (gate)
						Handle(peer, new BinaryReader(new MemoryStream(frame)));
				}
			}
			catch (Exception ex)
			{
				if (!(ex is IOException || ex is SocketException || ex is ObjectDisposedException || ex is ThreadAbortException))
					Console.Error.WriteLine("SdServer: client " + peer.Id + " failed: " + ex);
			}
			lock (gate)
			{
				peers.Remove(peer);
				foreach (string path in peer.Transients)
					RemoveKey(path, peer, 0);
			}
			peer.Link.Dispose();
		}

		private void Handle(Peer peer, BinaryReader r)
		{
			byte op = r.ReadByte();
			int seq = r.ReadInt32();
			string path = r.ReadString();
			if (op == Wire.Set || op == Wire.Append)
			{
				byte[] value = Wire.ReadBytes(r);
				bool append = op == Wire.Append;
				if (noStore.Contains(path))
				{
					Broadcast(SubscriptionNotification.Added, path, append, false, peer, seq, value, null);
					return;
				}
				object previous = store[path];
				store[path] = Wire.Apply(previous, op, value);
				SubscriptionNotification reason = previous == null ? SubscriptionNotification.Added : SubscriptionNotification.Modified;
				// An append tells the appended value only, not the whole vector before it.
				Broadcast(reason, path, append, true, peer, seq, value, append && previous is List<byte[]> ? null : previous);
			}
			else if (op == Wire.Remove)
			{
				List<string> keys = new List<string>();
				foreach (string key in store.Keys)
				{
					if (Wire.Match(path, key))
						keys.Add(key);
				}
				foreach (string key in keys)
					RemoveKey(key, peer, seq);
				peer.Link.Send(Wire.Payload(Wire.Ack, seq, path, null));
			}
			else if (op == Wire.Transient)
			{
				string owner = r.ReadString();
				Peer tied = peers.Find(p => p.Id == owner);
				if (tied != null)
					tied.Transients.Add(path);
				else
					RemoveKey(path, peer, 0);
			}
			else if (op == Wire.NoStore)
			{
				if (r.ReadBoolean())
					noStore.Add(path);
				else
					noStore.Remove(path);
			}
		}

		private void RemoveKey(string path, Peer origin, int seq)
		{
			object previous = store[path];
			if (previous == null)
				return;
			store.Remove(path);
			Broadcast(SubscriptionNotification.Removed, path, false, true, origin, seq, null, previous);
		}

		private void Broadcast(SubscriptionNotification reason, string path, bool append, bool stored, Peer origin, int seq, object value, object previous)
		{
			byte[] payload = Wire.Payload(Wire.Change, seq, path, w =>
			{
				w.Write((byte)reason);
				w.Write(append);
				w.Write(stored);
				w.Write(origin.Id);
				Wire.WriteState(w, value);
				Wire.WriteState(w, previous);
			});
			foreach (Peer peer in peers)
				peer.Link.Send(payload);
		}
	}

	public static class Program
	{
		public static int Main(string[] args)
		{
			int port;
			if (args.Length != 1 || !int.TryParse(args[0], out port))
			{
				Console.Error.WriteLine("usage: SdServer PORT");
				return 2;
			}
			Server server = new Server(port);
			server.Start();
			Console.WriteLine("SdServer listening on 127.0.0.1:" + server.Port);
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}
	}
}
