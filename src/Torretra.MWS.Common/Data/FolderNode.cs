using System;

namespace Torretra.MWS.Common.Data
{
	/// <summary>
	/// A folder of the configured folder tree.
	/// </summary>
	public class FolderNode
	{
		public string ID
		{
			get { throw new NotImplementedException("Folder tree (J15)"); }
		}

		public int ParentId
		{
			get { throw new NotImplementedException("Folder tree (J15)"); }
		}

		public int AccessLevel
		{
			get { throw new NotImplementedException("Folder tree (J15)"); }
		}

		public int DBFolderType
		{
			get { throw new NotImplementedException("Folder tree (J15)"); }
		}

		public string Description
		{
			get { throw new NotImplementedException("Folder tree (J15)"); }
		}
	}
}
