/*
 * Collects history entries for the changed rows of history-enabled class views, parks them in a
 * static dictionary under a new Guid, and later either writes them to each view's history table or
 * drops them. SaveItemsHistory and SaveRelatedItemHistory gather the entries and return the Guid;
 * CommitHistory or RollbackHistory takes them back out. Entries whose Guid is never passed to
 * either stay in the dictionary. Dates are taken when gathering, but the values of added and
 * modified rows are read only when committing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Microsoft.ApplicationBlocks.ExceptionManagement;
using Torretra.Helpers.Data;
using Torretra.MWS.Common.RelationalModel.Interfaces;
using Torretra.MWS.Server.Data;

namespace Torretra.MWS.Common.Data.History
{
	/// <summary>
	/// Records the history of saved objects: gathered while the transaction runs, written once it is committed.
	/// </summary>
	public static class BaseObjectHistoryController
	{
		private sealed class Entry
		{
			public IClassView View;
			public DataRow Row;
			public List<string> Columns;
			public object[] Deleted;
			public TypeAction Action;
			public DateTime Date;
			public int User;
		}

		/// <summary>
		/// Shared by all callers; every access locks it, and CommitHistory does its database work
		/// only after leaving the lock.
		/// </summary>
		private static readonly Dictionary<Guid, List<Entry>> pending = new Dictionary<Guid, List<Entry>>();

		#region Gathering
		public static Guid SaveItemsHistory(BaseObjectCommandSet commandSet, DataSet baseObject, IClassView classView)
		{
			List<Entry> entries = new List<Entry>();
			foreach (DataTable table in baseObject.Tables)
				Gather(commandSet.GetClassViewByTable(table.TableName), table, -1, entries);
			return Register(entries);
		}

		public static Guid SaveRelatedItemHistory(IClassView classView, DataSet data, BaseObject parent, int userNo)
		{
			List<Entry> entries = new List<Entry>();
			// Falls back to the set's first table when no table is named after the view's alias.
			Gather(classView, data.Tables[classView.TableAlias] ?? data.Tables[0], userNo, entries);
			return Register(entries);
		}

		private static void Gather(IClassView view, DataTable table, int user, List<Entry> entries)
		{
			if (view == null || !view.SupportsHistory)
				return;
			List<string> columns = new List<string>();
			bool history = false;
			foreach (IAttribute attr in view.Attributes)
			{
				// Key columns are kept even without history so each history row names its object;
				// if only keys match, history stays false and the table records nothing.
				if (attr.IsTableField && (attr.IsKey || attr.SupportsHistory) && table.Columns.Contains(attr.Name))
				{
					columns.Add(attr.Name);
					history |= attr.SupportsHistory;
				}
			}
			if (!history)
				return;
			foreach (DataRow row in table.Rows)
			{
				// Unchanged rows are skipped. A deleted row's Original values are copied now,
				// because its current values cannot be read and accepting changes removes it from
				// the table.
				if (row.RowState != DataRowState.Added && row.RowState != DataRowState.Modified && row.RowState != DataRowState.Deleted)
					continue;
				Entry e = new Entry { View = view, Row = row, Columns = columns, Date = DateTime.Now, User = user,
					Action = row.RowState == DataRowState.Added ? TypeAction.Create : row.RowState == DataRowState.Modified ? TypeAction.Update : TypeAction.Delete };
				if (e.Action == TypeAction.Delete)
					e.Deleted = columns.ConvertAll(c => row[c, DataRowVersion.Original]).ToArray();
				entries.Add(e);
			}
		}

		private static Guid Register(List<Entry> entries)
		{
			// Guid.Empty means nothing to record; CommitHistory and RollbackHistory find no entry
			// for it and do nothing.
			if (entries.Count == 0)
				return Guid.Empty;
			Guid id = Guid.NewGuid();
			lock (pending)
				pending.Add(id, entries);
			return id;
		}
		#endregion

		#region Commit and rollback
		public static void CommitHistory(Guid historyId)
		{
			List<Entry> entries;
			lock (pending)
			{
				// Removing under the lock makes a second commit, or a commit after a rollback, do
				// nothing.
				if (!pending.Remove(historyId, out entries))
					return;
			}
			foreach (Entry e in entries)
			{
				SqlConnection cn = DataManager.GetInstance().GetSQLConnectionByName(e.View.ConnectionName);
				try
				{
					// Each entry runs as its own command on the view's named connection, apart
					// from any transaction of the caller.
					SqlCommand cmd = new SqlCommand(null, cn);
					cmd.Parameters.AddWithValue("@date", e.Date);
					cmd.Parameters.AddWithValue("@user", e.User);
					cmd.Parameters.AddWithValue("@action", (int)e.Action);
					string names = "", values = "";
					for (int i = 0; i < e.Columns.Count; i++)
					{
						names += ", [" + e.Columns[i] + "]";
						values += ", @p" + i;
						// Added and modified rows are read here, at commit time, so edits made to
						// the row after gathering are what gets written.
						cmd.Parameters.AddWithValue("@p" + i, e.Deleted != null ? e.Deleted[i] : e.Row[e.Columns[i]]);
					}
					// SELECT ... INTO gave the history table the key's IDENTITY property, if it has one: the key is inserted as it is
					string identity = string.Format("if objectproperty(object_id(N'{0}'), 'TableHasIdentity') = 1 set identity_insert {0} ", e.View.HistoryTableName);
					// For columns pk_id and Name this runs: identity_insert on when the table has
					// an identity; insert into the history table (date, user, action, [pk_id],
					// [Name]) values (@date, @user, @action, @p0, @p1); identity_insert off again.
					cmd.CommandText = string.Format("{6}on; insert into {0} ([{1}], [{2}], [{3}]{4}) values (@date, @user, @action{5}); {6}off", e.View.HistoryTableName,
						HistoryTable.dateColumnName, HistoryTable.userColumnName, HistoryTable.actionColumnName, names, values, identity);
					cmd.ExecuteNonQuery();
				}
				catch (Exception ex)
				{
					// A failed entry is published and skipped; the remaining entries are still
					// written and nothing is rethrown.
					ExceptionManager.Publish(ex);
				}
				finally
				{
					ConnectionHelper.ResetConnection(cn);
				}
			}
		}

		public static void RollbackHistory(Guid historyId)
		{
			lock (pending)
				pending.Remove(historyId);
		}
		#endregion
	}
}
