using System;

namespace Torretra.MWS.Common
{
	/// <summary>
	/// Turns attribute expressions into SQL. A mirrored expression "refColumn.Table.Column" mirrors Column of the
	/// Table row whose key pk_id is the value of refColumn in tableOrView.
	/// </summary>
	public static class DependenciesAgent
	{
		public static string PrepareInnerSql(string expression, string tableOrView)
		{
			string[] path = expression.Trim().Split('.');
			return string.Format("select mr.{2} from {1} mr where mr.pk_id = {3}.{0}", path[0], path[1], path[2], tableOrView);
		}
	}
}
