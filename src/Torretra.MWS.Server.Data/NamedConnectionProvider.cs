/*
 * Provides the connection and reserve connection strings for one named connection. Both are
 * resolved through ConnectionBuilder on the first read of either property and then cached.
 */
using System;
using Torretra.MWS.Common.Interfaces;
using Torretra.Core.Builders.Connection;

namespace Torretra.MWS.Server.Data
{
	/// <summary>
	/// Summary description for NamedConnectionProvider.
	/// </summary>
	internal sealed class NamedConnectionProvider : AbstractConnectionProvider
	{
		/// <summary>
		/// Static lock, so Prepare is serialised across every instance and not just per connection
		/// name.
		/// </summary>
		private static object syncObj = new Object();
		string connectionName = null;
		string connectionString = null;
		string connectionStringReserv = null;

		public NamedConnectionProvider(string name) : base()
		{
			this.connectionName = name;
		}

		#region properties
		public override string ConnectionName
		{
			get
			{
				return this.connectionName;
			}
		}

		protected override string ConnectionString
		{
			get
			{
				Prepare();
				return this.connectionString;
			}
		}

		protected override string ReservConnectionString
		{
			get
			{
				Prepare();
				return this.connectionStringReserv;
			}
		}
		#endregion

		/// <summary>
		/// Runs only while connectionString is null. When the builder is missing or fails, both
		/// strings stay null, the exception is logged rather than thrown, and the next property
		/// read tries again.
		/// </summary>
		private void Prepare()
		{
			lock(syncObj)
			{
				if (this.connectionString == null)
				{
					try
					{
						ConnectionBuilder connectionBuilder = ConnectionBuilder.GetConnectionBuilder(this.connectionName);
						if (connectionBuilder != null)
						{
							this.connectionString = connectionBuilder.BuildConnectionString();
							this.connectionStringReserv = connectionBuilder.ReserveConnectionString;
						}
					}
					catch (Exception ex)
					{
						DataManager.Log.LogException(this, ex, true);
					}
				}
			}
		}
	}
}
