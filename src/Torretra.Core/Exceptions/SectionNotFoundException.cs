using System;

namespace Torretra.Core.Exceptions
{
	/// <summary>
	/// A configuration path names no section of the configuration.
	/// </summary>
	public class SectionNotFoundException : Exception
	{
		public SectionNotFoundException(string path)
			: base("Configuration section not found: " + path)
		{
		}
	}
}
