using System;
using System.Data;
using Torretra.MWS.Common.Interfaces;

namespace Torretra.MWS.Common.Data
{
	/// <summary>
	/// A folder of a user's folder tree: its row and its configured node.
	/// </summary>
	public class FolderTreeData : IFolderTreeData
	{
		public FolderTreeData(DataRow row, FolderNode folderNode)
		{
			throw new NotImplementedException("Folder tree (J15)");
		}

		public TreeFolderState FolderState
		{
			get { throw new NotImplementedException("Folder tree (J15)"); }
		}

		public object FolderNode
		{
			get { throw new NotImplementedException("Folder tree (J15)"); }
		}

		public DataRow Row
		{
			get { throw new NotImplementedException("Folder tree (J15)"); }
		}
	}
}
