/*
 * Before each fact, rewrites fixed ID ranges in bosfc, bos03 and emp00: one folder for each
 * Restricted number plus 1500, 1501, 1510, 1511, 1512 and 1521, with permission rows for class
 * 1515. It also registers sessions for users 1502-1504 at three server locations. The facts build
 * the tree through FolderTreeBuilderInstance.CreateFolderTreeData for the admin, from a config
 * file, and for users. They compare each folder's state keyed by its fctno.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torretra.MWS.Common;
using Torretra.MWS.Common.Data;
using Torretra.MWS.Common.Interfaces;
using Torretra.MWS.Server.Core;
using Xunit;

namespace Backend.Tests
{
	/// <summary>
	/// The folder tree (J15) of the shipped TreeView section, or of configuration files, over bosfc, bos03 and emp00.
	/// User 1501 and the location users 1502-1504 are employees of class 1515.
	/// </summary>
	[Collection("Backend")]
	public class FolderTreeTests
	{
		private const TreeFolderState Single = TreeFolderState.enLoadSingle, Full = TreeFolderState.enLoadFull, NoAccess = TreeFolderState.exNoAccess;
		/// <summary>
		/// The states of these folders depend on the user's server location, as
		/// RestrictedFoldersFollowServerLocation shows.
		/// </summary>
		private static readonly int[] Restricted = { 30, 8027, 32, 33, 34, 36, 42, 60 };
		private readonly BackendFixture fixture;

		public FolderTreeTests(BackendFixture fixture)
		{
			this.fixture = fixture;
			// Deleting first lets the constructor run again for every fact without duplicate keys.
			string sql = "DELETE FROM bosfc WHERE ID BETWEEN 15000 AND 15999\nDELETE FROM bos03 WHERE bclass = 1515\nDELETE FROM emp00 WHERE persno BETWEEN 1501 AND 1504\n";
			int id = 15000;
			foreach (int fctno in Restricted.Concat(new[] { 1500, 1501, 1510, 1511, 1512, 1521 }))
			{
				// The folder text is padded with spaces, yet AdminGetsWholeTree reads it back as
				// "Folder 1501". Only 1511 gets 1 in the sixth column, and it comes out exLocked
				// for user 1501.
				sql += string.Format("INSERT INTO bosfc VALUES ({0}, {1}, 1033, 0, ' Folder {1} ', {2}, -1, 0)\n", id++, fctno, fctno == 1511 ? 1 : 0);
				if (fctno != 1500 && fctno != 1510)
					sql += string.Format("INSERT INTO bos03 VALUES (1515, {0}, {1})\n", fctno, fctno == 1512 ? 0 : Restricted.Contains(fctno) && fctno != 36 ? 4 : 1);
			}
			for (int persno = 1501; persno <= 1504; persno++)
				sql += string.Format("INSERT INTO emp00 VALUES ({0}, 1515)\n", persno);
			fixture.DataManager.ExecuteSimpleSQL(sql);
			// User 1501 gets no session here; its facts pass ServerLocation.Local explicitly.
			fixture.Global.SessionManager.Add(new UserSession { UserID = 1502, ServerLocation = ServerLocation.Customer });
			fixture.Global.SessionManager.Add(new UserSession { UserID = 1503, ServerLocation = ServerLocation.Vendor });
			fixture.Global.SessionManager.Add(new UserSession { UserID = 1504, ServerLocation = ServerLocation.Local });
		}

		private static Dictionary<string, TreeFolderState> States(IFolderTreeData[] tree)
		{
			return tree.ToDictionary(f => f.Row["fctno"].ToString(), f => f.FolderState);
		}

		/// <summary>
		/// All Restricted folders get one state, and the remaining arguments are fctno/state pairs
		/// that override it. For example, Expect(NoAccess, 32, Single) gives 32 Single and the
		/// other seven NoAccess.
		/// </summary>
		private static Dictionary<string, TreeFolderState> Expect(TreeFolderState restricted, params object[] others)
		{
			Dictionary<string, TreeFolderState> states = Restricted.ToDictionary(n => n.ToString(), n => restricted);
			for (int i = 0; i < others.Length; i += 2)
				states[others[i].ToString()] = (TreeFolderState)others[i + 1];
			return states;
		}

		private IFolderTreeData[] FromFiles(string xml)
		{
			string file = Path.Combine(Path.GetDirectoryName(fixture.ConfigFile), "t15_tree.config");
			File.WriteAllText(file, "<configuration><TreeView>" + xml + "</TreeView></configuration>");
			// Language "1033" is passed with the single file written above.
			return fixture.DataManager.FolderTreeBuilderInstance.CreateFolderTreeData("1033", new[] { file });
		}

		[Fact]
		public void AdminGetsWholeTree()
		{
			IFolderTreeData[] tree = fixture.DataManager.FolderTreeBuilderInstance.CreateFolderTreeData(CommonSets.AdminId, "1033");

			// Without permission rows, the admin tree still lists every folder, with 1500 and 1510
			// fully loaded and 1521 marked exLostAccess.
			Assert.Equal(Expect(Single, 1500, Full, 1501, Single, 1510, Full, 1511, Single, 1512, Single, 1521, TreeFolderState.exLostAccess), States(tree));
			Assert.Equal("Folder 1501", tree.Single(f => ((FolderNode)f.FolderNode).ID == "1501").Row["fcttext"]);
		}

		[Fact]
		public void TreeFromConfigurationFiles()
		{
			IFolderTreeData[] tree = FromFiles("<CustomTreeStructure><Folder id=\"1510\"><Folder id=\"1501\" /></Folder></CustomTreeStructure><TreeStructure><Folder id=\"1501\" /></TreeStructure>");

			// CustomTreeStructure wins over TreeStructure, so 1501 appears under 1510 with
			// ParentId 1510.
			Assert.Equal(new Dictionary<string, TreeFolderState> { ["1510"] = Full, ["1501"] = Single }, States(tree));
			Assert.Equal(1510, ((FolderNode)tree.Single(f => f.Row["fctno"].ToString() == "1501").FolderNode).ParentId);
		}

		[Fact]
		public void NoCustomStructureFallsBackToTreeStructure()
		{
			IFolderTreeData folder = Assert.Single(FromFiles("<TreeStructure><Folder id=\"1501\" /></TreeStructure>"));

			// A top-level folder has ParentId -1.
			Assert.Equal(-1, ((FolderNode)folder.FolderNode).ParentId);
			Assert.Equal(Single, folder.FolderState);
		}

		[Fact]
		public void UserTreeClosesFoldersByPermissionLockChildrenAndParent()
		{
			IFolderTreeData[] tree = fixture.DataManager.FolderTreeBuilderInstance.CreateFolderTreeData(1501, "1033", ServerLocation.Local);

			Dictionary<string, TreeFolderState> states = States(tree);
			Assert.Equal(TreeFolderState.exNoPermission, states["1512"]);
			Assert.Equal(TreeFolderState.exLocked, states["1511"]);
			Assert.Equal(TreeFolderState.exFolderNoChildren, states["1510"]);
			Assert.Equal(TreeFolderState.exLostAccess, states["1521"]);
			Assert.Equal(Full, states["1500"]);
		}

		[Fact]
		public void RestrictedFoldersFollowServerLocation()
		{
			// Keeps only the Restricted folders from the tree of the given user.
			Dictionary<string, TreeFolderState> RestrictedStates(int userId) => States(fixture.DataManager.FolderTreeBuilderInstance.CreateFolderTreeData(userId, "1033"))
				.Where(s => Restricted.Contains(int.Parse(s.Key))).ToDictionary(s => s.Key, s => s.Value);

			// 1502 (Customer) sees only 32, 1503 (Vendor) sees 30, 8027 and 32, and 1504 (Local)
			// sees all but 36.
			Assert.Equal(Expect(NoAccess, 32, Single), RestrictedStates(1502));
			Assert.Equal(Expect(NoAccess, 30, Single, 8027, Single, 32, Single), RestrictedStates(1503));
			Assert.Equal(Expect(Single, 36, NoAccess), RestrictedStates(1504));
		}

		[Fact]
		public void UserFolderShownUpToEmployeeClass()
		{
			IFolderTreeData[] tree = fixture.DataManager.FolderTreeBuilderInstance.CreateFolderTreeData(1501, "1033", ServerLocation.Local);

			// The user's own folder is the one whose ID starts with "-": its row ID is -1501 and
			// its text is "Own documents".
			IFolderTreeData own = Assert.Single(tree, f => ((FolderNode)f.FolderNode).ID.StartsWith("-"));
			Assert.Equal(-1501, own.Row["ID"]);
			Assert.Equal("Own documents", own.Row["fcttext"]);
			Assert.Equal(Single, own.FolderState);
		}
	}
}
