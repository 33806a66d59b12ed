/*
 * Builds shared data once per run: t7_groups with two rows, and t7_items with 3000 rows where grp
 * = n % 3 and c_id alternates between 2 and 1. It registers three views over t7_items. The facts
 * then page, sort, filter and find rows through IClassDataProvider. Providers are shared objects,
 * so any fact that changes Sort or RowFilter puts it back before it ends.
 */
using System;
using System.Data;
using System.Linq;
using Torretra.MWS.Common.Data;
using Torretra.MWS.Common.Interfaces;
using Torretra.MWS.Server.Core;
using Xunit;

namespace Backend.Tests
{
	[Collection("Backend")]
	public class ClassDataTests
	{
		private static readonly object gate = new object();
		private static bool made;
		private readonly BackendFixture fixture;

		public ClassDataTests(BackendFixture fixture)
		{
			this.fixture = fixture;
			// xUnit creates an instance per fact, so the static flag checked under the lock makes
			// the tables and views get created only once.
			lock (gate)
			{
				if (made)
					return;
				// Builds a derived table of the digits 0..9 as a union of ten selects.
				string d = "(select 0 as n" + string.Concat(Enumerable.Range(1, 9).Select(i => " union all select " + i)) + ")";
				fixture.DataManager.ExecuteSimpleSQL("create table t7_groups (pk_id int primary key, title varchar(10)); insert into t7_groups values (1, 'g1'), (2, 'g2'); create table t7_items (pk_id int primary key, grp int, c_id int)");
				// Cross-joining four digit tables gives 0..9999, and the +1 shifts that to
				// 1..10000, cut off at 3000. For example, digits 1,2,3,4 give n = 1235. Row 1 gets
				// grp 1 and c_id 2.
				fixture.DataManager.ExecuteSimpleSQL("insert into t7_items select n, n % 3, n % 2 + 1 from (select a.n * 1000 + b.n * 100 + c.n * 10 + e.n + 1 as n from " + d + " a, " + d + " b, " + d + " c, " + d + " e) x where n <= 3000");
				// The title attribute resolves through c_id to the group title, and twice is
				// computed as pk_id * 2. Row 1 therefore reads "1,1,2,g2,2," as checked below.
				fixture.Global.Model.AddClass(View("t7_item", "pk_id,grp,c_id", Attr("title", "", "c_id.t7_groups.title"), Attr("twice", "pk_id * 2", ""), Attr("blank", "", "")));
				// The key of this view is "code", a column t7_items does not have, so Find on it
				// fails.
				fixture.Global.Model.AddClass(View("t7_bad", "code,pk_id"));
				ClassView pair = View("t7_pair", "pk_id,grp");
				((ClassAttribute)pair.Attributes[1]).IsKey = true;
				fixture.Global.Model.AddClass(pair);
				made = true;
			}
		}

		private static ClassAttribute Attr(string name, string sqlDefault, string mirrored)
		{
			return new ClassAttribute { Name = name, SqlServerDefault = sqlDefault, MirroredExpression = mirrored };
		}

		private static ClassView View(string name, string fields, params ClassAttribute[] extra)
		{
			ClassView cv = new ClassView { Name = name, TableName = "t7_items", SqlViewName = "t7_items" };
			foreach (string f in fields.Split(','))
				cv.Attributes.Add(new ClassAttribute { Name = f, IsTableField = true, IsKey = f == fields.Split(',')[0] });
			cv.Attributes.AddRange(extra);
			cv.AvailableAttributes = cv.Attributes.Select(a => a.Name).ToArray();
			return cv;
		}

		private IClassDataProvider Provider(string name, string filter)
		{
			return fixture.DataManager.GetClassDataProvider(fixture.Global.GetCurrentModel().GetClass(name), filter);
		}

		private static int[] Ids(DataTable dt)
		{
			return dt.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["pk_id"])).ToArray();
		}

		[Fact]
		public void PagesSortsAndFindsClassRows()
		{
			IClassDataProvider p = fixture.DataManager.GetClassDataProvider(fixture.Global.GetCurrentModel().GetClass("t7_item"));
			// Asking again for the same view with an empty filter returns the same provider
			// instance.
			Assert.Same(p, Provider("t7_item", ""));
			Assert.Equal("t7_item", p.ViewName);
			Assert.Equal(3000, p.Count);
			Assert.Equal(3000, p.GetData(0, 5000).Rows.Count);
			DataTable top = p.GetData(0, 3);
			Assert.Equal(new[] { 1, 2, 3 }, Ids(top));
			Assert.Equal("1,1,2,g2,2,", string.Join(",", top.Rows[0].ItemArray));
			// Start is zero-based: offset 1500 begins at pk_id 1501, and asking for more rows than
			// exist returns only what there is.
			Assert.Equal(new[] { 1501, 1502, 1503 }, Ids(p.GetData(1500, 3)));
			Assert.Equal(new[] { 2998, 2999, 3000 }, Ids(p.GetData(2997, 3)));

			p.Sort = "grp desc, pk_id";
			Assert.Equal(" order by   grp desc,pk_id asc", p.SortString);
			Assert.Equal("  grp asc,pk_id desc", p.SortReverseOrder);
			// Sorting by grp desc puts grp 2 first, i.e. n % 3 == 2: rows 2, 5 and 8.
			Assert.Equal(new[] { 2, 5, 8 }, Ids(p.GetData(0, 3)));
			p.ReverseSortDirections();
			// Reversing gives grp asc, pk_id desc, so grp 0 comes first from its highest key:
			// 3000, then 2997.
			Assert.Equal(new[] { 3000, 2997 }, Ids(p.GetData(0, 2)));
			p.Sort = null;

			Assert.Equal(new[] { "0", "1", "2" }, p.GetDistinctColumnVals("grp"));
			Assert.Equal(new[] { 42 }, Ids(p.Find(new object[] { 42 })));
			// The null second key still finds row 42.
			Assert.Equal(new[] { 42 }, Ids(Provider("t7_pair", "").Find(new object[] { 42, null })));
		}

		[Fact]
		public void RowFilterChangesCount()
		{
			IClassDataProvider p = Provider("t7_item", "grp = 1");
			int changed = 0;
			p.DataChanged += () => changed++;
			Assert.Equal("t7_item", p.ViewName);
			Assert.Equal(1000, p.Count);
			p.RowFilter = "pk_id <= 10";
			Assert.Equal(1, changed);
			// Rows with grp 1 and pk_id up to 10 are 1, 4, 7 and 10, and the filter change raised
			// DataChanged once.
			Assert.Equal(4, p.Count);
			Assert.Equal(new[] { 1, 4, 7, 10 }, Ids(p.GetData(0, 10)));
			p.RowFilter = "";
		}

		[Fact]
		public void ReadingPastTheEndOrByAKeyNotInTheTableFails()
		{
			IClassDataProvider p = Provider("t7_item", "");
			// A start equal to Count is past the last row.
			Assert.Throws<ClassDataException>(() => p.GetData(p.Count, 1));
			Assert.Throws<ClassDataException>(() => Provider("t7_bad", "").Find(new object[] { 1 }));
		}
	}
}
