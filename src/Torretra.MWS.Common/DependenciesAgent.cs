using System;

namespace Torretra.MWS.Common
{
	/// <summary>
	/// Turns attribute expressions into SQL.
	/// </summary>
	public static class DependenciesAgent
	{
		public static string PrepareInnerSql(string expression, string tableOrView)
		{
			throw new NotImplementedException("Paged class data: GetClassDataProvider and SqlDataProvider (J11)");
		}
	}
}
