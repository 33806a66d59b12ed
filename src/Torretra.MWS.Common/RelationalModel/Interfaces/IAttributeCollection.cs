using System.Collections;

namespace Torretra.MWS.Common.RelationalModel.Interfaces
{
	/// <summary>
	/// The attributes (IAttribute) of a class view.
	/// </summary>
	public interface IAttributeCollection : IEnumerable
	{
		bool Contains(string attributeName);
	}
}
