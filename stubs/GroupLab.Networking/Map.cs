// Stand-in for the unavailable GroupLab.Networking shared-dictionary library, written from its
// callers: the serializable string-keyed map that callers store as a value.
using System;
using System.Collections;

namespace GroupLab.Networking
{
	[Serializable]
	public class Map
	{
		private readonly Hashtable table = new Hashtable();

		/// <summary>The value at key, or null when absent.</summary>
		public object this[string key]
		{
			get { return table[key]; }
			set { table[key] = value; }
		}

		/// <summary>Sets key to value (an existing key is replaced).</summary>
		public void Add(string key, object value)
		{
			table[key] = value;
		}

		public bool Contains(string key)
		{
			return table.ContainsKey(key);
		}
	}
}
