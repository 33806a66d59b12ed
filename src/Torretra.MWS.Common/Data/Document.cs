using Torretra.MWS.Common.Interfaces;

namespace Torretra.MWS.Common.Data
{
	/// <summary>
	/// A base object that is a document.
	/// </summary>
	public class Document : BaseObject, IDocument
	{
	}
}
