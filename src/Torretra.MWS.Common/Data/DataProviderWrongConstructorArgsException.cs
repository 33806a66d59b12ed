using System;

namespace Torretra.MWS.Common.Data
{
	/// <summary>
	/// A class data provider was asked for with the wrong constructor arguments.
	/// </summary>
	public class DataProviderWrongConstructorArgsException : Exception
	{
		private readonly Type m_Type;

		public DataProviderWrongConstructorArgsException(Type type)
			: base("Wrong constructor arguments for the data provider " + type)
		{
			m_Type = type;
		}

		public Type Type
		{
			get { return m_Type; }
		}
	}
}
