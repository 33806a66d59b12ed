namespace Torretra.MWS.Common.RelationalModel.Interfaces
{
	/// <summary>
	/// The host's current class model.
	/// </summary>
	public interface IModel
	{
		string[] GetClassNamesForTable(string table);
		IClassView GetClass(string className);
	}
}
