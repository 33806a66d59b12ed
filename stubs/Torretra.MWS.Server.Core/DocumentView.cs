// Stand-in for the MWS application server (the host of the data layer): a document's class view.
using Torretra.MWS.Common.RelationalModel.Interfaces;

namespace Torretra.MWS.Server.Core
{
	/// <summary>
	/// A class view of a document.
	/// </summary>
	public class DocumentView : ClassView, IDocumentView
	{
	}
}
