/*
 * Creates t6 tables and procedures once per run, then builds data services through
 * DataManager.GetDataService from an assembly and type name plus a service name. It checks
 * filtered cached services, procedure services, the XML procedure service, SQL batches and the
 * uncached service. It also covers ExecuteSP, unique ID blocks, and safe mode switched through the
 * HosInstalled config key, along with the factory's error cases. Facts that turn safe mode on
 * always turn it off again, since the DataManager is shared.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Torretra.Core.Builders.Connection;
using Torretra.Core.Configuration;
using Torretra.Helpers.Data;
using Torretra.Helpers.Data.Interfaces;
using Torretra.Helpers.Reflection;
using Torretra.MWS.Common.Data;
using Torretra.MWS.Server.Core;
using Torretra.MWS.Server.Data;
using Xunit;

namespace Backend.Tests
{
	[Collection("Backend")]
	public class DataServiceTests
	{
		private static bool created;
		private readonly BackendFixture fixture;

		public DataServiceTests(BackendFixture fixture)
		{
			this.fixture = fixture;
			// xUnit builds an instance per fact, so the static flag checked under the lock makes
			// the setup SQL run once.
			lock (typeof(DataServiceTests))
			{
				if (created)
					return;
				foreach (string sql in new[]
				{
					"CREATE TABLE t6_master (id int PRIMARY KEY, name nvarchar(20))",
					"INSERT INTO t6_master VALUES (1, 'a'); INSERT INTO t6_master VALUES (2, 'b')",
					"CREATE TABLE t6_detail (id int PRIMARY KEY, master_id int)",
					"INSERT INTO t6_detail VALUES (11, 1); INSERT INTO t6_detail VALUES (21, 2); INSERT INTO t6_detail VALUES (22, 2)",
					"CREATE PROCEDURE t6_sel @master int, @name nvarchar(20) AS SELECT d.id FROM t6_detail d JOIN t6_master m ON m.id = d.master_id WHERE d.master_id >= @master AND m.name = @name ORDER BY d.id",
					"CREATE PROCEDURE t6_xml @id int AS SELECT '<r><m><name>' + name + '</name></m></r>' FROM t6_master WHERE id = @id",
					"CREATE PROCEDURE t6_fail AS SELECT * FROM t6_nowhere",
					"CREATE TABLE t6_quote (id int PRIMARY KEY, name nvarchar(20), up int)",
					"INSERT INTO t6_quote VALUES (1, 'o''b', NULL); INSERT INTO t6_quote VALUES (2, 'b', 2)"
				})
					fixture.DataManager.ExecuteSimpleSQL(sql);
				created = true;
			}
		}

		private DataManager Dm
		{
			get { return fixture.DataManager; }
		}

		/// <summary>
		/// The name is a comma-separated table list, a procedure name or a plain label, depending
		/// on the service type.
		/// </summary>
		private IDataService Service(string type, string name)
		{
			return Dm.GetDataService("Torretra.MWS.Server.Data", "Torretra.MWS.Server.Data." + type, name);
		}

		private static int[] Ids(DataTable table)
		{
			return table.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["id"])).ToArray();
		}

		#region Services
		[Fact]
		public void CashedServiceFiltersGlobalTablesByEarlierTablesRows()
		{
			// Filters are given per table in list order. "[t6_master].[id]" refers to rows of the
			// earlier table: master is cut to id 2, then detail keeps master_id 2, giving 21 and
			// 22.
			DataSet ds = (DataSet)Service("CashedDataService", "t6_master,t6_detail").GetData(new object[] { "name = 'b'", "master_id = [t6_master].[id]" });

			Assert.Equal(new[] { 2 }, Ids(ds.Tables["t6_master"]));
			Assert.Equal(new[] { 21, 22 }, Ids(ds.Tables["t6_detail"]));

			ds = (DataSet)Service("CashedDataService", "t6_master,t6_detail").GetData(new object[] { "name = 'zz'", "master_id = [t6_master].[id]" });
			Assert.Empty(ds.Tables["t6_detail"].Rows);
			// Quote is read whole. Master keeps names found in quote ('o''b' and 'b'), giving id
			// 2. Detail keeps master_id values found in quote.up (NULL and 2), giving 21 and 22.
			ds = (DataSet)Service("CashedDataService", "t6_quote,t6_master,t6_detail").GetData(new object[] { "", "name = [t6_quote].[name]", "master_id = [t6_quote].[up]" });
			Assert.Equal(new[] { 2 }, Ids(ds.Tables["t6_master"]));
			Assert.Equal(new[] { 21, 22 }, Ids(ds.Tables["t6_detail"]));
		}

		[Fact]
		public void ProcedureServiceTakesValuesInParameterOrderOrRowColumnsByName()
		{
			IDataService svc = Service("ProcedureBasedDataService", "t6_sel");
			// Values follow parameter order (@master = 1, @name = 'b'), so details of master b are
			// returned: 21 and 22.
			DataSet ds = (DataSet)svc.GetData(new object[] { 1, "b" });
			DataTable args = new DataTable();
			args.Columns.Add("name");
			args.Columns.Add("master", typeof(int));
			// The row's columns are matched to parameters by name, whatever their order: master 1,
			// name 'a' gives 11.
			args.Rows.Add("a", 1);

			Assert.IsType<PortionedDataSet>(ds);
			Assert.Equal(new[] { 21, 22 }, Ids(ds.Tables[0]));
			Assert.Equal(new[] { 11 }, Ids(((AbstractDataSetService)svc).GetDataSet(args.Rows[0]).Tables[0]));
		}

		[Fact]
		public void XmlProcedureServiceReadsTheProcedureXml()
		{
			DataSet ds = (DataSet)Service("ProcedureBasedXmlDataService", "t6_xml").GetData(new object[] { 2 });

			Assert.Equal("b", ds.Tables["m"].Rows[0]["name"]);
			// Id 9 returns no XML, and the result has no tables.
			Assert.Empty(((DataSet)Service("ProcedureBasedXmlDataService", "t6_xml").GetData(new object[] { 9 })).Tables);
		}

		[Fact]
		public void SqlServiceRunsItsBatchesWithTheValues()
		{
			AbstractDataService svc = (AbstractDataService)Service("SqlDataService", "t6_sql");
			// The GO line splits the text into two batches, each giving its own table. @master is
			// bound from the value 2 in both.
			svc.Initialize("DECLARE @m int; SET @m = @master; SELECT id FROM t6_detail WHERE master_id = @m\nGO\nSELECT name FROM t6_master WHERE id = @master");
			DataSet ds = (DataSet)svc.GetData(new object[] { 2 });

			Assert.Equal(new[] { 21, 22 }, Ids(ds.Tables[0]));
			Assert.Equal("b", ds.Tables[1].Rows[0]["name"]);
		}

		[Fact]
		public void UnCashedServiceGivesATableOrItsSql()
		{
			IDataService svc = Service("UnCashedTableDateService", "t6_uncashed");

			Assert.Equal(new[] { 1, 2 }, Ids((DataTable)svc.GetData(new object[] { "t6_master" })));
			// A second argument replaces the whole-table query with the given SQL.
			Assert.Equal(new[] { 2 }, Ids((DataTable)svc.GetData(new object[] { "t6_master", "SELECT * FROM t6_master WHERE id = 2" })));
		}
		#endregion

		[Fact]
		public void ExecuteSPGivesTheProcedureResult()
		{
			DataSet ds = Dm.ExecuteSP("t6_sel", new[] { new SqlParameter("@master", 2), new SqlParameter("@name", "b") });

			Assert.Equal(new[] { 21, 22 }, Ids(ds.Tables[0]));
		}

		[Fact]
		public void UniqueIdsDifferAndABlockIsPassedOver()
		{
			int first = Dm.GetUniqueID();
			int second = Dm.GetUniqueID();
			int block = Dm.GetUniqueIDMultiple(5);

			Assert.NotEqual(0, first);
			Assert.NotEqual(first, second);
			// The next single ID comes 5 after the block's returned value, so the five IDs from
			// there on are not handed out again.
			Assert.Equal(block + 5, Dm.GetUniqueID());
		}

		#region Safe mode
		/// <summary>
		/// Turns HosInstalled on for the test. Afterwards it switches safe mode off and then
		/// HosInstalled, so later facts start in normal mode.
		/// </summary>
		private void WithHos(Action test)
		{
			SetHos("true");
			try
			{
				test();
			}
			finally
			{
				Dm.SetSafeMode(false, null);
				SetHos("false");
			}
		}

		private void SetHos(string value)
		{
			// $1 keeps the key and "value=" text, and only the quoted word that follows is
			// replaced.
			File.WriteAllText(fixture.ConfigFile, Regex.Replace(File.ReadAllText(fixture.ConfigFile), "(key=\"HosInstalled\" value=)\"\\w+\"", "$1\"" + value + "\""));
			ConfigTree.ConfigFile = fixture.ConfigFile;
		}

		/// <summary>
		/// The session is registered with the SessionManager so that SetSafeMode can read its
		/// rights.
		/// </summary>
		private UserSession Session(int id, params string[] rights)
		{
			UserSession session = new UserSession { UserID = id };
			session.Rights.UnionWith(rights);
			fixture.Global.SessionManager.Add(session);
			return session;
		}

		[Fact]
		public void NewDatabaseStartsInNormalModeAndKeepsSafeModeAndCounterOverARestart()
		{
			SqlServerStandIn.TdsServer server = new SqlServerStandIn.TdsServer(0, Path.Combine(Path.GetDirectoryName(fixture.ConfigFile), "t6_new.db"));
			server.Start();
			// Same credentials as the fixture, but pointed at the new server's port and database.
			SqlConnectionStringBuilder cs = new SqlConnectionStringBuilder(ConnectionBuilder.GetConnectionBuilder("Connection_Default").BuildConnectionString()) { DataSource = "127.0.0.1," + server.Port };
			WithHos(() =>
			{
				TextWriter err = Console.Error;
				try
				{
					Dm.Connect(cs.ConnectionString);
					Assert.False(Dm.SafeMode);
					int id = Dm.GetUniqueID();
					// Holding right code 8024 lets safe mode turn on.
					Dm.SetSafeMode(true, Session(601, "8024"));
					Assert.True(Dm.SafeMode);
					// Both calls are refused with null arguments, so the safe-mode check comes
					// before the arguments are used. UpdateBaseObject wraps the SafeModeException
					// in BaseObjectUpdateException.
					Assert.Throws<SafeModeException>(() => Dm.UpdateClassViewDataTable(new DataTable(), null));
					Assert.IsType<SafeModeException>(Assert.Throws<BaseObjectUpdateException>(() => Dm.UpdateBaseObject(null, null, new DataSet())).InnerException);

					StringWriter log = new StringWriter();
					// Captures standard error so the reconnect to the now existing database can be
					// checked for a "Batch failed" message.
					Console.SetError(log);
					Dm.Connect(cs.ConnectionString);
					Console.SetError(err);
					Assert.DoesNotContain("Batch failed", log.ToString());
					Assert.True(Dm.SafeMode);
					// Safe mode and the ID counter are read back from the database after
					// reconnecting.
					Assert.Equal(id + 1, Dm.GetUniqueID());
					Dm.SetSafeMode(false, null);
					Assert.False(Dm.SafeMode);
				}
				finally
				{
					Console.SetError(err);
					// Reconnects to the fixture database before this server stops.
					Dm.Connect();
					server.Stop();
				}
			});
		}
		#endregion

		#region Errors
		[Fact]
		public void FactoryRefusesOtherTypesWrongArgumentsAndInvalidServices()
		{
			// Reads the private factory field to call it with constructor arguments GetDataService
			// would not pass.
			BaseNetFactory factory = (BaseNetFactory)typeof(DataManager).GetField("dataServiceFactory", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Dm);

			Assert.Throws<DataServiceWrongTypeException>(() => Service("DataManager", "t6_x"));
			Assert.Throws<DataServiceWrongConstructorArgsException>(() => factory.GetNetObjectCashed(typeof(SqlDataService), "t6_a", "t6_b"));
			Assert.Throws<DataServiceInvalideException>(() => Service("CashedDataService", "t6_nowhere"));
		}

		[Fact]
		public void FailingProcedureRaisesItsError()
		{
			Assert.Throws<SqlException>(() => Dm.ExecuteSP("t6_fail", new SqlParameter[0]));
		}

		[Fact]
		public void SafeModeAskedWithoutTheRightChangesNothing()
		{
			WithHos(() =>
			{
				// Without any rights the request is ignored: the DataManager and fn_GetSafeMode
				// both still report normal mode.
				Dm.SetSafeMode(true, Session(602));
				Assert.False(Dm.SafeMode);
				Assert.Equal(0, Dm.GetScalarValue("SELECT dbo.fn_GetSafeMode()"));
			});
		}
		#endregion
	}
}
