/*
 * Reads one folder element of the folder tree configuration into read-only values, taking the
 * parent id from the caller since the element does not hold it.
 */
using System.Globalization;
using System.Xml;

namespace Torretra.MWS.Common.Data
{
	/// <summary>
	/// A folder of the configured folder tree: a &lt;Folder id accessLevel dbFolderType description&gt; element.
	/// </summary>
	public class FolderNode
	{
		internal FolderNode(XmlElement element, int parentId)
		{
			ID = element.GetAttribute("id");
			ParentId = parentId;
			AccessLevel = Number(element, "accessLevel");
			DBFolderType = Number(element, "dbFolderType");
			Description = element.GetAttribute("description");
		}

		public string ID { get; }

		public int ParentId { get; }

		public int AccessLevel { get; }

		public int DBFolderType { get; }

		public string Description { get; }

		private static int Number(XmlElement element, string name)
		{
			string value = element.GetAttribute(name);
			// A missing or empty attribute gives 0; any other text must parse as an integer, or
			// int.Parse throws.
			return value.Length == 0 ? 0 : int.Parse(value, CultureInfo.InvariantCulture);
		}
	}
}
