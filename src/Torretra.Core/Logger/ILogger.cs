using System;

namespace Torretra.Core.Logger
{
	/// <summary>
	/// Writes the product's log; the sender is the object that logs.
	/// </summary>
	public interface ILogger
	{
		void LogMsg(object sender, string message);
		void LogError(object sender, string message);
		void LogDebug(object sender, string message);
		void LogWarn(object sender, string message);
		void LogException(object sender, Exception ex, bool flag);
	}
}
