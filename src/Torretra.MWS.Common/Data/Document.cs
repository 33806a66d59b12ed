using Torretra.MWS.Common.Interfaces;
using Torretra.MWS.Common.RelationalModel.Interfaces;

namespace Torretra.MWS.Common.Data
{
	/// <summary>
	/// A base object that is a document.
	/// </summary>
	public class Document : BaseObject, IDocument
	{
		public Document()
		{
		}

		public Document(IClassView classView, Ident objectID, int position)
			: base(classView, objectID, position)
		{
		}
	}
}
