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
			return Guid.Empty;
		}

		public static Guid SaveRelatedItemHistory(IClassView classView, DataSet data, BaseObject parent, int userNo)
		{
			return Guid.Empty;
		}

		public static void CommitHistory(Guid historyId)
		{
		}

		public static void RollbackHistory(Guid historyId)
		{
		}
	}
}
