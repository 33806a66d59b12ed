using System;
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

		public void UpdateChildrenReferences()
		{
			throw new NotImplementedException("Base objects: load, check and update; class-view tables (J12)");
		}
	}
}
