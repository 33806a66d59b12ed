using System;
using System.Collections;
using Torretra.MWS.Common.RelationalModel.Interfaces;

namespace Torretra.MWS.Common.Data
{
	/// <summary>
	/// The command sets of a class view, by table alias.
	/// </summary>
	public class BaseObjectCommandSet
	{
		public string[] Tables
		{
			get { throw new NotImplementedException("Base objects: load, check and update; class-view tables (J12)"); }
		}

		public Hashtable TablesWithCommands
		{
			get { throw new NotImplementedException("Base objects: load, check and update; class-view tables (J12)"); }
		}

		public void CreateCommandSet(string tableAlias)
		{
			throw new NotImplementedException("Base objects: load, check and update; class-view tables (J12)");
		}

		public IClassView GetClassViewByTable(string tableName)
		{
			throw new NotImplementedException("Base objects: load, check and update; class-view tables (J12)");
		}
	}
}
