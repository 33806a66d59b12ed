using System;
using System.Data;
using Torretra.MWS.Common.Interfaces;

namespace Torretra.MWS.Common.Data
{
	/// <summary>
	/// A folder of a user's folder tree: its row and its configured node; its state is the row's TreeState.
	/// </summary>
	public class FolderTreeData : IFolderTreeData
	{
		public FolderTreeData(DataRow row, FolderNode folderNode)
		{
			Row = row;
			FolderNode = folderNode;
		}

		public TreeFolderState FolderState
		{
			get { return (TreeFolderState)Convert.ToInt32(Row["TreeState"]); }
		}

		public object FolderNode { get; }

		public DataRow Row { get; }
	}
}
