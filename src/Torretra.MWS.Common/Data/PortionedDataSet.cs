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
			PortionedDataSet portioned = new PortionedDataSet();
			portioned.Merge(ds);
			return portioned;
		}
	}
}
