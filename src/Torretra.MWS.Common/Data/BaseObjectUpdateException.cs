using System;

namespace Torretra.MWS.Common.Data
{
	/// <summary>
	/// Saving a base object failed.
	/// </summary>
	public class BaseObjectUpdateException : Exception
	{
		public BaseObjectUpdateException(Exception inner)
			: base("Cannot update the object: " + inner.Message, inner)
		{
		}
	}
}
