using System.Data;
using Torretra.MWS.Common.RelationalModel.Interfaces;

namespace Torretra.MWS.Common.Data
{
	/// <summary>
	/// An object of a class view: its tables in one DataSet.
	/// </summary>
	public class BaseObject : DataSet
	{
		private Ident m_ObjectID;
		private IClassView m_ClassView;
		private int m_Position;

		public BaseObject()
		{
		}

		public BaseObject(IClassView classView, Ident objectID, int position)
		{
			m_ClassView = classView;
			m_ObjectID = objectID;
			m_Position = position;
		}

		public Ident ObjectID
		{
			get { return m_ObjectID; }
		}

		public IClassView ClassView
		{
			get { return m_ClassView; }
		}

		/// <summary>The row of ObjectID that is this object.</summary>
		public int Position
		{
			get { return m_Position; }
		}

		/// <summary>Carries the main row's values into the relation attributes of the related classes' rows.</summary>
		public void UpdateChildrenReferences()
		{
			DataRow parent = Tables[0].Rows[0];
			foreach (IClassView related in m_ClassView.RelatedClasses)
			{
				DataTable table = Tables[related.TableAlias];
				for (int i = 0; table != null && i < table.Rows.Count; i++)
				{
					DataRow row = table.Rows[i];
					foreach (RelationAttribute ra in related.RelationAttributes)
					{
						if (row.RowState != DataRowState.Deleted && !Equals(row[ra.ClassAttributeName2], parent[ra.ClassAttributeName1]))
						{
							row[ra.ClassAttributeName2] = parent[ra.ClassAttributeName1];
						}
					}
				}
			}
		}
	}
}
