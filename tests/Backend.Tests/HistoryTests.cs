/*
 * Tests history tables, the protocol log and class-view caching in DataManager against the shared
 * "Backend" database fixture, giving each test its own table names. The Class helper creates a SQL
 * table and registers a matching ClassView, and Save writes one row through LoadBaseObject and
 * UpdateBaseObject. Tests then read results back through the history view builder or count rows
 * directly with SQL. Protocol entries are cached first and reach p_Log only when WriteToLog or
 * FlushCache runs.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Torretra.MWS.Common.Data;
using Torretra.MWS.Common.RelationalModel.Interfaces;
using Torretra.MWS.Server.Core;
using Torretra.MWS.Server.Data;
using Xunit;

namespace Backend.Tests
{
	[Collection("Backend")]
	public class HistoryTests
	{
		private readonly BackendFixture fixture;

		public HistoryTests(BackendFixture fixture)
		{
			this.fixture = fixture;
		}

		private DataManager Dm
		{
			get { return fixture.DataManager; }
		}

		/// <summary>
		/// Callers pass a table name with an optional where clause, which is appended after "select
		/// count(*) from".
		/// </summary>
		private int Count(string sql)
		{
			return Convert.ToInt32(Dm.GetScalarValue("select count(*) from " + sql));
		}

		/// <summary>
		/// Gives 1 when the table has a column of that name and 0 when it does not.
		/// </summary>
		private int Columns(string table, string column)
		{
			return Count("syscolumns where id = object_id('" + table + "') and name = '" + column + "'");
		}

		/// <summary>
		/// Builds a table with an identity key pk_id, a nullable title and a non-null qty. The
		/// history table is always name + "_h". Only the attributes listed in historyAttributes get
		/// SupportsHistory, and the pk_id attribute starts without it.
		/// </summary>
		private ClassView Class(string name, bool history, params string[] historyAttributes)
		{
			Dm.ExecuteSimpleSQL("create table " + name + " (pk_id int identity(1,1) primary key, title nvarchar(50), qty int not null)");
			ClassView cv = new ClassView { Name = name, TableName = name, TableAlias = "m", HistoryTableName = name + "_h", SupportsHistory = history, IsDatabaseTable = true, AvailableAttributes = new[] { "pk_id", "title", "qty" } };
			cv.Attributes.Add(new ClassAttribute { Name = "pk_id", IsTableField = true, IsKey = true, IsIdentity = true, KeyType = KeyType.PrimaryKey, SqlDbType = SqlDbType.Int, Size = 4 });
			foreach (string a in new[] { "title", "qty" })
				cv.Attributes.Add(new ClassAttribute { Name = a, IsTableField = true, SupportsHistory = Array.IndexOf(historyAttributes, a) >= 0 });
			fixture.Global.Model.AddClass(cv);
			return cv;
		}

		/// <summary>
		/// Loads the object by key and merges it into a new BaseObject. It then edits the first row
		/// of the table aliased "m" or, when that table is empty (as for key -1 in these tests),
		/// adds a new row. Callers read pk_id from the returned row after the update.
		/// </summary>
		private DataRow Save(ClassView cv, int key, string title, object qty)
		{
			DataTable ids = new DataTable();
			ids.Columns.Add("pk_id", typeof(int));
			DataRow id = ids.Rows.Add(key);
			BaseObject bo = new BaseObject(cv, new Ident(id), 0);
			bo.Merge(Dm.LoadBaseObject(cv, id, true));
			DataTable t = bo.Tables["m"];
			// Passing null for pk_id leaves the key to the identity column.
			DataRow row = t.Rows.Count == 0 ? t.Rows.Add(null, title, qty) : t.Rows[0];
			row["title"] = title;
			row["qty"] = qty;
			Dm.UpdateBaseObject(cv, id, bo);
			return row;
		}

		[Fact]
		public void HistorySavedByUpdateIsReadBackForTheObject()
		{
			ClassView cv = Class("i9_hist", true, "title");
			DataRow row = Save(cv, -1, "a", 1);
			// After the first save, one version is already in history.
			Assert.Single(Dm.GetViewBuilderForHistory(row).GetDataTable(cv).Rows);
			Save(cv, (int)row["pk_id"], "b", 2);

			DataTable history = Dm.GetViewBuilderForHistory(row).GetDataTable(cv);
			Assert.Equal(new object[] { "a", "b" }, Array.ConvertAll(history.Select(null, "title"), r => r["title"]));
			// Both counts are non-negative, so the product is 1 only if each is exactly 1: action
			// 0 for the first save and action 1 for the second.
			Assert.Equal(1, Count("i9_hist_h where action = 0 and title = 'a'") * Count("i9_hist_h where action = 1 and title = 'b'"));
			Assert.Equal(2, Count("i9_hist_h"));
		}

		[Fact]
		public void HistoryIsReadByTheViewsOwnKeyOrThroughItsRelatedFilter()
		{
			// Only a history table exists here, with no main table. The three rows are keyed by
			// code, and the first two share master 5.
			Dm.ExecuteSimpleSQL("create table i9_rel_h (code int, master int, title nvarchar(50)); insert into i9_rel_h values (1, 5, 'a'); insert into i9_rel_h values (2, 5, 'b'); insert into i9_rel_h values (5, 9, 'c')");
			ClassView cv = new ClassView { Name = "i9_rel", TableName = "i9_rel", HistoryTableName = "i9_rel_h", SupportsHistory = true };
			cv.Attributes.Add(new ClassAttribute { Name = "code", IsTableField = true, IsKey = true, SqlDbType = SqlDbType.Int, Size = 4 });
			cv.Attributes.Add(new ClassAttribute { Name = "title", IsTableField = true, SupportsHistory = true });
			DataTable rows = new DataTable("i9_rel");
			rows.Columns.Add("code", typeof(int));
			rows.Columns.Add("pk_id", typeof(int));
			// own carries code 5 for the key lookup, and parent carries pk_id 5 for the related
			// filter.
			DataRow own = rows.Rows.Add(5, 0);
			DataRow parent = rows.Rows.Add(0, 5);

			// Without RelatedFilter, history is matched on the key attribute code = 5, which
			// leaves only 'c'.
			Assert.Equal("c", ((DataRow)Assert.Single(Dm.GetViewBuilderForHistory(own).GetDataTable(cv).Rows))["title"]);
			// {@pk_id} takes 5 from the parent row, so master = 5 selects 'a' and 'b' instead.
			cv.RelatedFilter = "master = {@pk_id}";
			Assert.Equal(new object[] { "a", "b" }, Array.ConvertAll(Dm.GetViewBuilderForHistory(parent).GetDataTable(cv).Select(null, "title"), r => r["title"]));
		}

		[Fact]
		public void HistoryTableTakesKeyWithHistoryTextColumnsAndAttributesOutsideTheTable()
		{
			ClassView cv = Class("i9_kinds", true, "title");
			((ClassAttribute)cv.Attributes[0]).SupportsHistory = true;
			int key = (int)Save(cv, -1, "a", 1)["pk_id"];
			// The memo ntext column and the non-table attribute "shown" are added after the
			// history table already exists.
			Dm.ExecuteSimpleSQL("alter table i9_kinds add memo ntext");
			cv.Attributes.Add(new ClassAttribute { Name = "memo", IsTableField = true, SupportsHistory = true });
			cv.Attributes.Add(new ClassAttribute { Name = "shown", SupportsHistory = true });
			Save(cv, key, "b", 2);
			// The second save must extend the history table with memo and still write a row for
			// the key.
			Assert.Equal(1, Columns("i9_kinds_h", "memo"));
			Assert.Equal(2, Count("i9_kinds_h where pk_id = " + key));
		}

		[Fact]
		public void HistoryTableFollowsClassWhenAttributeGainsHistory()
		{
			ClassView cv = Class("i9_follow", true, "title");
			int key = (int)Save(cv, -1, "a", 1)["pk_id"];
			// Only title has history, so qty is not yet a history column.
			Assert.Equal(0, Columns("i9_follow_h", "qty"));

			((ClassAttribute)cv.Attributes[2]).SupportsHistory = true;
			// Giving qty history makes this save add the column and record qty 7.
			Save(cv, key, "b", 7);
			Assert.Equal(1, Columns("i9_follow_h", "qty"));
			Assert.Equal(1, Count("i9_follow_h where qty = 7 and title = 'b'"));
		}

		[Fact]
		public void ProtocolEntriesWrittenRolledBackTruncatedCleared()
		{
			DataManager dm = fixture.DataManager;
			// The first entry is written under an explicit transaction that is committed before
			// the connection is disposed.
			using (SqlConnection con = dm.SQLConGlobal)
			{
				SqlTransaction tran = con.BeginTransaction();
				Protocol.WriteToCach(1, "i9_log", "one", TypeAction.Create, tran);
				tran.Commit();
			}
			ClassView cv = new ClassView { Name = "i9_log" };
			cv.Attributes.Add(new ClassAttribute { Name = "Title", IsName = true });
			DataTable id = new DataTable();
			id.Columns.Add("pk_id", typeof(int));
			id.Columns.Add("Title");
			id.Rows.Add(2, "two");
			// ObjectID 2 and Name "two" come from the ident row, and Update is stored as Type 1.
			Protocol.WriteToCach(new BaseObject(cv, new Ident(id.Rows[0]), 0), TypeAction.Update);
			Protocol.WriteToCach(3, "i9_log", "three", TypeAction.Delete);
			// Rolls back only the last cached write (id 3), so two i9_log entries reach p_Log.
			Assert.True(Protocol.RollbackPreviousWrite());
			Protocol.WriteToLog(null, false);
			Assert.Equal(2, Count("p_Log where ClassName = 'i9_log'"));
			Assert.Equal(1, Count("p_Log where ClassName = 'i9_log' and ObjectID = 2 and Name = 'two' and Type = 1"));

			// Entry 1 is backdated so that a 2001 cutoff removes it and keeps entry 2.
			dm.ExecuteSimpleSQL("update p_Log set DateTimeCreated = '2000-01-01' where ClassName = 'i9_log' and ObjectID = 1");
			Protocol.TruncateLog(new DateTime(2001, 1, 1));
			Assert.Equal(0, Count("p_Log where ClassName = 'i9_log' and ObjectID = 1"));
			Assert.Equal(1, Count("p_Log where ClassName = 'i9_log'"));
			// ClearLog empties p_Log for every class, not only i9_log.
			Protocol.ClearLog();
			Assert.Equal(0, Count("p_Log"));

			for (int i = 0; i < 1005; i++)
				Protocol.WriteToCach(i, "i9_full", "n", TypeAction.Create);
			// All 1005 cached entries must be written by one flush.
			Protocol.FlushCache();
			Assert.Equal(1005, Count("p_Log where ClassName = 'i9_full'"));

			// Concurrent writes from many threads must lose no entries: all 3000 appear after the
			// flush.
			System.Threading.Tasks.Parallel.For(0, 3000, i => Protocol.WriteToCach(i, "i9_par", "n", TypeAction.Create));
			Protocol.FlushCache();
			Assert.Equal(3000, Count("p_Log where ClassName = 'i9_par'"));
		}

		[Fact]
		public void CachedClassViewIsRequeriedAfterUpdate()
		{
			ClassView cv = Class("i9_cache", false);
			Dm.ExecuteSimpleSQL("insert into i9_cache (title, qty) values ('a', 1)");
			DataTable cached = Dm.GetViewBuilder.GetDataTable(cv);
			Dm.ExecuteSimpleSQL("insert into i9_cache (title, qty) values ('b', 2)");
			// The second query returns the same cached instance, which does not see the row
			// inserted by plain SQL.
			Assert.Same(cached, Dm.GetViewBuilder.GetDataTable(cv));
			Assert.Single(cached.Rows);

			// A save through UpdateBaseObject requeries the cached table in place, so it now holds
			// all three rows.
			Save(cv, -1, "c", 3);
			Assert.Equal(3, cached.Rows.Count);
		}

		[Fact]
		public void ClassViewIsReadFromItsSqlViewWithItsFilter()
		{
			ClassView cv = Class("i9_kind", false);
			Dm.ExecuteSimpleSQL("insert into i9_kind (title, qty) values ('a', 1); insert into i9_kind (title, qty) values ('b', 2)");
			// The view adds a computed column big = qty * 10, which the class reads through
			// SqlViewName.
			Dm.ExecuteSimpleSQL("create view i9_kind_v as select pk_id, title, qty, qty * 10 as big from i9_kind");
			cv.SqlViewName = "i9_kind_v";
			cv.Filter = "qty = 2";
			cv.AvailableAttributes = new[] { "pk_id", "title", "big" };
			// The filter qty = 2 keeps only row 'b', so big is 20.
			DataRow row = (DataRow)Assert.Single(Dm.GetViewBuilder.GetDataTable(cv).Rows);
			Assert.Equal(20, Convert.ToInt32(row["big"]));
		}

		[Fact]
		public void FailedUpdateLeavesNoHistory()
		{
			ClassView cv = Class("i9_fail", true, "title");
			// A null qty breaks the not-null column, so the update throws and no history row may
			// remain.
			Assert.Throws<BaseObjectUpdateException>(() => Save(cv, -1, "a", DBNull.Value));
			Assert.Equal(0, Count("i9_fail_h"));
		}

		[Fact]
		public void ClassWithoutHistoryGetsNoTable()
		{
			// Neither a class without history nor a history class whose attributes all lack
			// history may get a _h table.
			Save(Class("i9_none", false, "title"), -1, "a", 1);
			Save(Class("i9_noattr", true), -1, "a", 1);
			Assert.Equal(0, Count("sysobjects where name in ('i9_none_h', 'i9_noattr_h')"));
		}
	}
}
