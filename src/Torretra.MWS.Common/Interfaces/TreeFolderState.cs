namespace Torretra.MWS.Common.Interfaces
{
	/// <summary>
	/// State of a folder of the folder tree: en* shown (greater than 0), ex* left out (below 0).
	/// </summary>
	public enum TreeFolderState
	{
		noValue = 0,
		enLoadSingle = 1,
		enLoadFull = 2,
		exNoAccess = -1,
		exLostAccess = -2,
		exFolderNoChildren = -3,
		exLocked = -4,
		exNoPermission = -5
	}
}
