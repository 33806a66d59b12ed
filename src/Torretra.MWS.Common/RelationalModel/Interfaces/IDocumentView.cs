namespace Torretra.MWS.Common.RelationalModel.Interfaces
{
	/// <summary>
	/// A class view of a document.
	/// </summary>
	public interface IDocumentView : IClassView
	{
	}
}
