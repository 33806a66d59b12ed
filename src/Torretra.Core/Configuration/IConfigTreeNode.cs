using System.Collections;

namespace Torretra.Core.Configuration
{
	/// <summary>
	/// A section of the configuration tree.
	/// </summary>
	public interface IConfigTreeNode
	{
		ArrayList BuildChildItems(object owner);
	}
}
