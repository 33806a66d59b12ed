using System;
using System.Data.SqlClient;
using Torretra.Helpers.Data.Interfaces;

namespace Torretra.Helpers.Data
{
	/// <summary>
	/// Base of the data services DataManager creates by name (one string constructor argument).
	/// </summary>
	public abstract class AbstractDataService : IDataService
	{
		private readonly string m_Name;

		protected AbstractDataService(string name)
		{
			m_Name = name;
		}

		protected string Name
		{
			get { return m_Name; }
		}

		public virtual void Initialize(params object[] initParam)
		{
			throw new NotImplementedException("Data services, stored procedures, unique ids, safe mode (J7-J10)");
		}

		public virtual bool Validate()
		{
			throw new NotImplementedException("Data services, stored procedures, unique ids, safe mode (J7-J10)");
		}

		public virtual object GetData(object[] param)
		{
			throw new NotImplementedException("Data services, stored procedures, unique ids, safe mode (J7-J10)");
		}

		public virtual object GetData(SqlParameter[] param)
		{
			throw new NotImplementedException("Data services, stored procedures, unique ids, safe mode (J7-J10)");
		}

		public virtual Type DefaultDataType
		{
			get { throw new NotImplementedException("Data services, stored procedures, unique ids, safe mode (J7-J10)"); }
		}
	}
}
