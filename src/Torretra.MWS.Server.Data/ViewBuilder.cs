using System;
using System.Data;
using Torretra.MWS.Common.Interfaces;
using Torretra.MWS.Common.RelationalModel.Interfaces;

namespace Torretra.MWS.Server.Data
{
	/// <summary>
	/// Builds the data tables of class views.
	/// </summary>
	public class ViewBuilder : IClientDataProvider
	{
		protected DataManager m_DataManager
		{
			get { return DataManager.GetInstance(); }
		}

		public DataTable GetDataTable(IClassView classView)
		{
			return GetDataTableForClassView(classView);
		}

		protected virtual DataTable GetDataTableForClassView(IClassView view)
		{
			throw new NotImplementedException("History, protocol log and class cache settings (J13, J14, J16)");
		}

		public void RequeryCasheDataTable(IClassView classView)
		{
		}
	}
}
