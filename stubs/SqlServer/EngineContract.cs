// Stand-in for SQL Server (not the real server): the contract between the TDS front (TdsServer, TdsSession)
// and the SQL back (Engine), which hands the statements to SQLite.
using System;
using System.Collections.Generic;

namespace SqlServerStandIn
{
	/// <summary>A column of a result set as the client must see it.</summary>
	public sealed class ResultColumn
	{
		public string Name;
		/// <summary>SQL Server type name, lower case: int, bigint, smallint, tinyint, bit, float, real, decimal, numeric,
		/// money, datetime, date, char, varchar, nchar, nvarchar, text, ntext, uniqueidentifier, varbinary, image.</summary>
		public string SqlType = "nvarchar";
		/// <summary>Character or byte length for char/binary types; -1 = max.</summary>
		public int Length = -1;
		public byte Precision = 18;
		public byte Scale;
		public bool Nullable = true;
		public bool IsIdentity;
		/// <summary>Browse mode: a key column of its base table.</summary>
		public bool IsKey;
		/// <summary>Browse mode: a key column the select did not ask for (sent, hidden from the reader).</summary>
		public bool IsHidden;
		/// <summary>Browse mode: an expression, not a base column.</summary>
		public bool IsExpression;
		/// <summary>Browse mode: 1-based index into ResultSet.BaseTables; 0 = none.</summary>
		public int TableIndex;
		/// <summary>Browse mode: the base column's name where it differs from Name.</summary>
		public string BaseColumnName;
	}

	/// <summary>Rows of one select. Values are DBNull, long, int, short, byte, bool, double, float, decimal,
	/// DateTime, string, byte[] or Guid, converted by the front to the column's SqlType.</summary>
	public sealed class ResultSet
	{
		public List<ResultColumn> Columns = new List<ResultColumn>();
		public List<object[]> Rows = new List<object[]>();
		/// <summary>Browse mode (SET NO_BROWSETABLE ON) only: the base tables; empty otherwise.</summary>
		public List<string> BaseTables = new List<string>();
	}

	/// <summary>A T-SQL error as the client sees it.</summary>
	public sealed class SqlError : Exception
	{
		public readonly int Number;
		public readonly byte Class;
		public SqlError(int number, string message, byte @class = 16) : base(message) { Number = number; Class = @class; }
	}

	/// <summary>What one statement gave: a result set, an affected-row count (-1 none), or the error that ended the batch.</summary>
	public sealed class StatementResult
	{
		public ResultSet ResultSet;
		public int RowCount = -1;
		public SqlError Error;
	}

	/// <summary>A parameter of sp_executesql or of a procedure call. Output parameters get their Value set.</summary>
	public sealed class SqlParam
	{
		/// <summary>With the '@'.</summary>
		public string Name;
		public object Value = DBNull.Value;
		public bool IsOutput;
		/// <summary>Declared SQL Server type name, lower case (int, nvarchar, ...), for the output value's encoding.</summary>
		public string SqlType;
		public int Length = -1;
		public byte Precision = 18;
		public byte Scale;
	}
}
