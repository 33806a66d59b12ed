using System;
using System.Collections;
using System.Data;
using Torretra.MWS.Common.RelationalModel.Interfaces;

namespace Torretra.MWS.Common.Data
{
	/// <summary>
	/// Makes and keeps the command sets of class views, one a class view name.
	/// </summary>
	public class BaseObjectCommandSetFactory
	{
		private readonly Hashtable m_Sets = new Hashtable();

		public BaseObjectCommandSet GetCommandSet(IClassView classView)
		{
			lock (m_Sets)
			{
				BaseObjectCommandSet set = m_Sets[classView.Name] as BaseObjectCommandSet;
				if (set == null)
				{
					set = new BaseObjectCommandSet(classView);
					m_Sets[classView.Name] = set;
				}
				return set;
			}
		}

		public BaseObjectCommandSet GetCommandSet(IClassView classView, DataSet baseObject)
		{
			return GetCommandSet(classView);
		}

		public void Clear()
		{
			lock (m_Sets)
			{
				m_Sets.Clear();
			}
		}
	}
}
