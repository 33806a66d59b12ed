/*
 * Groups several failed checks: the message joins their messages one per line, and the array is
 * kept as given.
 */
using System;

namespace Torretra.MWS.Common.Data
{
	/// <summary>
	/// A base object failed several checks.
	/// </summary>
	public class BaseObjectMultiCheckException : Exception
	{
		private readonly BaseObjectCheckException[] m_Exceptions;

		public BaseObjectMultiCheckException(BaseObjectCheckException[] exceptions)
			: base(JoinMessages(exceptions))
		{
			m_Exceptions = exceptions;
		}

		/// <summary>
		/// An empty array gives an empty message; e.g. messages "A" and "B" give "A\nB".
		/// </summary>
		private static string JoinMessages(BaseObjectCheckException[] exceptions)
		{
			string[] messages = new string[exceptions.Length];
			for (int i = 0; i < exceptions.Length; i++)
				messages[i] = exceptions[i].Message;
			return string.Join("\n", messages);
		}

		public BaseObjectCheckException[] Exceptions
		{
			get { return m_Exceptions; }
		}
	}
}
