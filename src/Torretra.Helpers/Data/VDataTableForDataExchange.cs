namespace Torretra.Helpers.Data
{
	/// <summary>
	/// A VDataTable for data exchange; DataManager does not log its loading.
	/// </summary>
	public class VDataTableForDataExchange : VDataTable
	{
		public VDataTableForDataExchange()
		{
		}
	}
}
