/*
 * Builds the navigation folder tree for a user by joining folder nodes read from the configuration
 * tree with bosfc rows and the per-class permissions stored in the database. LoadFromConfig fills
 * two hashtables: folder ID to FolderNode, and parent ID to a list of child FolderNodes. The
 * singleton keeps the pair built from the default configuration, while the overload that takes
 * configuration files builds a fresh pair on each call. CreateFolderTreeDataInternal queries the
 * rows and keeps only those whose fctno has a configured node, then applies location-specific
 * blocking, adds negative-ID external nodes, and lets PrepareTree assign each remaining node its
 * TreeState.
 */
using System;
using System.Collections;
using System.Globalization;

using Torretra.MWS.Common.Interfaces;
using Torretra.Core.Builders;
using Torretra.Core.Configuration;
using Torretra.Core.Logger;
using Torretra.MWS.Common;
using Torretra.Helpers.Data;
using Torretra.MWS.Common.Data;
using Torretra.MWS.Common.RelationalModel.Interfaces;
using System.Data;
using Torretra.Core.Exceptions;

namespace Torretra.MWS.Server.Data
{
	/// <summary>
	/// Summary description for FolderTreeBuilder.
	/// </summary>
	public class FolderTreeBuilder : IFolderTreeBuilder
	{
		/// <summary>
		/// Fallback fctper placed into the query for folders that have no permission row for the
		/// user's class. For the admin, FCTPER_MAX is used instead.
		/// </summary>
		private const int FCTPER_MIN_DEFAULT = 0;
		/// <summary>
		/// PrepareTree marks a leaf exNoPermission when its masked permission is below this value.
		/// </summary>
		private const int FCTPER_MIN_ALLOWED = 1; // Минимально допустимый уровень доступа.
		/// <summary>
		/// Restricted fctno values need this exact masked permission to stay accessible, and
		/// synthesised external rows are given it outright.
		/// </summary>
		private const int FCTPER_MAX = 4; // Максимальный уровень доступа.

		#region fields
		static readonly ILogger Log = CLoggerManager.GetLogger();

		/// <summary>
		/// Default-configuration maps, built once by the constructor: trimmed folder ID to
		/// FolderNode, and trimmed parent ID string to an ArrayList of child nodes.
		/// </summary>
		private Hashtable curFolders;
		private Hashtable curChilds;

		private static IFolderTreeBuilder instance = null;
		private static object syncObject = new object();
		/// <summary>
		/// REMARK!!! this can only used for navigation tree,
		/// so when editing or renaming a folder, do NOT rely on this 
		/// field to get the current status since it is not loaded for
		/// every request and may be outdated
		/// </summary>
		public static IFolderTreeBuilder Instance
		{
			get 
			{
				if (instance == null)
				{
					instance = new FolderTreeBuilder();
				}

				return instance; 
			}
		}

		#region Initial Query
		/// <summary>
		/// The placeholders are {0} the persno (or NULL for the admin), {1} the numeric language
		/// (or NULL), {2} the fallback fctper and {3} the initial TreeState. A row in the requested
		/// language is preferred, and the lang 1033 row is used only when no row exists in that
		/// language. Under standard NULL comparison, a NULL persno matches no emp00 row, so every
		/// fctper takes the {2} fallback.
		/// </summary>
		private string queryFormat = @"select c.*, isnull(be.fctper,{2}) as fctper, {3} as TreeState 
from bosfc c left join 
	( select b.fctno,b.fctper,a.persno from bos03 b join emp00 a on b.bclass = a.bclass and a.persno = {0}) be on be.fctno = c.fctno 
where  device_no = 0 and (c.lang = {1} or (c.lang = 1033 and not exists(select 1 from bosfc bfc_i where bfc_i.fctno = c.fctno and bfc_i.device_no = 0 and bfc_i.lang = {1})))
";
		#endregion

		/// <summary>
		/// Private so that only Instance creates the object. The default configuration is loaded
		/// once, here.
		/// </summary>
		private FolderTreeBuilder()
		{
			LoadFromConfig();
		}
		#endregion

		#region IFolderTreeBuilder implementation
		public IFolderTreeData[] CreateFolderTreeData(int userId, string language)
		{
			// The server global is resolved by reflection through its public static GetInstance.
			// The user's session supplies the server location, and Local is used when there is no
			// session.
			Type type = Type.GetType("Torretra.MWS.Server.Core.Global, Torretra.MWS.Server.Core");
			object serverObject = type.InvokeMember("GetInstance",
				System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public |
				System.Reflection.BindingFlags.InvokeMethod, null, null, null);
			IUserSession userSession = ((IAppServerGlobal)serverObject).SessionManager.GetUserSession(userId);
			ServerLocation serverLocation = userSession != null ? userSession.ServerLocation : ServerLocation.Local;

			return CreateFolderTreeData(userId, language, serverLocation);
		}

		public IFolderTreeData[] CreateFolderTreeData(int userId, string language, ServerLocation serverLocation)
		{
			return this.CreateFolderTreeDataInternal(this.curFolders, this.curChilds, userId, language, serverLocation);
		}

		/// <summary>
		/// Builds maps from the given configuration files rather than the cached maps, and always
		/// runs as the admin with Vendor location, so location blocking is skipped.
		/// </summary>
		public IFolderTreeData[] CreateFolderTreeData(string language, string[] configurations)
		{
			Hashtable curFolders, curChilds;
			LoadFromConfig(configurations, out curFolders, out curChilds);

			return this.CreateFolderTreeDataInternal(curFolders, curChilds, CommonSets.AdminId, language, ServerLocation.Vendor);
		}

		private IFolderTreeData[] CreateFolderTreeDataInternal(Hashtable folders, Hashtable childs, int userId, string language, ServerLocation serverLocation)
		{
			// Processing of the queried rows is serialised on a static lock shared by every call.
			lock(syncObject)
			{
				Log.LogMsg(this, String.Format("Preparing functions tree data for user [{0}], language [{1}], server location [{2}]", 
					userId, language, serverLocation));

				string query = this.queryFormat;
				int fctper_min = FCTPER_MIN_DEFAULT; 
				string user = userId.ToString();
				// For the admin, every folder without a permission row gets FCTPER_MAX. For any
				// other user, for example id 42, the query uses persno = 42 and a fallback of 0.
				if (userId == CommonSets.AdminId)
				{ 
					fctper_min = FCTPER_MAX;
					user = "NULL";
				}
				int languageId;
				// A language that is not numeric, such as "abc", becomes NULL. The lang = NULL
				// test then fails for every row while its not-exists test passes, so only the 1033
				// rows are returned.
				string lang = int.TryParse(language, out languageId) ? languageId.ToString(CultureInfo.InvariantCulture) : "NULL";
				Hashtable hash = new Hashtable();
				ArrayList res = new ArrayList();
				VDataTable folderTable = DataManager.GetInstance().GetDataTable("bosfc", String.Format(query, user, lang, fctper_min, ((int)TreeFolderState.noValue).ToString()));
				DataView dataView = new DataView(folderTable);
				for (int i = 0; i < dataView.Count; i++)
				{
					// Если существует настроечный узел с указанным кодом.
					FolderNode folderNode = folders[dataView[i].Row["fctno"].ToString()] as FolderNode;
					if (folderNode != null)
					{
						// Non-admins can have a folder forced to exNoAccess here. PrepareTree only
						// resolves noValue nodes, so the forced state survives. Customer always
						// blocks six values and requires FCTPER_MAX for 36 and 32. Vendor always
						// blocks four values and requires FCTPER_MAX for four more. Local requires
						// FCTPER_MAX for all eight. For example, fctno 30 with permission 4 is
						// blocked at Customer but shown at Vendor and Local.
						if (userId != CommonSets.AdminId)
						{
							switch (serverLocation)
							{
								case ServerLocation.Customer:
									if (dataView[i].Row["fctno"].ToString() == "30" ||
										dataView[i].Row["fctno"].ToString() == "8027" ||
										dataView[i].Row["fctno"].ToString() == "33" ||
										dataView[i].Row["fctno"].ToString() == "34" ||
										dataView[i].Row["fctno"].ToString() == "42" ||
										dataView[i].Row["fctno"].ToString() == "60" ||
										((dataView[i].Row["fctno"].ToString() == "36" ||
										dataView[i].Row["fctno"].ToString() == "32") &&
										GetPermission(dataView[i].Row) < FCTPER_MAX))
									{
										dataView[i].Row["TreeState"] = TreeFolderState.exNoAccess;
									}
									break;
								case ServerLocation.Vendor:
									if (dataView[i].Row["fctno"].ToString() == "33" ||
										dataView[i].Row["fctno"].ToString() == "34" ||
										dataView[i].Row["fctno"].ToString() == "42" ||
										dataView[i].Row["fctno"].ToString() == "60" ||
										((dataView[i].Row["fctno"].ToString() == "36" ||
										dataView[i].Row["fctno"].ToString() == "30" ||
										dataView[i].Row["fctno"].ToString() == "8027" ||
										dataView[i].Row["fctno"].ToString() == "32") &&
										GetPermission(dataView[i].Row) < FCTPER_MAX))
									{
										dataView[i].Row["TreeState"] = TreeFolderState.exNoAccess;
									}
									break;
								case ServerLocation.Local:
									if (dataView[i].Row["fctno"].ToString() == "30" ||
										dataView[i].Row["fctno"].ToString() == "8027" ||
										dataView[i].Row["fctno"].ToString() == "32" ||
										dataView[i].Row["fctno"].ToString() == "33" ||
										dataView[i].Row["fctno"].ToString() == "34" ||
										dataView[i].Row["fctno"].ToString() == "36" ||
										dataView[i].Row["fctno"].ToString() == "42" ||
										dataView[i].Row["fctno"].ToString() == "60")
									{
										if (GetPermission(dataView[i].Row) < FCTPER_MAX)
										{
											dataView[i].Row["TreeState"] = TreeFolderState.exNoAccess;
										}
									}
									break;
							}
						}

						// The row is stored under the trimmed node ID, which lets PrepareTree find
						// a parent by its ParentId string.
						DataRow row = SerializableDataRow.MakeSerializable(dataView[i].Row);
						row["fcttext"] = row["fcttext"].ToString().Trim();
						IFolderTreeData folder = new FolderTreeData(row, folderNode);
						hash[folderNode.ID.Trim()] = folder;
						res.Add(folder);
					}
				}

				// External nodes are added before PrepareTree so that they also receive a
				// TreeState.
				this.PrepareExternalNodes(hash, res, folders, folderTable, userId, language);
				this.PrepareTree(hash, res, childs, userId == CommonSets.AdminId);

				return (IFolderTreeData[])res.ToArray(typeof(IFolderTreeData));
			}
		}
		#endregion

		#region Внутренние методы.
		#region Работа с пользовательскими системными папками.
		/// <summary>
		/// Configured keys starting with the current culture's negative sign have no bosfc row.
		/// Each such node is added only when the employee's bclass is at least its AccessLevel. A
		/// user with no emp00 row counts as class 0. Example: key "-5" with AccessLevel 2 appears
		/// for bclass 3 but not for bclass 1.
		/// </summary>
		private void PrepareExternalNodes(Hashtable hash, ArrayList res, Hashtable folders,
			DataTable folderTable, int userId, string language)
		{
			int empClass = 0;
			object value = DataManager.GetInstance().GetScalarValue(@"select bclass from emp00 where persno = " + userId.ToString());
			if (value != null && value != DBNull.Value)
				empClass = Convert.ToInt32(value);

			foreach (DictionaryEntry entry in folders)
			{
				if (entry.Key.ToString().StartsWith(NumberFormatInfo.CurrentInfo.NegativeSign))
				{
					FolderNode folderNode = entry.Value as FolderNode;
					if (folderNode != null && empClass >= folderNode.AccessLevel)
					{
						DataRow row = folderTable.NewRow();
						short languageNo;
						row["lang"] = short.TryParse(language, out languageNo) ? (object)languageNo : DBNull.Value;
						row["ID"] = Convert.ToInt32(entry.Key);
						// The key must fit in a short, or Convert.ToInt16 throws.
						row["fctno"] = Convert.ToInt16(entry.Key);
						row["fcttext"] = folderNode.Description == null ? string.Empty : folderNode.Description.Trim();
						row["lockfl"] = 0;
						row["device_no"] = 0;
						row["fctper_mask"] = -1;
						row["fctflg_mask"] = 0;
						row["TreeState"] = ((int)TreeFolderState.noValue).ToString();
						// Synthesised nodes get full permission, so as leaves they can only end up
						// locked or enabled.
						row["fctper"] = FCTPER_MAX;
						folderTable.Rows.Add(row);
						row.AcceptChanges();
						row = SerializableDataRow.MakeSerializable(row);
						IFolderTreeData folder = new FolderTreeData(row, folderNode);
						hash[folderNode.ID.Trim()] = folder;
						res.Add(folder);
					}
				}
			}
		}
		#endregion

		#region Подготовка дерева системных папок.
		/// <summary>
		/// Each node still at noValue is resolved in turn. A node whose ancestor chain hits an ID
		/// missing from the tree becomes exLostAccess. A node that has children, or whose
		/// DBFolderType is -1, becomes enLoadFull when a child is enabled or its fctno is 2002 or
		/// 12465, and exFolderNoChildren otherwise. A leaf becomes exLocked, exNoPermission or
		/// enLoadSingle. An exception is logged and stops the pass, leaving later nodes unresolved.
		/// </summary>
		private  void PrepareTree(Hashtable tree, ArrayList nodes, Hashtable childs, bool isAdmin)
		{
			try
			{
				foreach (DictionaryEntry entry in tree)
				{
					IFolderTreeData folder = entry.Value as IFolderTreeData;
					// Если статус узла еще не определен.
					if (folder.FolderState == TreeFolderState.noValue)
					{
						int parentFolderID = ((FolderNode)folder.FolderNode).ParentId;
						// Example: node 7 has parent 3, and node 3 has parent -1. Node 3 is found,
						// the walk reaches -1, and node 7 counts as reachable. If node 3 is
						// absent, the walk stops at 3 and node 7 becomes exLostAccess.
						while (parentFolderID != -1) // Пока не дойдем до корневого узла дерева.
						{
							IFolderTreeData parent = tree[parentFolderID.ToString()] as IFolderTreeData;
							if (parent == null) break;
							parentFolderID = ((FolderNode)parent.FolderNode).ParentId;
						}

						if (parentFolderID != -1)
							folder.Row["TreeState"] = TreeFolderState.exLostAccess;
						else
						{
							ArrayList children =
								childs[((FolderNode)folder.FolderNode).ID] as ArrayList;
							if ((children != null && children.Count > 0) ||
								((FolderNode)folder.FolderNode).DBFolderType == -1)
							{
								bool hasEnabledChild = false;
								if (children != null && children.Count > 0)
								{
									foreach (FolderNode node in children)
										if (this.CheckChild(node.ID, tree, childs, isAdmin)) 
										{
											hasEnabledChild = true;
											break;
										}
								}

								if (hasEnabledChild || folder.Row["fctno"].ToString().Trim().Equals("2002") || folder.Row["fctno"].ToString().Trim().Equals("12465"))
									folder.Row["TreeState"] = TreeFolderState.enLoadFull;
								else
									folder.Row["TreeState"] =  TreeFolderState.exFolderNoChildren;
							}
							else
							{
								if (!isAdmin && this.IsLocked(folder.Row))
									folder.Row["TreeState"] = TreeFolderState.exLocked;
								else if (GetPermission(folder.Row) < FCTPER_MIN_ALLOWED)
									folder.Row["TreeState"] = TreeFolderState.exNoPermission;
								else
									folder.Row["TreeState"] =  TreeFolderState.enLoadSingle;
							}
						}
					}
				}
			}
			catch(Exception ex)
			{
				Log.LogException(this, ex, true);
			}
		}

		/// <summary>
		/// Recursive counterpart of the PrepareTree rules for one ID. It returns whether the node,
		/// or some descendant, ends with a state whose integer value is positive. A state set
		/// earlier is reused as it stands. A missing ID throws on access, which is logged and
		/// counted as not enabled.
		/// </summary>
		private bool CheckChild(string id, Hashtable tree, Hashtable childs, bool isAdmin)
		{
			try
			{
				IFolderTreeData folder = tree[id] as IFolderTreeData;
				bool result = false; // Существует ли доступный дочерний узел данного папки?
				if (folder.FolderState == TreeFolderState.noValue)
				{
					ArrayList children =
						childs[id] as ArrayList;
					if ((children != null && children.Count > 0) ||
						((FolderNode)folder.FolderNode).DBFolderType == -1)
					{
						if (children != null && children.Count > 0)
						{
							foreach (FolderNode node in children)
								if (this.CheckChild(node.ID, tree, childs, isAdmin)) 
								{
									result = true;
									break;
								}
						}
						if (result || folder.Row["fctno"].ToString().Trim().Equals("2002") || folder.Row["fctno"].ToString().Trim().Equals("12465"))
							folder.Row["TreeState"] = TreeFolderState.enLoadFull;
						else
							folder.Row["TreeState"] =  TreeFolderState.exFolderNoChildren;
					}
					else
					{
						if (!isAdmin && this.IsLocked(folder.Row))
							folder.Row["TreeState"] = TreeFolderState.exLocked;
						else if (GetPermission(folder.Row) < FCTPER_MIN_ALLOWED)
							folder.Row["TreeState"] = TreeFolderState.exNoPermission;
						else
							folder.Row["TreeState"] =  TreeFolderState.enLoadSingle;
						// A leaf counts as enabled only when the state just set has a positive
						// underlying enum value.
						result = (int)folder.FolderState > 0;
					}
				}
				else
				{
					result = (int)folder.FolderState > 0;
				}

				return result;
			}
			catch(Exception ex)
			{
				Log.LogException(this, ex, true);
				return false;
			}
		}

		private int GetPermission(DataRow row)
		{
			// Only the low four bits of fctper count as permission. For example, 20 (0x14) masks
			// to 4.
			return int.Parse(row["fctper"].ToString()) & 0x0F;
		}

		private bool IsLocked(DataRow row)
		{
			// Only a trimmed text value of exactly "1" counts as locked.
			return row["lockfl"].ToString().Trim().Equals("1");
		}
		#endregion
		#endregion

		private void LoadFromConfig()
		{
			Hashtable curFolders, curChilds;
			LoadFromConfig(null, out curFolders, out curChilds);

			this.curFolders = curFolders;
			this.curChilds = curChilds;
		}

		/// <summary>
		/// Reads from the given files, or from the global configuration when configurations is
		/// null. CustomTreeStructure is preferred, and TreeStructure is used when that section is
		/// missing. For duplicate folder IDs, the first node is kept. Nodes are grouped by trimmed
		/// ParentId string, so top-level nodes with parent -1 sit under "-1".
		/// </summary>
		private void LoadFromConfig(string[] configurations, out Hashtable folders, out Hashtable childs)
		{
			ConfigTree config = null;
			if (configurations == null)
			{
				config = ConfigTree.GetInstance();
			}
			else
			{
				config = ConfigTree.GenerateConfigurationFromFiles(null, configurations);
			}

			IConfigTreeNode treeViewNode = null;
			try
			{
				treeViewNode = config.GetTreeNode("/TreeView/CustomTreeStructure");
			}
			catch(SectionNotFoundException)
			{
				treeViewNode = config.GetTreeNode("/TreeView/TreeStructure");
			}

			ArrayList folderNodes = treeViewNode.BuildChildItems(this);

			folders = new Hashtable();
			childs = new Hashtable();
			foreach (FolderNode folderNode in folderNodes)
				if (!folders.Contains(folderNode.ID))
					folders.Add(folderNode.ID, folderNode);

			foreach (DictionaryEntry de in folders)
			{
				FolderNode parentNode = de.Value as FolderNode;
				if (parentNode != null)
				{
					ArrayList parentChilds = childs[parentNode.ParentId.ToString().Trim()] as ArrayList;
					if (parentChilds == null)
					{
						parentChilds = new ArrayList();
						childs[parentNode.ParentId.ToString().Trim()] = parentChilds;
					}
					if (!parentChilds.Contains(parentNode))
						parentChilds.Add(parentNode);
				}
			}
		}
	}
}
