using System;
using System.IO;
using System.Xml;
using Torretra.Core.Exceptions;

namespace Torretra.Core.Configuration
{
	/// <summary>
	/// The product's configuration: one XML file of the host, app.config-like
	/// (&lt;configuration&gt; with appSettings, connectionStrings and the product's own sections).
	/// The host names the file in <see cref="ConfigFile"/> before it starts.
	/// </summary>
	public class ConfigTree
	{
		#region Fields
		private static readonly object syncObj = new object();
		private static string configFile = Path.Combine(AppContext.BaseDirectory, "Torretra.MWS.config");
		private static ConfigTree instance;
		private readonly XmlElement root;
		#endregion

		private ConfigTree(XmlElement root)
		{
			this.root = root;
		}

		#region Static members
		/// <summary>
		/// Path of the configuration file; setting it drops the loaded configuration.
		/// </summary>
		public static string ConfigFile
		{
			get { return configFile; }
			set
			{
				lock (syncObj)
				{
					configFile = value;
					instance = null;
				}
			}
		}

		public static ConfigTree GetInstance()
		{
			lock (syncObj)
			{
				if (instance == null)
				{
					XmlDocument doc = new XmlDocument();
					doc.Load(configFile);
					instance = new ConfigTree(doc.DocumentElement);
				}
				return instance;
			}
		}

		/// <summary>
		/// The value of an appSettings entry, null when missing.
		/// </summary>
		public static object AppSetting(string key)
		{
			XmlElement add = GetInstance().FindEntry("appSettings", "key", key);
			return add == null ? null : add.GetAttribute("value");
		}

		/// <summary>
		/// A configuration made of the given files: the children of their root elements
		/// under one root. Relative paths are taken from basePath, else from the configuration file's folder.
		/// </summary>
		public static ConfigTree GenerateConfigurationFromFiles(string basePath, string[] files)
		{
			string folder = basePath ?? Path.GetDirectoryName(Path.GetFullPath(ConfigFile));
			XmlDocument doc = new XmlDocument();
			doc.AppendChild(doc.CreateElement("configuration"));
			foreach (string file in files)
			{
				XmlDocument part = new XmlDocument();
				part.Load(Path.Combine(folder, file));
				foreach (XmlNode child in part.DocumentElement.ChildNodes)
				{
					doc.DocumentElement.AppendChild(doc.ImportNode(child, true));
				}
			}
			return new ConfigTree(doc.DocumentElement);
		}
		#endregion

		#region Instance members
		/// <summary>
		/// The section at a path of element names from the root, e.g. "/TreeView/TreeStructure".
		/// </summary>
		public IConfigTreeNode GetTreeNode(string path)
		{
			XmlElement node = root;
			foreach (string name in path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
			{
				node = node[name];
				if (node == null)
				{
					throw new SectionNotFoundException(path);
				}
			}
			return new ConfigTreeNode(node);
		}

		/// <summary>
		/// The &lt;add&gt; element of a section whose attribute holds the given value, null when none.
		/// </summary>
		internal XmlElement FindEntry(string section, string attribute, string value)
		{
			XmlElement sectionNode = root[section];
			if (sectionNode != null)
			{
				foreach (XmlNode node in sectionNode.ChildNodes)
				{
					XmlElement add = node as XmlElement;
					if (add != null && add.Name == "add" && add.GetAttribute(attribute) == value)
					{
						return add;
					}
				}
			}
			return null;
		}
		#endregion
	}
}
