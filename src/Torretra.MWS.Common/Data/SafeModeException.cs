using System;

namespace Torretra.MWS.Common.Data
{
	/// <summary>
	/// The database is in safe mode: no data may be changed.
	/// </summary>
	public class SafeModeException : Exception
	{
		public SafeModeException()
			: base("The database is in safe mode; changes are refused")
		{
		}
	}
}
