/*
 * Holds DataSets under string keys in a synchronized Hashtable; the indexer gives null for a
 * missing key.
 */
using System.Collections;
using System.Data;

namespace Torretra.Helpers.Collections
{
	/// <summary>
	/// DataSets by key.
	/// </summary>
	public class DataSetsCollection
	{
		private readonly Hashtable m_Items = Hashtable.Synchronized(new Hashtable());

		public bool Contains(string key)
		{
			return m_Items.ContainsKey(key);
		}

		public DataSet this[string key]
		{
			get { return (DataSet)m_Items[key]; }
		}

		/// <summary>
		/// Throws when the key is already present.
		/// </summary>
		public void Add(string key, DataSet dataSet)
		{
			m_Items.Add(key, dataSet);
		}
	}
}
