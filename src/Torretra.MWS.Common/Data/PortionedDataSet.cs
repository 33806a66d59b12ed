using System;
using System.Data;

namespace Torretra.MWS.Common.Data
{
	/// <summary>
	/// A DataSet handed out in portions.
	/// </summary>
	public class PortionedDataSet : DataSet
	{
		public static DataSet GetPortionedDataSet(DataSet ds)
		{
			throw new NotImplementedException("Data services, stored procedures, unique ids, safe mode (J7-J10)");
		}
	}
}
