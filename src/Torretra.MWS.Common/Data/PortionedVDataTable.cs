using Torretra.Helpers.Data;

namespace Torretra.MWS.Common.Data
{
	/// <summary>
	/// The VDataTable DataManager uses by default.
	/// </summary>
	public class PortionedVDataTable : VDataTable
	{
		public PortionedVDataTable()
		{
		}
	}
}
