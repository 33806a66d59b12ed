/*
 * Each instance creates four tables under its own prefix: order (o), line (l), unit (u) and refs
 * (r). It registers matching ClassViews in the model, then drives DataManager's LoadBaseObject,
 * UpdateBaseObject, CheckBaseObject, UpdateClassViewDataTable and ClearCashedCommands against
 * them. Line and refs hang off order through pk_id → ord_id. Line also points at unit through
 * unit_code, which has reference checking on. xUnit builds a new instance for every fact, so each
 * fact works on empty tables, and identity keys start at 1.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using Torretra.MWS.Common.Data;
using Torretra.MWS.Common.RelationalModel.Interfaces;
using Torretra.MWS.Server.Core;
using Torretra.MWS.Server.Data;
using Xunit;

namespace Backend.Tests
{
	[Collection("Backend")]
	public class BaseObjectTests
	{
		/// <summary>
		/// Shared by all instances; Interlocked keeps the prefixes distinct, e.g. the first
		/// instance gets "t8_1_" and its order table "t8_1_o".
		/// </summary>
		private static int counter;
		private readonly BackendFixture fixture;
		private readonly string p;
		private readonly ClassView order, line, refs, unit;

		public BaseObjectTests(BackendFixture fixture)
		{
			this.fixture = fixture;
			p = "t8_" + Interlocked.Increment(ref counter) + "_";
			Sql("CREATE TABLE " + p + "o (pk_id int IDENTITY(1,1) PRIMARY KEY, code nvarchar(20), note nvarchar(50))");
			Sql("CREATE TABLE " + p + "l (pk_id int IDENTITY(1,1) PRIMARY KEY, ord_id int, qty int NOT NULL, unit_code nvarchar(10))");
			Sql("CREATE TABLE " + p + "u (code nvarchar(10) PRIMARY KEY, name nvarchar(20))");
			Sql("CREATE TABLE " + p + "r (pk_id int IDENTITY(1,1) PRIMARY KEY, ord_id int)");
			// Unit is keyed by code (not an identity column) and uses name as its name attribute,
			// which CheckBaseObject tests for uniqueness.
			unit = Class("u", false, Attr("code", true), Attr("name", false, true));
			ClassAttribute unitCode = Attr("unit_code");
			unitCode.Reference = new Reference { Name = unit.Name, ReferenceAttributeName = "code" };
			unitCode.CheckReference = true;
			line = Class("l", true, Attr("pk_id", true), Attr("ord_id"), Attr("qty"), unitCode);
			// Listing line as weakly related to unit makes a unit delete get checked against lines
			// that still use its code, as CheckBaseObjectRefusesDeleteWhileRelatedDataExists
			// expects.
			unit.WeakRelatedClasses = new IClassView[] { line };
			refs = Class("r", true, Attr("pk_id", true), Attr("ord_id"));
			// Refs is marked Weak here; its RelationDeleteAction is changed later in
			// UpdateBaseObjectInsertsChangesAndDeletes.
			refs.RelationType = RelationType.Weak;
			order = Class("o", false, Attr("pk_id", true), Attr("code", false, true), Attr("note"));
			order.RelatedClasses = new IClassView[] { line, refs };
		}

		private DataManager Dm
		{
			get { return fixture.DataManager; }
		}

		private void Sql(string sql)
		{
			Dm.ExecuteSimpleSQL(sql);
		}

		private int Count(string table, string where)
		{
			return Convert.ToInt32(Dm.GetScalarValue("SELECT COUNT(*) FROM " + p + table + " WHERE " + where));
		}

		/// <summary>
		/// Only a key named pk_id is an identity column, so unit's key "code" is a key without
		/// identity.
		/// </summary>
		private static ClassAttribute Attr(string name, bool key = false, bool isName = false)
		{
			return new ClassAttribute { Name = name, IsTableField = true, IsKey = key, IsName = isName, IsIdentity = key && name == "pk_id", KeyType = key ? KeyType.PrimaryKey : KeyType.None };
		}

		private ClassView Class(string alias, bool related, params ClassAttribute[] attributes)
		{
			ClassView cv = new ClassView { Name = p + alias, TableName = p + alias, TableAlias = alias, IsDatabaseTable = true, CheckReferences = true };
			if (related)
			{
				cv.RelationAttributes = new[] { new RelationAttribute("pk_id", "ord_id") };
				cv.RelatedFilter = "ord_id = {@pk_id}";
			}
			cv.Attributes.AddRange(attributes);
			fixture.Global.Model.AddClass(cv);
			return cv;
		}

		/// <summary>
		/// Builds a one-row key table whose column type follows the key: Id("U1", "code") gives a
		/// string column named code, and Id(1) gives an int pk_id.
		/// </summary>
		private static DataRow Id(object key, string column = "pk_id")
		{
			DataTable t = new DataTable();
			t.Columns.Add(column, key.GetType());
			return t.Rows.Add(key);
		}

		/// <summary>
		/// Loads the order with its related tables and marks every row deleted, which is how a
		/// whole object is removed through UpdateBaseObject.
		/// </summary>
		private DataSet DeletedOrder(int key)
		{
			BaseObject bo = Load(Id(key));
			foreach (DataTable t in bo.Tables)
			{
				// Select() returns a separate array, so calling Delete inside the loop does not
				// alter the sequence being enumerated.
				foreach (DataRow r in t.Select())
				{
					r.Delete();
				}
			}
			return bo;
		}

		/// <summary>
		/// Loading with key -1 matches no rows and yields empty tables that still carry the schema;
		/// NewOrder builds on that.
		/// </summary>
		private BaseObject Load(DataRow id)
		{
			BaseObject bo = new BaseObject(order, new Ident(id), 0);
			bo.Merge(Dm.LoadBaseObject(order, id, true));
			return bo;
		}

		/// <summary>
		/// Values are positional: the order row is (pk_id null, code, note "new") and the line row
		/// is (pk_id, ord_id, qty, unit_code). The line's ord_id is left null; the save is expected
		/// to fill it in from the new order's key.
		/// </summary>
		private BaseObject NewOrder(string code, object qty)
		{
			BaseObject bo = Load(Id(-1));
			bo.Tables["o"].Rows.Add(null, code, "new");
			bo.Tables["l"].Rows.Add(null, null, qty, null);
			return bo;
		}

		[Fact]
		public void LoadBaseObjectReadsMainRowAndRelatedRowsWhenFull()
		{
			Sql("INSERT INTO " + p + "o (code, note) VALUES ('A', 'a')");
			Sql("INSERT INTO " + p + "l (ord_id, qty) VALUES (1, 5)");

			DataSet full = Dm.LoadBaseObject(order, Id(1), true);
			DataSet main = Dm.LoadBaseObject(order, Id(1), false);

			Assert.Equal("A", full.Tables["o"].Rows[0]["code"]);
			Assert.Equal(5, full.Tables["l"].Rows[0]["qty"]);
			// A load that is not full returns the main table alone, without related tables.
			Assert.Single(main.Tables);
		}

		[Fact]
		public void UpdateBaseObjectInsertsChangesAndDeletes()
		{
			BaseObject bo = NewOrder("B", 2);
			// This table has no class in the model; the save is still expected to go through.
			bo.Tables.Add("shown").Columns.Add("x");
			bo.Tables["shown"].Rows.Add("y");
			Dm.UpdateBaseObject(order, bo.ObjectID.Rows[0], bo);
			// After the insert, the identity value has been written back into the DataSet row.
			int key = (int)bo.Tables["o"].Rows[0]["pk_id"];
			Assert.Equal(1, Count("l", "qty = 2 AND ord_id = " + key));

			bo = Load(Id(key));
			bo.Tables["o"].Rows[0]["note"] = "changed";
			bo.Tables["l"].Rows[0]["qty"] = 3;
			Dm.UpdateBaseObject(order, Id(key), bo);
			// The product is 1 only when both counts are 1.
			Assert.Equal(1, Count("o", "note = 'changed'") * Count("l", "qty = 3"));

			// With Delete as the action, deleting the order also removes its refs rows, so all
			// three tables end up empty.
			refs.RelationDeleteAction = RelationDeleteAction.Delete;
			Sql("INSERT INTO " + p + "r (ord_id) VALUES (" + key + ")");
			Dm.UpdateBaseObject(order, Id(key), DeletedOrder(key));
			Assert.Equal(0, Count("o", "1=1") + Count("l", "1=1") + Count("r", "1=1"));
		}

		[Fact]
		public void DocumentWithLinesIsInsertedChangedDeletedAndCheckedForItsNumber()
		{
			Sql("CREATE TABLE " + p + "d (pk_id int IDENTITY(1,1) PRIMARY KEY, number nvarchar(20))");
			// A DocumentView takes the same load, update and check path, with the line class as
			// its related data.
			DocumentView view = new DocumentView { Name = p + "d", TableName = p + "d", TableAlias = "d", IsDatabaseTable = true, CheckReferences = true, RelatedClasses = new IClassView[] { line } };
			view.Attributes.AddRange(new[] { Attr("pk_id", true), Attr("number", false, true) });
			fixture.Global.Model.AddClass(view);
			Func<int, Document> load = key =>
			{
				Document d = new Document(view, new Ident(Id(key)), 0);
				d.Merge(Dm.LoadBaseObject(view, Id(key), true));
				return d;
			};
			Document doc = load(-1);
			doc.Tables["d"].Rows.Add(null, "N1");
			doc.Tables["l"].Rows.Add(null, null, 1, null);
			doc.Tables["l"].Rows.Add(null, null, 2, null);
			Dm.UpdateBaseObject(view, Id(-1), doc);
			int id = (int)doc.Tables["d"].Rows[0]["pk_id"];
			Assert.Equal(2, Count("l", "ord_id = " + id));

			doc = load(id);
			doc.Tables["d"].Rows[0]["number"] = "N2";
			doc.Tables["l"].Rows[0]["qty"] = 5;
			Dm.UpdateBaseObject(view, Id(id), doc);
			Assert.Equal(1, Count("d", "number = 'N2'") * Count("l", "qty = 5 AND ord_id = " + id));

			Document other = load(-1);
			other.Tables["d"].Rows.Add(null, "N2");
			// A second new document reusing "N2" fails the name-uniqueness check, and the single
			// reported error names the "number" column.
			Assert.Equal("number", Assert.Single(Assert.Throws<BaseObjectMultiCheckException>(() => Dm.CheckBaseObject(view, Id(-1), other, true)).Exceptions).AdditionalData);

			doc = load(id);
			foreach (DataTable t in doc.Tables)
				foreach (DataRow r in t.Select())
					r.Delete();
			Dm.UpdateBaseObject(view, Id(id), doc);
			Assert.Equal(0, Count("d", "1=1") + Count("l", "1=1"));
		}

		[Fact]
		public void CheckBaseObjectReportsDuplicateKeyAndName()
		{
			Sql("INSERT INTO " + p + "u (code, name) VALUES ('U1', 'first')");
			DataRow id = Id("none", "code");
			DataSet ds = Dm.LoadBaseObject(unit, id, true);
			DataRow row = ds.Tables["u"].Rows.Add("U1", "other");

			// A duplicate key throws one BaseObjectCheckException of type UniquenessError. A
			// duplicate name instead throws a multi-check exception listing the offending column.
			Assert.Equal(BaseObjectCheckException.BaseObjectCheckType.UniquenessError, Assert.Throws<BaseObjectCheckException>(() => Dm.CheckBaseObject(unit, id, ds, true)).Type);
			row["code"] = "U2";
			row["name"] = "first";
			BaseObjectCheckException e = Assert.Single(Assert.Throws<BaseObjectMultiCheckException>(() => Dm.CheckBaseObject(unit, id, ds, true)).Exceptions);
			Assert.Equal(p + "u", e.TableName);
			Assert.Equal("name", e.AdditionalData);
			row["name"] = "second";
			Assert.True(Dm.CheckBaseObject(unit, id, ds, true));
		}

		[Fact]
		public void CheckBaseObjectRefusesDeleteWhileRelatedDataExists()
		{
			Sql("INSERT INTO " + p + "o (code) VALUES ('D')");
			Sql("INSERT INTO " + p + "r (ord_id) VALUES (1)");
			Sql("INSERT INTO " + p + "u (code, name) VALUES ('U1', 'first')");
			Sql("INSERT INTO " + p + "l (ord_id, qty, unit_code) VALUES (1, 1, 'U1')");
			DataSet units = Dm.LoadBaseObject(unit, Id("U1", "code"), true);
			// AcceptChanges makes the row Unchanged, so Delete marks it Deleted rather than
			// removing it as an added row.
			units.AcceptChanges();
			units.Tables[0].Rows[0].Delete();

			BaseObjectCheckException restrict = Assert.Throws<BaseObjectCheckException>(() => Dm.CheckBaseObject(order, Id(1), DeletedOrder(1), false));
			BaseObjectCheckException weak = Assert.Throws<BaseObjectCheckException>(() => Dm.CheckBaseObject(unit, Id("U1", "code"), units, false));

			Assert.Equal(refs.Name, restrict.ClassName);
			Assert.Equal(line.Name, weak.ClassName);
			Assert.Equal(BaseObjectCheckException.BaseObjectCheckType.ReferenceError, weak.Type);
		}

		[Fact]
		public void FailingUpdateIsRolledBackWithNothingSaved()
		{
			// qty is NOT NULL, so inserting this line fails.
			BaseObject bo = NewOrder("F", DBNull.Value);

			Assert.IsType<SqlException>(Assert.Throws<BaseObjectUpdateException>(() => Dm.UpdateBaseObject(order, Id(-1), bo)).InnerException);
			// No order row remains, even though the failure came from the line table.
			Assert.Equal(0, Count("o", "1=1"));
		}

		[Fact]
		public void UpdateClassViewDataTableSavesRowsAloneOrNothing()
		{
			DataTable lines = Dm.LoadBaseObject(line, Id(-1), false).Tables[0];
			lines.Rows.Add(null, 9, 7, null);

			Dm.UpdateClassViewDataTable(lines, line);
			Assert.Equal(1, Count("l", "ord_id = 9 AND qty = 7"));
			// Given a view over a table that does not exist, the method returns the very table it
			// was passed.
			Assert.Same(lines, Dm.UpdateClassViewDataTable(lines, new ClassView { Name = p + "none", TableName = p + "none", TableAlias = "l", IsDatabaseTable = true }));
		}

		[Fact]
		public void ClearCashedCommandsRebuildsCommandsAndConnectionsAttachAndDetach()
		{
			// This first load builds the command for order before the column is added.
			Dm.LoadBaseObject(order, Id(1), false);
			Sql("ALTER TABLE " + p + "o ADD extra int");
			order.Attributes.Add(Attr("extra"));
			// The command built earlier is reused, so the new column stays invisible until
			// ClearCashedCommands drops it.
			Assert.False(Dm.LoadBaseObject(order, Id(1), false).Tables[0].Columns.Contains("extra"));
			Dm.ClearCashedCommands();
			Assert.True(Dm.LoadBaseObject(order, Id(1), false).Tables[0].Columns.Contains("extra"));

			SqlCommand cmd = new SqlCommand();
			SqlConnection conn = new SqlConnection();
			Dm.AttachConnection(cmd, conn);
			Assert.Same(conn, cmd.Connection);
			Dm.DetachConnection(cmd);
			Assert.Null(cmd.Connection);
		}
	}
}
