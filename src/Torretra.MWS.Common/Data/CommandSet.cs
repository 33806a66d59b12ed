using System;
using System.Data.SqlClient;

namespace Torretra.MWS.Common.Data
{
	/// <summary>
	/// The SQL commands of one table of a class view.
	/// </summary>
	public class CommandSet
	{
		public SqlCommand SelectCommand
		{
			get { throw new NotImplementedException("Base objects: load, check and update; class-view tables (J12)"); }
		}

		public SqlCommand InsertCommand
		{
			get { throw new NotImplementedException("Base objects: load, check and update; class-view tables (J12)"); }
		}

		public SqlCommand UpdateCommand
		{
			get { throw new NotImplementedException("Base objects: load, check and update; class-view tables (J12)"); }
		}

		public SqlCommand DeleteCommand
		{
			get { throw new NotImplementedException("Base objects: load, check and update; class-view tables (J12)"); }
		}

		public SqlCommand CheckCommand
		{
			get { throw new NotImplementedException("Base objects: load, check and update; class-view tables (J12)"); }
		}

		public SqlCommand LoadCommand
		{
			get { throw new NotImplementedException("Base objects: load, check and update; class-view tables (J12)"); }
		}

		public SqlCommand AfterSaveCommand
		{
			get { throw new NotImplementedException("Base objects: load, check and update; class-view tables (J12)"); }
		}

		public void AttachOnUpdate(SqlConnection connection, SqlTransaction transaction)
		{
			throw new NotImplementedException("Base objects: load, check and update; class-view tables (J12)");
		}

		public void DetachAfterUpdate()
		{
			throw new NotImplementedException("Base objects: load, check and update; class-view tables (J12)");
		}
	}
}
