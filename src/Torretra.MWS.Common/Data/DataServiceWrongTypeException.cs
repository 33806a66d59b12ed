using System;

namespace Torretra.MWS.Common.Data
{
	/// <summary>
	/// A data service could not be created as the type asked for.
	/// </summary>
	public class DataServiceWrongTypeException : Exception
	{
		private readonly Type m_Type;

		public DataServiceWrongTypeException(Type type, Exception inner)
			: base("Cannot create the data service " + type, inner)
		{
			m_Type = type;
		}

		public Type Type
		{
			get { return m_Type; }
		}
	}
}
