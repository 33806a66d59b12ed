/*
 * Exception for a failure reading a class's data: the message becomes "Class {name}: {message}",
 * and the class name is also kept apart so handlers can read it without parsing.
 */
using System;

namespace Torretra.MWS.Common.Data
{
	/// <summary>
	/// Reading the data of a class failed.
	/// </summary>
	public class ClassDataException : Exception
	{
		private readonly string m_ClassName;

		public ClassDataException(string className, string message)
			: this(className, message, null)
		{
		}

		public ClassDataException(string className, string message, Exception inner)
			: base(string.Format("Class {0}: {1}", className, message), inner)
		{
			m_ClassName = className;
		}

		public string ClassName
		{
			get { return m_ClassName; }
		}
	}
}
