using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torretra.MWS.Common.RelationalModel.Interfaces;

namespace Torretra.MWS.Common.Data
{
	/// <summary>
	/// The command sets of a class view, by table alias: the class's table first, then its related classes'.
	/// </summary>
	public class BaseObjectCommandSet
	{
		private readonly IClassView m_ClassView;
		private readonly string[] m_Tables;
		private readonly Hashtable m_Classes = new Hashtable(StringComparer.OrdinalIgnoreCase);
		private readonly Hashtable m_Commands = Hashtable.Synchronized(new Hashtable(StringComparer.OrdinalIgnoreCase));

		internal BaseObjectCommandSet(IClassView classView)
		{
			m_ClassView = classView;
			List<string> tables = new List<string>();
			foreach (IClassView cv in new[] { classView }.Concat(classView.RelatedClasses))
			{
				tables.Add(cv.TableAlias);
				m_Classes[cv.TableAlias] = cv;
			}
			m_Tables = tables.ToArray();
		}

		public string[] Tables
		{
			get { return m_Tables; }
		}

		public Hashtable TablesWithCommands
		{
			get { return m_Commands; }
		}

		public void CreateCommandSet(string tableAlias)
		{
			IClassView cv = GetClassViewByTable(tableAlias);
			lock (m_Commands.SyncRoot)
			{
				if (cv != null && !m_Commands.ContainsKey(tableAlias))
				{
					m_Commands[tableAlias] = new CommandSet(cv, cv != m_ClassView);
				}
			}
		}

		public IClassView GetClassViewByTable(string tableName)
		{
			return m_Classes[tableName] as IClassView;
		}
	}
}
