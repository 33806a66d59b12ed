// Stand-in for the MWS application server (the host of the data layer): the attributes of a class view.
using System;
using System.Collections.Generic;
using Torretra.MWS.Common.RelationalModel.Interfaces;

namespace Torretra.MWS.Server.Core
{
	/// <summary>
	/// The attributes of a class view; Contains(name) ignores case, as column names do.
	/// </summary>
	public class AttributeCollection : List<IAttribute>, IAttributeCollection
	{
		public bool Contains(string attributeName)
		{
			return Exists(a => string.Equals(a.Name, attributeName, StringComparison.OrdinalIgnoreCase));
		}
	}
}
