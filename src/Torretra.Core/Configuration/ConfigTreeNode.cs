using System.Collections;
using System.Xml;
using Torretra.MWS.Common.Data;

namespace Torretra.Core.Configuration
{
	/// <summary>
	/// A section of the configuration tree: one element of the configuration XML.
	/// </summary>
	internal sealed class ConfigTreeNode : IConfigTreeNode
	{
		internal readonly XmlElement Node;

		internal ConfigTreeNode(XmlElement node)
		{
			Node = node;
		}

		/// <summary>
		/// The FolderNode of every &lt;Folder&gt; under the section, nested ones with their parent's id, -1 at the top.
		/// </summary>
		public ArrayList BuildChildItems(object owner)
		{
			ArrayList items = new ArrayList();
			AddFolders(Node, -1, items);
			return items;
		}

		private static void AddFolders(XmlElement parent, int parentId, ArrayList items)
		{
			foreach (XmlElement element in parent.SelectNodes("Folder"))
			{
				FolderNode folder = new FolderNode(element, parentId);
				items.Add(folder);
				AddFolders(element, int.Parse(folder.ID), items);
			}
		}
	}
}
