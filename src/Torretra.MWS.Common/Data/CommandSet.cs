using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using Torretra.MWS.Common.RelationalModel.Interfaces;

namespace Torretra.MWS.Common.Data
{
	/// <summary>
	/// The SQL commands of one table of a class view, built from its table fields. Parameters are named
	/// @Column (@Original_Column for the old key of an update) and bound to the row's columns.
	/// </summary>
	public class CommandSet
	{
		private readonly SqlCommand[] m_Commands;

		internal CommandSet(IClassView cv, bool related)
		{
			List<IAttribute> fields = cv.Attributes.Cast<IAttribute>().Where(a => a.IsTableField).ToList();
			List<IAttribute> keys = fields.FindAll(a => a.IsKey);
			List<IAttribute> saved = fields.FindAll(a => !a.IsIdentity);
			IAttribute identity = fields.Find(a => a.IsIdentity);
			string filter = string.IsNullOrWhiteSpace(cv.Filter) ? "" : " AND (" + cv.Filter + ")";
			string select = "SELECT " + Join(", ", fields, "[{0}]") + " FROM " + cv.TableName + " WHERE ";
			string keyCond = Join(" AND ", keys, "[{0}] = @{0}");
			string byKey = select + keyCond;
			string relCond = string.Join(" AND ", cv.RelationAttributes.Select(ra => "[" + ra.ClassAttributeName2 + "] = @" + ra.ClassAttributeName1));
			string check = string.Join(" UNION ALL ", fields.FindAll(a => a.IsName).Select(a => string.Format(
				"SELECT '{{{0}:{1}}}' AS ErrorMessage FROM {0} WHERE [{1}] = @{1} AND (${{IsAdded}} OR NOT ({2})){3}", cv.TableName, a.Name, keys.Count > 0 ? keyCond : "1=1", filter)));
			m_Commands = new[]
			{
				Command((related ? select + relCond : byKey) + filter),
				Command("INSERT INTO " + cv.TableName + " (" + Join(", ", saved, "[{0}]") + ") VALUES (" + Join(", ", saved, "@{0}") + ")"
					+ (identity == null ? "" : "; " + select + "[" + identity.Name + "] = SCOPE_IDENTITY()")),
				Command("UPDATE " + cv.TableName + " SET " + Join(", ", saved, "[{0}] = @{0}") + " WHERE " + Join(" AND ", keys, "[{0}] = @Original_{0}")),
				Command("DELETE FROM " + cv.TableName + " WHERE " + keyCond),
				Command(check),
				Command(keys.Exists(a => !a.IsIdentity) ? byKey : ""),
				Command(byKey)
			};
		}

		private static string Join(string separator, List<IAttribute> attributes, string format)
		{
			return string.Join(separator, attributes.Select(a => string.Format(format, a.Name)));
		}

		private static SqlCommand Command(string text)
		{
			SqlCommand cmd = new SqlCommand(text);
			foreach (Match m in Regex.Matches(text, @"@(Original_)?(\w+)"))
			{
				if (!cmd.Parameters.Contains(m.Value))
				{
					SqlParameter p = cmd.Parameters.AddWithValue(m.Value, DBNull.Value);
					p.SourceColumn = m.Groups[2].Value;
					p.SourceVersion = m.Groups[1].Success ? DataRowVersion.Original : DataRowVersion.Current;
				}
			}
			return cmd;
		}

		#region Commands
		public SqlCommand SelectCommand
		{
			get { return m_Commands[0]; }
		}

		public SqlCommand InsertCommand
		{
			get { return m_Commands[1]; }
		}

		public SqlCommand UpdateCommand
		{
			get { return m_Commands[2]; }
		}

		public SqlCommand DeleteCommand
		{
			get { return m_Commands[3]; }
		}

		/// <summary>Rows with an ErrorMessage "{table:attribute}" for each other row of the same name; "" when the class has no name.</summary>
		public SqlCommand CheckCommand
		{
			get { return m_Commands[4]; }
		}

		/// <summary>The row an added row's key would duplicate; "" when the key is the identity alone.</summary>
		public SqlCommand LoadCommand
		{
			get { return m_Commands[5]; }
		}

		/// <summary>Re-reads a saved row by its key.</summary>
		public SqlCommand AfterSaveCommand
		{
			get { return m_Commands[6]; }
		}
		#endregion

		#region Attach and detach
		public void AttachOnUpdate(SqlConnection connection, SqlTransaction transaction)
		{
			foreach (SqlCommand cmd in m_Commands)
			{
				cmd.Connection = connection;
				cmd.Transaction = transaction;
			}
		}

		public void DetachAfterUpdate()
		{
			AttachOnUpdate(null, null);
		}
		#endregion
	}
}
