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
		private static int counter;
		private readonly BackendFixture fixture;
		private readonly string p;
		private readonly ClassView order, line, refs;

		public BaseObjectTests(BackendFixture fixture)
		{
			this.fixture = fixture;
			p = "t8_" + Interlocked.Increment(ref counter) + "_";
			Sql("CREATE TABLE " + p + "o (pk_id int IDENTITY(1,1) PRIMARY KEY, code nvarchar(20), note nvarchar(50))");
			Sql("CREATE TABLE " + p + "l (pk_id int IDENTITY(1,1) PRIMARY KEY, ord_id int, qty int NOT NULL)");
			Sql("CREATE TABLE " + p + "r (pk_id int IDENTITY(1,1) PRIMARY KEY, ord_id int)");
			line = Class("l", true, Attr("pk_id", true), Attr("ord_id"), Attr("qty"));
			refs = Class("r", true, Attr("pk_id", true), Attr("ord_id"));
			refs.RelationType = RelationType.Weak;
			order = Class("o", false, Attr("pk_id", true), Attr("code"), Attr("note"));
			order.Attributes.ForEach(a => ((ClassAttribute)a).IsName = a.Name == "code");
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

		private static ClassAttribute Attr(string name, bool key = false)
		{
			return new ClassAttribute { Name = name, IsTableField = true, IsKey = key, IsIdentity = key, KeyType = key ? KeyType.PrimaryKey : KeyType.None };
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

		private static DataRow Id(object key)
		{
			DataTable t = new DataTable();
			t.Columns.Add("pk_id", typeof(int));
			return t.Rows.Add(key);
		}

		private BaseObject Load(DataRow id)
		{
			BaseObject bo = new BaseObject(order, new Ident(id), 0);
			bo.Merge(Dm.LoadBaseObject(order, id, true));
			return bo;
		}

		private BaseObject NewOrder(string code, params object[] qtys)
		{
			BaseObject bo = Load(Id(-1));
			bo.Tables["o"].Rows.Add(null, code, "new");
			foreach (object q in qtys)
			{
				bo.Tables["l"].Rows.Add(null, null, q);
			}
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
			Assert.Single(main.Tables);
		}

		[Fact]
		public void UpdateBaseObjectInsertsChangesAndDeletes()
		{
			BaseObject bo = NewOrder("B", 2);
			Dm.UpdateBaseObject(order, bo.ObjectID.Rows[0], bo);
			int key = (int)bo.Tables["o"].Rows[0]["pk_id"];
			Assert.Equal(1, Count("l", "qty = 2 AND ord_id = " + key));

			bo = Load(Id(key));
			bo.Tables["o"].Rows[0]["note"] = "changed";
			bo.Tables["l"].Rows[0]["qty"] = 3;
			Dm.UpdateBaseObject(order, Id(key), bo);
			Assert.Equal(1, Count("o", "note = 'changed'") * Count("l", "qty = 3"));

			refs.RelationDeleteAction = RelationDeleteAction.Delete;
			Sql("INSERT INTO " + p + "r (ord_id) VALUES (" + key + ")");
			bo = Load(Id(key));
			foreach (DataTable t in bo.Tables)
			{
				foreach (DataRow r in t.Select())
				{
					r.Delete();
				}
			}
			Dm.UpdateBaseObject(order, Id(key), bo);
			Assert.Equal(0, Count("o", "1=1") + Count("l", "1=1") + Count("r", "1=1"));
		}
	}
}
