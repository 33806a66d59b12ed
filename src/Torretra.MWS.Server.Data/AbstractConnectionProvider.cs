using System.Data.SqlClient;

using Torretra.Helpers.Data;
using Torretra.Core;
using Torretra.Core.Exceptions;
using Torretra.Core.Builders;
using Torretra.Core.Builders.Connection;
using Torretra.Core.Logger;

using Torretra.MWS.Common.Interfaces;

namespace Torretra.MWS.Server.Data
{
	/// <summary>
	/// Represent connection provider
	/// Provide class for database access either thru internal connection or 
	/// connection (configuration) argumented to constructor
	/// including the reserv connection
	/// </summary>
	public abstract class AbstractConnectionProvider : IAppServerObject
	{
		protected abstract string ConnectionString
		{
			get;
		}

		protected abstract string ReservConnectionString
		{
			get;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public AbstractConnectionProvider()
		{
		}

		public virtual string ConnectionName
		{
			get
			{
				// Empty unless a subclass supplies a name.
				return string.Empty;
			}
		}

		internal virtual SqlConnection Connection
		{
			get
			{
				// Every read calls the helper again with both strings, so read this once per unit
				// of work and keep the result.
				return ConnectionHelper.CreateAndOpenConnection(ConnectionString, ReservConnectionString);
			}
		}		
		#region IAppServerObject Members
		public virtual void Initialize(IAppServerGlobal appServer)
		{
		}
		#endregion
	}
}
