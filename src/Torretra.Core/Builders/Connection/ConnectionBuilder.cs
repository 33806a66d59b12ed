using System.Xml;
using Torretra.Core.Configuration;

namespace Torretra.Core.Builders.Connection
{
	/// <summary>
	/// A named connection of the configuration's connectionStrings:
	/// &lt;add name=".." connectionString=".." reserveConnectionString=".."/&gt;.
	/// </summary>
	public class ConnectionBuilder
	{
		private readonly XmlElement entry;

		private ConnectionBuilder(XmlElement entry)
		{
			this.entry = entry;
		}

		/// <summary>
		/// The named connection, null when the configuration has none of that name.
		/// </summary>
		public static ConnectionBuilder GetConnectionBuilder(string connectionName)
		{
			XmlElement add = ConfigTree.GetInstance().FindEntry("connectionStrings", "name", connectionName);
			return add == null ? null : new ConnectionBuilder(add);
		}

		public string BuildConnectionString()
		{
			return entry.GetAttribute("connectionString");
		}

		/// <summary>
		/// The fallback connection string, "" when none.
		/// </summary>
		public string ReserveConnectionString
		{
			get { return entry.GetAttribute("reserveConnectionString"); }
		}
	}
}
