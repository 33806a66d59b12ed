using System;
using System.Data;
using Torretra.MWS.Common.RelationalModel.Interfaces;

namespace Torretra.MWS.Common.Data
{
	/// <summary>
	/// Makes and keeps the command sets of class views.
	/// </summary>
	public class BaseObjectCommandSetFactory
	{
		public BaseObjectCommandSet GetCommandSet(IClassView classView)
		{
			throw new NotImplementedException("Base objects: load, check and update; class-view tables (J12)");
		}

		public BaseObjectCommandSet GetCommandSet(IClassView classView, DataSet baseObject)
		{
			throw new NotImplementedException("Base objects: load, check and update; class-view tables (J12)");
		}

		public void Clear()
		{
			throw new NotImplementedException("Base objects: load, check and update; class-view tables (J12)");
		}
	}
}
