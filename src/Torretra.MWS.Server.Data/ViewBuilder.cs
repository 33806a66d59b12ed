/*
 * Builds the DataTable of a class view through DataManager. For classes marked cached in the
 * ClassCache configuration section, it keeps VDataTable results so that RequeryCasheDataTable can
 * refresh them in place. Every cache read and requery runs under a single lock.
 */
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using Torretra.Core.Configuration;
using Torretra.Core.Exceptions;
using Torretra.Helpers.Data;
using Torretra.MWS.Common.Interfaces;
using Torretra.MWS.Common.RelationalModel.Interfaces;

namespace Torretra.MWS.Server.Data
{
	/// <summary>
	/// Builds the data tables of class views, from their SQL view or table with their filter, and keeps those of the classes
	/// the ClassCache section marks as cached where they can be requeried.
	/// </summary>
	public class ViewBuilder : IClientDataProvider
	{
		/// <summary>
		/// Holds only the VDataTable results of cached views, keyed by class view.
		/// </summary>
		private readonly Hashtable m_Tables = new Hashtable();
		private ClassCacheConfig m_CacheConfig;

		protected DataManager m_DataManager
		{
			get { return DataManager.GetInstance(); }
		}

		private ClassCacheConfig CacheConfig
		{
			get
			{
				if (m_CacheConfig == null)
				{
					try
					{
						m_CacheConfig = (ClassCacheConfig)new ClassCacheConfigHandler().Create(null, null, ((ConfigTreeNode)ConfigTree.GetInstance().GetTreeNode("/ClassCache")).Node);
					}
					catch (SectionNotFoundException)
					{
						// Without the section a default ClassCacheConfig is used, and the section
						// is not looked up again.
						m_CacheConfig = new ClassCacheConfig();
					}
				}
				return m_CacheConfig;
			}
		}

		public DataTable GetDataTable(IClassView classView)
		{
			lock (m_Tables)
			{
				if (!CacheConfig[classView.Name].Cached)
					return GetDataTableForClassView(classView);
				DataTable table = (DataTable)m_Tables[classView];
				if (table == null)
				{
					table = GetDataTableForClassView(classView);
					// Only VDataTable results are kept, as only they can be requeried; any other
					// table is rebuilt on each call.
					if (table is VDataTable)
						m_Tables[classView] = table;
				}
				return table;
			}
		}

		protected virtual DataTable GetDataTableForClassView(IClassView view)
		{
			string source = string.IsNullOrEmpty(view.SqlViewName) ? view.TableName : view.SqlViewName;
			string filter = string.IsNullOrEmpty(view.Filter) ? "" : " where " + view.Filter;
			// With AvailableAttributes [a, b], no SqlViewName, TableName T and Filter "x=1", this
			// runs "select a,b from T where x=1".
			return m_DataManager.GetDataTable(view.TableName, "select " + string.Join(",", view.AvailableAttributes) + " from " + source + filter, null, view.ConnectionName);
		}

		public void RequeryCasheDataTable(IClassView classView)
		{
			lock (m_Tables)
			{
				VDataTable table = m_Tables[classView] as VDataTable;
				if (table == null)
					return;
				SqlConnection cn = m_DataManager.GetSQLConnectionByName(classView.ConnectionName);
				try
				{
					// The lock is held during the database requery, so GetDataTable for any view
					// waits until it ends.
					table.RequeryTable(cn);
				}
				finally
				{
					ConnectionHelper.ResetConnection(cn);
				}
			}
		}
	}
}
