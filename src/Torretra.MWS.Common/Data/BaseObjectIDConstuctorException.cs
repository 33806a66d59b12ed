using System;

namespace Torretra.MWS.Common.Data
{
	/// <summary>
	/// The identity of a base object could not be built.
	/// </summary>
	public class BaseObjectIDConstuctorException : Exception
	{
		private readonly string m_ClassName;

		public BaseObjectIDConstuctorException(string className, string message)
			: base(string.Format("Class {0}: {1}", className, message))
		{
			m_ClassName = className;
		}

		public string ClassName
		{
			get { return m_ClassName; }
		}
	}
}
