using System;
using System.Data;
using Torretra.MWS.Common.RelationalModel.Interfaces;

namespace Torretra.MWS.Common.Data.History
{
	/// <summary>
	/// Records the history of saved objects.
	/// </summary>
	public static class BaseObjectHistoryController
	{
		public static Guid SaveItemsHistory(BaseObjectCommandSet commandSet, DataSet baseObject, IClassView classView)
		{
			throw new NotImplementedException("History, protocol log and class cache settings (J13, J14, J16)");
		}

		public static Guid SaveRelatedItemHistory(IClassView classView, DataSet data, BaseObject parent, int userNo)
		{
			throw new NotImplementedException("History, protocol log and class cache settings (J13, J14, J16)");
		}

		public static void CommitHistory(Guid historyId)
		{
			throw new NotImplementedException("History, protocol log and class cache settings (J13, J14, J16)");
		}

		public static void RollbackHistory(Guid historyId)
		{
			throw new NotImplementedException("History, protocol log and class cache settings (J13, J14, J16)");
		}
	}
}
