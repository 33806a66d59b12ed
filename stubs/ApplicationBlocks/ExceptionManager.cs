// Replacement for Microsoft's Exception Management Application Block: only what the data layer calls.
using System;

namespace Microsoft.ApplicationBlocks.ExceptionManagement
{
	/// <summary>Publishes exceptions where the product's log goes (the console).</summary>
	public sealed class ExceptionManager
	{
		private ExceptionManager()
		{
		}

		/// <summary>
		/// Writes only to standard error, whereas the real block publishes to the event log by
		/// default.
		/// </summary>
		public static void Publish(Exception exception)
		{
			Console.Error.WriteLine("[EXCEPTION] " + exception);
		}
	}
}
