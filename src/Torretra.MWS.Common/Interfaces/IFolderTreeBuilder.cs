namespace Torretra.MWS.Common.Interfaces
{
	/// <summary>
	/// Builds the folder tree of a user.
	/// </summary>
	public interface IFolderTreeBuilder
	{
		IFolderTreeData[] CreateFolderTreeData(int userId, string language);
		IFolderTreeData[] CreateFolderTreeData(int userId, string language, ServerLocation serverLocation);
		IFolderTreeData[] CreateFolderTreeData(string language, string[] configurations);
	}
}
