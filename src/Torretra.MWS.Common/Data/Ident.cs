using System;
using System.Data;

namespace Torretra.MWS.Common.Data
{
	/// <summary>
	/// The identity rows of a base object.
	/// </summary>
	public class Ident : DataTable
	{
		public int ID
		{
			get { throw new NotImplementedException("Base objects: load, check and update; class-view tables (J12)"); }
		}
	}
}
