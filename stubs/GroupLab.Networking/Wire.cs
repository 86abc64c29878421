// Stand-in for the unavailable GroupLab.Networking shared-dictionary library, written from its
// callers: the wire format shared by the client (SharedDictionary) and the server (SdServer).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;

[assembly: InternalsVisibleTo("SdServer")]

namespace GroupLab.Networking
{
	/// <summary>
	/// Frames are a 4-byte little-endian length and a payload written with BinaryWriter.
	/// Client to server: op, seq, path, then the op's data. Server to client: Welcome (id and
	/// snapshot), Change (one applied change, sent to every client) and Ack (end of a Remove).
	/// A stored state is a byte[] (one value serialized by a client; empty means null) or a
	/// List&lt;byte[]&gt; (a vector); null means absent. The server never looks inside the bytes.
	/// </summary>
	internal static class Wire
	{
		internal const byte Set = 1, Append = 2, Remove = 3, Transient = 4, NoStore = 5;
		internal const byte Welcome = 10, Change = 11, Ack = 12;

		private static readonly Hashtable patterns = new Hashtable();

		/// <summary>Starts a background thread, so no connection keeps a process alive.</summary>
		internal static Thread StartThread(ThreadStart start, string name)
		{
			Thread thread = new Thread(start);
			thread.IsBackground = true;
			thread.Name = name;
			try
			{
				thread.Start();
			}
			catch (ExecutionEngineException)
			{
				// The runtime is shutting down.
			}
			return thread;
		}

		internal static byte[] Payload(byte op, int seq, string path, Action<BinaryWriter> rest)
		{
			MemoryStream m = new MemoryStream();
			BinaryWriter w = new BinaryWriter(m);
			w.Write(op);
			w.Write(seq);
			w.Write(path);
			if (rest != null)
				rest(w);
			w.Flush();
			return m.ToArray();
		}

		internal static void WriteState(BinaryWriter w, object state)
		{
			byte[] bytes = state as byte[];
			List<byte[]> list = state as List<byte[]>;
			if (bytes != null)
			{
				w.Write((byte)1);
				WriteBytes(w, bytes);
			}
			else if (list != null)
			{
				w.Write((byte)2);
				w.Write(list.Count);
				foreach (byte[] b in list)
					WriteBytes(w, b);
			}
			else
				w.Write((byte)0);
		}

		internal static object ReadState(BinaryReader r)
		{
			byte kind = r.ReadByte();
			if (kind == 1)
				return ReadBytes(r);
			if (kind != 2)
				return null;
			int n = r.ReadInt32();
			List<byte[]> list = new List<byte[]>(n);
			for (int i = 0; i < n; i++)
				list.Add(ReadBytes(r));
			return list;
		}

		internal static void WriteBytes(BinaryWriter w, byte[] b)
		{
			w.Write(b.Length);
			w.Write(b);
		}

		internal static byte[] ReadBytes(BinaryReader r)
		{
			return r.ReadBytes(r.ReadInt32());
		}

		/// <summary>
		/// The state after an op: Set replaces, Append adds to a copy of the vector (a stored list is
		/// never changed, so a Vector can share it), Remove clears.
		/// </summary>
		internal static object Apply(object state, byte op, byte[] bytes)
		{
			if (op == Set)
				return bytes;
			if (op != Append)
				return null;
			List<byte[]> list = state is List<byte[]> ? new List<byte[]>((List<byte[]>)state) : new List<byte[]>();
			list.Add(bytes);
			return list;
		}

		/// <summary>Whether two states hold the same bytes.</summary>
		internal static bool Same(object a, object b)
		{
			return StructuralComparisons.StructuralEqualityComparer.Equals(
				Payload(0, 0, "", w => WriteState(w, a)), Payload(0, 0, "", w => WriteState(w, b)));
		}

		internal static bool IsPattern(string path)
		{
			return path.IndexOf('?') >= 0 || path.IndexOf('*') >= 0;
		}

		/// <summary>'?' is one path segment (no '/'), '*' any run of characters (also '/' and none).</summary>
		internal static bool Match(string pattern, string path)
		{
			if (!IsPattern(pattern))
				return pattern == path;
			Regex regex;
			lock (patterns)
			{
				regex = (Regex)patterns[pattern];
				if (regex == null)
				{
					string re = Regex.Escape(pattern).Replace("\\?", "[^/]+").Replace("\\*", ".*");
					regex = new Regex("^" + re + "$", RegexOptions.Singleline);
					patterns[pattern] = regex;
				}
			}
			return regex.IsMatch(path);
		}
	}

	/// <summary>
	/// One TCP connection. Sends are queued and written by a background thread, so no caller
	/// ever blocks on the network; Close lets the queue drain, then ends the sending side.
	/// </summary>
	internal sealed class Link
	{
		private readonly TcpClient client;
		private readonly BinaryReader reader;
		private readonly Queue<byte[]> outbox = new Queue<byte[]>();
		private readonly Thread writer;
		private bool closed;

		internal Link(TcpClient client)
		{
			this.client = client;
			client.NoDelay = true;
			reader = new BinaryReader(client.GetStream());
			writer = Wire.StartThread(Write, "SharedDictionary writer");
		}

		/// <summary>Queues a payload to send (dropped once closed).</summary>
		internal void Send(byte[] payload)
		{
			lock (outbox)
			{
				if (closed)
					return;
				outbox.Enqueue(payload);
				Monitor.Pulse(outbox);
			}
		}

		/// <summary>The next frame's payload; throws an IOException when the connection has ended.</summary>
		internal byte[] Receive()
		{
			int length = reader.ReadInt32();
			byte[] payload = reader.ReadBytes(length);
			if (payload.Length != length)
				throw new EndOfStreamException();
			return payload;
		}

		internal void Close()
		{
			lock (outbox)
			{
				closed = true;
				Monitor.Pulse(outbox);
			}
		}

		internal void Abort()
		{
			Close();
			client.Close();
		}

		/// <summary>Closes, then waits (a while at most) until what was queued has been sent.</summary>
		internal void Flush(int timeout)
		{
			Close();
			writer.Join(timeout);
		}

		internal void Dispose()
		{
			Flush(5000);
			client.Close();
		}

		private void Write()
		{
			try
			{
				BinaryWriter w = new BinaryWriter(new BufferedStream(client.GetStream()));
				while (true)
				{
					byte[] payload;
					lock (outbox)
						payload = outbox.Count > 0 ? outbox.Dequeue() : null;
					if (payload == null)
					{
						// Nothing more queued: send what is buffered (outside the lock), then wait.
						w.Flush();
						lock (outbox)
						{
							while (outbox.Count == 0 && !closed)
								Monitor.Wait(outbox);
							if (outbox.Count == 0)
								break;
							payload = outbox.Dequeue();
						}
					}
					w.Write(payload.Length);
					w.Write(payload);
				}
				w.Flush();
				client.Client.Shutdown(SocketShutdown.Send);
			}
			catch (Exception)
			{
				client.Close();
			}
		}
	}
}
