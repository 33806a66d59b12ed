using System;
using System.Data;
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
		}

		public virtual bool Validate()
		{
			return true;
		}

		public abstract object GetData(object[] param);

		public abstract object GetData(SqlParameter[] param);

		public virtual Type DefaultDataType
		{
			get { return typeof(DataSet); }
		}
	}
}
