using System.Data;
using Torretra.MWS.Common.RelationalModel.Interfaces;

namespace Torretra.MWS.Common.Interfaces
{
	/// <summary>
	/// Gives the data table of a class view.
	/// </summary>
	public interface IClientDataProvider
	{
		DataTable GetDataTable(IClassView classView);
	}
}
