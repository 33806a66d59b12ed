using System.Data;

namespace Torretra.MWS.Common.Interfaces
{
	/// <summary>
	/// One folder of the folder tree: its row and its configuration node.
	/// </summary>
	public interface IFolderTreeData
	{
		TreeFolderState FolderState { get; }
		object FolderNode { get; }
		DataRow Row { get; }
	}
}
