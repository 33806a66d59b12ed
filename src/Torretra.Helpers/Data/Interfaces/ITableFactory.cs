namespace Torretra.Helpers.Data.Interfaces
{
	/// <summary>
	/// Marks a supplier of data tables (DataManager).
	/// </summary>
	public interface ITableFactory
	{
	}
}
