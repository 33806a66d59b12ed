using System;
using System.Collections;
using System.Xml;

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

		public ArrayList BuildChildItems(object owner)
		{
			throw new NotImplementedException("Folder tree (J15)");
		}
	}
}
