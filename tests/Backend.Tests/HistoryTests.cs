using System;
using System.Data;
using System.Data.SqlClient;
using Torretra.MWS.Common.Data;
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

		private int Count(string sql)
		{
			return Convert.ToInt32(fixture.DataManager.GetScalarValue("select count(*) from " + sql));
		}

		[Fact]
		public void ProtocolEntriesWrittenRolledBackTruncatedCleared()
		{
			DataManager dm = fixture.DataManager;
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
			Protocol.WriteToCach(new BaseObject(cv, new Ident(id.Rows[0]), 0), TypeAction.Update);
			Protocol.WriteToCach(3, "i9_log", "three", TypeAction.Delete);
			Assert.True(Protocol.RollbackPreviousWrite());
			Protocol.WriteToLog(null, false);
			Assert.Equal(2, Count("p_Log where ClassName = 'i9_log'"));
			Assert.Equal(1, Count("p_Log where ClassName = 'i9_log' and ObjectID = 2 and Name = 'two' and Type = 1"));

			dm.ExecuteSimpleSQL("update p_Log set DateTimeCreated = '2000-01-01' where ClassName = 'i9_log' and ObjectID = 1");
			Protocol.TruncateLog(new DateTime(2001, 1, 1));
			Assert.Equal(0, Count("p_Log where ClassName = 'i9_log' and ObjectID = 1"));
			Assert.Equal(1, Count("p_Log where ClassName = 'i9_log'"));
			Protocol.ClearLog();
			Assert.Equal(0, Count("p_Log"));
		}
	}
}
