using System;

namespace Torretra.MWS.Common.Data
{
	/// <summary>
	/// A data service did not validate.
	/// </summary>
	public class DataServiceInvalideException : Exception
	{
		private readonly Type m_Type;

		public DataServiceInvalideException(Type type)
			: base("The data service " + type + " is not valid")
		{
			m_Type = type;
		}

		public Type Type
		{
			get { return m_Type; }
		}
	}
}
