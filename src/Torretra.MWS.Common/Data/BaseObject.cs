using System;
using System.Data;
using Torretra.MWS.Common.RelationalModel.Interfaces;

namespace Torretra.MWS.Common.Data
{
	/// <summary>
	/// An object of a class view: its tables in one DataSet.
	/// </summary>
	public class BaseObject : DataSet
	{
		public Ident ObjectID
		{
			get { throw new NotImplementedException("Base objects: load, check and update; class-view tables (J12)"); }
		}

		public IClassView ClassView
		{
			get { throw new NotImplementedException("Base objects: load, check and update; class-view tables (J12)"); }
		}

		public int Position
		{
			get { throw new NotImplementedException("Base objects: load, check and update; class-view tables (J12)"); }
		}

		public void UpdateChildrenReferences()
		{
			throw new NotImplementedException("Base objects: load, check and update; class-view tables (J12)");
		}
	}
}
