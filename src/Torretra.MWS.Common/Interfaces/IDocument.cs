namespace Torretra.MWS.Common.Interfaces
{
	/// <summary>
	/// Marks a base object that is a document.
	/// </summary>
	public interface IDocument
	{
	}
}
