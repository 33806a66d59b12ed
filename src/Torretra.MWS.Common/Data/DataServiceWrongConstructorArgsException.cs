using System;

namespace Torretra.MWS.Common.Data
{
	/// <summary>
	/// A data service was asked for with the wrong constructor arguments.
	/// </summary>
	public class DataServiceWrongConstructorArgsException : Exception
	{
		private readonly Type m_Type;

		public DataServiceWrongConstructorArgsException(Type type)
			: base("Wrong constructor arguments for the data service " + type)
		{
			m_Type = type;
		}

		public Type Type
		{
			get { return m_Type; }
		}
	}
}
