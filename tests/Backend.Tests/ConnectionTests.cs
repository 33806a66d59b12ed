/*
 * Exercises DataManager's connection handling against the fixture's server. This covers connecting
 * from an explicit string and from configuration, a failed connect, named connections, and the
 * scalar query helpers. Facts that reconnect do it again in finally with dm.Connect(), so the
 * shared DataManager is back on the fixture config for the test classes that follow.
 */
using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Xml;
using Torretra.Core.Builders.Connection;
using Torretra.Core.Configuration;
using Torretra.MWS.Common.Data;
using Torretra.MWS.Server.Core;
using Torretra.MWS.Server.Data;
using Xunit;

namespace Backend.Tests
{
	[Collection("Backend")]
	public class ConnectionTests
	{
		private readonly BackendFixture fixture;
		private readonly DataManager dm;

		public ConnectionTests(BackendFixture fixture)
		{
			this.fixture = fixture;
			dm = fixture.DataManager;
		}

		private void AssertConnected(string dataSource)
		{
			Assert.True(dm.IsConnected);
			Assert.Equal(dataSource, dm.ServerName);
			Assert.Equal("torretra", dm.DatabaseName);
		}

		[Fact]
		public void ConnectFromEachSourceRunsShippedScripts()
		{
			string connStr = ConnectionBuilder.GetConnectionBuilder("Connection_Default").BuildConnectionString();
			string dataSource = new SqlConnectionStringBuilder(connStr).DataSource;
			XmlDocument doc = new XmlDocument();
			doc.Load(fixture.ConfigFile);
			// Saves a copy of the config without the Connection_Default entry. Connect() from that
			// copy must still reach the same data source, as AssertConnected checks.
			XmlNode def = doc.SelectSingleNode("//connectionStrings/add[@name='Connection_Default']");
			def.ParentNode.RemoveChild(def);
			string settingsOnly = fixture.ConfigFile + ".t4";
			doc.Save(settingsOnly);
			try
			{
				dm.Connect(connStr);
				AssertConnected(dataSource);
				ConfigTree.ConfigFile = settingsOnly;
				dm.Connect();
				AssertConnected(dataSource);
			}
			finally
			{
				// Restores the fixture config even when an assertion fails, so later connects read
				// it.
				ConfigTree.ConfigFile = fixture.ConfigFile;
				dm.Connect();
			}
			AssertConnected(dataSource);
			Assert.Equal(0, dm.GetScalarValue("SELECT COUNT(*) FROM globaldata_ex WHERE SysName = 't4_none'"));
			// After Connect, fnla_const returns the enum value of TransactionState.RolledBack (35)
			// for a known name and NULL for an unknown one.
			Assert.Equal(35, dm.GetScalarValue("SELECT dbo.fnla_const('TransactionState.RolledBack')"));
			Assert.Equal(DBNull.Value, dm.GetScalarValue("SELECT dbo.fnla_const('TransactionState.Unknown')"));
		}

		[Fact]
		public void WrongConnectionStringFailsUnlessReserveAnswers()
		{
			Assert.Equal(1, dm.GetScalarValueForConnection("SELECT 1", "t4_Reserve"));
			try
			{
				// Port 1 with a one-second timeout makes the connect fail fast, leaving
				// IsConnected false until the finally block reconnects.
				Assert.ThrowsAny<SqlException>(() => dm.Connect("Data Source=127.0.0.1,1;Initial Catalog=torretra;User ID=sa;Password=x;Connect Timeout=1;"));
				Assert.False(dm.IsConnected);
			}
			finally
			{
				dm.Connect();
			}
		}

		[Fact]
		public void NamedConnectionsServeScalarQueries()
		{
			dm.ExecuteSimpleSQL("CREATE TABLE t4_item (id int)");
			dm.ExecuteSimpleSQL("INSERT INTO t4_item VALUES (7)");
			fixture.Global.Model.AddClass(new ClassView { Name = "t4_Item", TableName = "t4_item", ConnectionName = "t4_Second" });
			// The names "(default)" and "(model)", null and the empty string all give a connection
			// without "t4_second"; only "t4_Second" gives one that contains it.
			foreach (string name in new[] { "(default)", "(model)", null, "", "t4_Second" })
			{
				using (SqlConnection c = dm.GetSQLConnectionByName(name))
					Assert.Equal(name == "t4_Second", c.ConnectionString.Contains("t4_second"));
			}
			// The table maps to t4_Second through the ConnectionName of the t4_Item view
			// registered above.
			using (SqlConnection c = dm.GetSQLConnectionByTable("t4_item"))
				Assert.Contains("t4_second", c.ConnectionString);
			Assert.Equal(7, dm.GetScalarValueForConnection("SELECT id FROM t4_item", "t4_Second"));
			// A null query in the array gives null at that position of the result.
			Assert.Equal(new object[] { 1, null }, dm.GetScalarValuesForConnection(new[] { "SELECT COUNT(*) FROM t4_item", null }, "t4_Second"));
			Assert.Equal(7, dm.GetScalarValueForTable("SELECT id FROM t4_item", "t4_item"));
		}

		[Fact]
		public void ScalarQueriesReadValues()
		{
			dm.ExecuteSimpleSQL("CREATE TABLE t4_scalar (id int, name varchar(20))");
			dm.ExecuteSimpleSQL("INSERT INTO t4_scalar VALUES (1, 'a')");
			dm.ExecuteSimpleSQL("INSERT INTO t4_scalar VALUES (2, 'b')");
			dm.ExecuteSimpleSQL("INSERT INTO globaldata_ex (SysName, SQLType, Val_108) VALUES ('t4_rate', 108, 12.5)");
			Assert.Equal(2, dm.GetScalarValue("SELECT COUNT(*) FROM t4_scalar"));
			// Row and column are zero-based: row 1, column 1 is "b", returned as a SqlString; an
			// index out of range gives null.
			Assert.Equal(new SqlString("b"), dm.GetScalarValue("SELECT id, name FROM t4_scalar ORDER BY id", 1, 1));
			Assert.Null(dm.GetScalarValue("SELECT id, name FROM t4_scalar", 2, 0));
			Assert.Null(dm.GetScalarValue("SELECT id, name FROM t4_scalar", 0, 2));
			Assert.Equal(2, dm.GetProtectedScalarValue("SELECT MAX(id) FROM t4_scalar"));
			// The value is read back from the Val_108 column of the row whose SQLType is 108, as
			// decimal 12.5.
			Assert.Equal(12.5m, dm.GlobalDataFieldValue("t4_rate"));
		}

		[Fact]
		public void ProtectedScalarWithFailingSqlRollsBack()
		{
			dm.ExecuteSimpleSQL("CREATE TABLE t4_protected (id int)");
			// The insert runs first and the select on a table that does not exist fails. The call
			// raises DocumentSQLException, and the count of 0 shows the insert was undone.
			DocumentSQLException ex = Assert.Throws<DocumentSQLException>(() => dm.GetProtectedScalarValue("INSERT INTO t4_protected VALUES (1); SELECT id FROM t4_missing"));
			Assert.True(ex.HasError);
			Assert.Equal(0, dm.GetScalarValue("SELECT COUNT(*) FROM t4_protected"));
		}
	}
}
