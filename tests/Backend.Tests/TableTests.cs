/*
 * Tests DataManager table access: the global cache in MainDataSet, requery and resync, timed
 * requery, plain fills, updates, waiting on locks and stored procedure datasets. Create makes a
 * table whose names get ids 1, 2, … in order, and Rows renders a table as "id+name" pairs sorted
 * by id. Change applies one edit, one delete and one insert that later tests save in different
 * ways.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torretra.Core.Builders.Connection;
using Torretra.Helpers.Data;
using Torretra.MWS.Common.Data;
using Torretra.MWS.Server.Data;
using Xunit;

namespace Backend.Tests
{
	[Collection("Backend")]
	public class TableTests
	{
		private readonly DataManager dm;

		public TableTests(BackendFixture fixture)
		{
			dm = fixture.DataManager;
		}

		private void Create(string table, bool identity, params string[] names)
		{
			// With identity, only name is inserted and the database numbers the rows; otherwise
			// the id is i + 1. Either way, names[0] gets id 1.
			dm.ExecuteSimpleSQL("CREATE TABLE " + table + " (id int " + (identity ? "IDENTITY(1,1) " : "") + "NOT NULL PRIMARY KEY, name nvarchar(50) NULL)");
			for (int i = 0; i < names.Length; i++)
				dm.ExecuteSimpleSQL("INSERT INTO " + table + (identity ? " (name) VALUES ('" : " VALUES (" + (i + 1) + ", '") + names[i] + "')");
		}

		private string Rows(string table)
		{
			// For example, rows (1,'z') and (3,'c') give "1z,3c".
			return string.Join(",", dm.GetDataTable(table).Select("", "id").Select(r => r["id"] + "" + r["name"]));
		}

		private static DataRow Change(DataTable t)
		{
			// A seed and step of -1 give the new row id -1, which cannot clash with ids 1 and 2
			// before saving. Rows.Find relies on the loaded table having id as its primary key.
			t.Columns["id"].AutoIncrementStep = -1;
			t.Columns["id"].AutoIncrementSeed = -1;
			t.Rows.Find(1)["name"] = "z";
			t.Rows.Find(2).Delete();
			DataRow row = t.NewRow();
			row["name"] = "c";
			t.Rows.Add(row);
			return row;
		}

		[Fact]
		public void GlobalTableIsLoadedOnceAndKept()
		{
			Create("t5_glob", false, "a");
			// The first call loads the table and stores it in MainDataSet.
			VDataTable t = dm.GetGlobalDataTable("t5_glob");
			Assert.IsType<PortionedVDataTable>(t);
			Assert.Same(t, dm.MainDataSet.Tables["t5_glob"]);
			dm.ExecuteSimpleSQL("INSERT INTO t5_glob VALUES (2, 'b')");
			// Once cached, the table is returned without running the new SQL, even SQL naming a
			// missing table, so the row inserted in the meantime stays unseen.
			Assert.Same(t, dm.GetGlobalDataTable("t5_glob", "SELECT * FROM t5_nowhere"));
			Assert.True(dm.GetGlobalDataTable("t5_glob", null, out VDataTable same));
			Assert.Same(t, same);
			Assert.Single(t.Rows);
			// The last query time is the table's refresh time in UTC, or DateTime.MinValue for an
			// unknown name.
			Assert.Equal(t.LastRefreshTime.ToUniversalTime(), dm.LastQueryGlobalDataTable("t5_glob"));
			Assert.Equal(DateTime.MinValue, dm.LastQueryGlobalDataTable("t5_none"));

			Assert.IsType<VDataTableForDataExchange>(dm.GetGlobalDataTable("t5_glob_x", "SELECT id FROM t5_glob", typeof(VDataTableForDataExchange)));
			Assert.True(dm.GetGlobalDataTable("t5_glob_o", "SELECT name FROM t5_glob", out VDataTable other));
			Assert.Same(other, dm.MainDataSet.Tables["t5_glob_o"]);
			Assert.Equal(2, other.Rows.Count);
			// Global dataset names ignore case.
			Assert.Same(dm.GetGlobalDataSet("T5_Set"), dm.GetGlobalDataSet("t5_set"));
		}

		[Fact]
		public void GlobalTableWhoseSqlFailsIsNotKept()
		{
			TextWriter err = Console.Error;
			StringWriter log = new StringWriter();
			// Console.Error is captured for the error messages and restored in finally even if an
			// assert fails.
			Console.SetError(log);
			try
			{
				Assert.Null(dm.GetGlobalDataTable("t5_missing"));
				Assert.False(dm.GetGlobalDataTable("t5_missing_o", "SELECT * FROM t5_missing", out _));
			}
			finally
			{
				Console.SetError(err);
			}
			// The message for the one-argument overload ends right after the table name.
			Assert.Contains("ERROR in Torretra.MWS.Server.Data.DataManager.GetGlobalDataTable() - t5_missing" + Environment.NewLine, log.ToString());
			Assert.Contains("ERROR in Torretra.MWS.Server.Data.DataManager.GetGlobalDataTable() - t5_missing_o", log.ToString());
			Assert.False(dm.MainDataSet.Tables.Contains("t5_missing") || dm.MainDataSet.Tables.Contains("t5_missing_o"));
		}

		[Fact]
		public void RequeryAndResyncSeeRowsChangedBehindTheCache()
		{
			Create("t5_req", false, "a", "b");
			VDataTable t = dm.GetGlobalDataTable("t5_req");
			dm.ExecuteSimpleSQL("INSERT INTO t5_req VALUES (3, 'c')");
			Assert.Equal(2, t.Rows.Count);
			// The insert becomes visible only after the table is marked expired and requeried.
			dm.MarkAsExpired("t5_req");
			Assert.True(dm.RequeryGlobalDataTable("t5_req"));
			Assert.Equal(3, t.Rows.Count);

			DataRow one = t.Rows.Find(1);
			dm.ExecuteSimpleSQL("UPDATE t5_req SET name = 'z' WHERE id = 1");
			dm.ExecuteSimpleSQL("DELETE FROM t5_req WHERE id = 2");
			dm.ExecuteSimpleSQL("INSERT INTO t5_req VALUES (4, 'd')");
			// Resync updates rows in place: row 1 keeps its DataRow instance, row 2 is removed and
			// row 4 is added.
			Assert.True(dm.RecyncGlobalDataTable("t5_req"));
			Assert.Same(one, t.Rows.Find(1));
			Assert.Equal("1z,3c,4d", string.Join(",", t.Select("", "id").Select(r => r["id"] + "" + r["name"])));
		}

		[Fact]
		public void TimerRequeriesExpiredTablesAndTablesWhoseRequeryFailed()
		{
			Create("t5_timer", false, "a");
			Create("t5_expired", false, "a");
			VDataTable t = dm.GetGlobalDataTable("t5_timer");
			VDataTable e = dm.GetGlobalDataTable("t5_expired");
			// Sixty extra global tables share one source, so the timer has many cached tables to
			// walk.
			VDataTable[] many = Enumerable.Range(0, 60).Select(i => dm.GetGlobalDataTable("t5_exp" + i, "SELECT * FROM t5_expired")).ToArray();
			dm.ExecuteSimpleSQL("DROP TABLE t5_timer");
			// A failed requery flags the table for the timer.
			Assert.False(dm.RequeryGlobalDataTable("t5_timer"));
			Assert.True(t.NeedTimedRequery);
			// The table is recreated and filled inside one transaction, so a timed requery cannot
			// see it empty or half filled.
			dm.ExecuteSimpleSQL("BEGIN TRANSACTION; CREATE TABLE t5_timer (id int NOT NULL PRIMARY KEY, name nvarchar(50) NULL); "
				+ "INSERT INTO t5_timer VALUES (1, 'a'); INSERT INTO t5_timer VALUES (2, 'b'); COMMIT");
			dm.ExecuteSimpleSQL("INSERT INTO t5_expired VALUES (2, 'b')");
			dm.MarkAsExpired("t5_expired");
			DateTime loaded = many[59].LastRefreshTime;
			Array.ForEach(many, m => dm.MarkAsExpired(m.TableName));
			// Waits up to about 70 s for the timer to reach the first expired table.
			for (int i = 0; i < 7000 && many[0].LastRefreshTime == loaded; i++)
				Thread.Sleep(10);
			// new global tables are loaded while the timer walks the cached ones
			for (int i = 0; i < 20000 && many[59].LastRefreshTime == loaded; i++)
				dm.GetGlobalDataTable("t5_new" + i, "SELECT * FROM t5_expired");
			// Then allows up to 70 more seconds for the failed and the expired tables to be
			// reloaded.
			for (int i = 0; i < 70 && (t.NeedTimedRequery || e.Rows.Count < 2); i++)
				Thread.Sleep(1000);
			Assert.Equal(2, t.Rows.Count);
			Assert.Equal(2, e.Rows.Count);
			Assert.Equal(2, many[59].Rows.Count);
		}

		[Fact]
		public void PlainTablesAreFilledAndNotKept()
		{
			Create("t5_plain", false, "a", "b");
			// Plain tables are filled each time and not added to MainDataSet.
			VDataTable t = dm.GetDataTable("t5_plain");
			Assert.IsType<PortionedVDataTable>(t);
			Assert.Equal(2, t.Rows.Count);
			Assert.False(dm.MainDataSet.Tables.Contains("t5_plain"));
			Assert.Single(dm.GetDataTable("t5_plain", "SELECT * FROM t5_plain WHERE id = 2").Rows);
			Assert.IsType<VDataTableForDataExchange>(dm.GetDataTable("t5_plain", null, typeof(VDataTableForDataExchange), "(default)"));
			Assert.True(dm.GetDataTable("t5_plain", "SELECT name FROM t5_plain", out VDataTable names));
			Assert.Single(names.Columns);

			DataTable d = new DataTable("t5_plain");
			// Fills through a parameterized query, here @id = 1.
			Assert.True(dm.FillDataTable(d, "SELECT * FROM t5_plain WHERE id = @id", new[] { new SqlParameter("@id", 1) }));
			Assert.Single(d.Rows);
			VDataTable v = new VDataTable { TableName = "t5_plain" };
			Assert.True(dm.FillDataTable(v, "SELECT * FROM t5_plain"));
			Assert.Equal(2, v.Rows.Count);
			// Refilling the same VDataTable replaces its earlier rows, leaving only id 2, and sets
			// id as the primary key.
			Assert.True(dm.FillDataTable(v, "SELECT id FROM t5_plain WHERE id = 2"));
			Assert.Equal(2, ((DataRow)Assert.Single(v.Rows))["id"]);
			Assert.Equal(v.Columns["id"], Assert.Single(v.PrimaryKey));
		}

		[Fact]
		public void ConnectionsAreReleasedAfterEachTable()
		{
			Create("t5_pool", false, "a");
			// Many loads in a row succeed only if each one gives its connection back.
			for (int i = 0; i < 200; i++)
				Assert.Single(dm.GetDataTable("t5_pool").Rows);
			for (int i = 0; i < 110; i++)
				Assert.Single(dm.GetGlobalDataTable("t5_pool" + i, "SELECT * FROM t5_pool").Rows);
		}

		[Fact]
		public void SimpleUpdateSavesInsertedChangedAndDeletedRows()
		{
			Create("t5_su", true, "a", "b");
			VDataTable t = dm.GetDataTable("t5_su");
			Change(t);
			// Saves the update, delete and insert; identity gives the new row id 3.
			Assert.True(dm.SimpleUpdateDataTable(t));
			Assert.Equal("1z,3c", Rows("t5_su"));
		}

		[Fact]
		public void UpdateExSavesRowsAndRereadsInserted()
		{
			Create("t5_ux", true, "a", "b");
			VDataTable t = dm.GetDataTable("t5_ux");
			DataRow added = Change(t);
			// Inserted rows are read back, so the added row takes its database id 3 and no changes
			// stay pending.
			Assert.True(dm.UpdateDataTableEx(t, null, "t5_ux", null, true, true));
			Assert.Equal(3, added["id"]);
			Assert.Null(t.GetChanges());
			Assert.Equal("1z,3c", Rows("t5_ux"));
		}

		[Fact]
		public void UpdateViolatingKeySavesNothing()
		{
			Create("t5_key", false, "a");
			VDataTable t = dm.GetDataTable("t5_key");
			// Id 3 is added behind the cached table, so saving (3,'dup') breaks the key.
			dm.ExecuteSimpleSQL("INSERT INTO t5_key VALUES (3, 'c')");
			t.Rows.Add(2, "b");
			t.Rows.Add(3, "dup");
			// The update fails as a whole: row 2 is not saved either, and both added rows stay
			// pending.
			Assert.False(dm.UpdateDataTableEx(t));
			Assert.Equal("1a,3c", Rows("t5_key"));
			Assert.Equal(2, t.GetChanges().Rows.Count);
		}

		[Fact]
		public void DeadlockedUpdateIsRetried()
		{
			// Each of the three save paths is run against a table held by another transaction.
			Func<VDataTable, bool>[] saves =
			{
				t => dm.UpdateDataTableEx(t),
				t => dm.SimpleUpdateDataTable(t, t.TableName),
				t => dm.SimpleUpdateDataTable(t, t.Select(), t.TableName)
			};
			for (int i = 0; i < saves.Length; i++)
			{
				Create("t5_dl" + i, false, "a");
				VDataTable t = dm.GetDataTable("t5_dl" + i);
				t.Rows.Add(2, "b");
				// blocker holds an uncommitted insert, so the save has to wait. After 7 s the
				// insert is committed and the connection closed, and the save must still succeed
				// with both rows present.
				SqlConnection blocker = dm.SQLConGlobal;
				SqlTransaction tran = blocker.BeginTransaction();
				dm.ExecuteSimpleSQL(tran, "INSERT INTO t5_dl" + i + " VALUES (3, 'c')");
				Task release = Task.Delay(7000).ContinueWith(_ =>
				{
					tran.Commit();
					blocker.Close();
				});
				Assert.True(saves[i](t));
				release.Wait();
				Assert.Equal("1a,2b,3c", Rows("t5_dl" + i));
			}
		}

		[Fact]
		public void PlainSqlAndProcedureDataSet()
		{
			SqlConnection c = dm.SQLConGlobal;
			// The procedure is created on a global connection that is closed right after.
			dm.ExecuteSimpleSQL(c, "CREATE PROCEDURE t5_double @x int AS SELECT @x * 2 AS v");
			c.Close();
			string cs = ConnectionBuilder.GetConnectionBuilder("Connection_Default").BuildConnectionString();
			// Parameter names and values are passed as parallel arrays, so 21 maps to @x and the
			// result is 42.
			DataSet ds = dm.ExecuteDataset(cs, "t5_double", new object[] { "@x" }, new object[] { 21 });
			Assert.Equal(42, Convert.ToInt32(ds.Tables[0].Rows[0]["v"]));
		}
	}
}
