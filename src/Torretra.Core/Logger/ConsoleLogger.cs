using System;

namespace Torretra.Core.Logger
{
	/// <summary>
	/// Writes each entry to the console's error stream: time, level, sender type (the sender itself when it is a Type) and message.
	/// </summary>
	internal sealed class ConsoleLogger : ILogger
	{
		private static void Write(string level, object sender, string message)
		{
			Type type = sender as Type ?? (sender == null ? null : sender.GetType());
			Console.Error.WriteLine("{0:HH:mm:ss.fff} {1} [{2}] {3}", DateTime.Now, level, type == null ? "-" : type.Name, message);
		}

		public void LogMsg(object sender, string message)
		{
			Write("INFO", sender, message);
		}

		public void LogError(object sender, string message)
		{
			Write("ERROR", sender, message);
		}

		public void LogDebug(object sender, string message)
		{
			Write("DEBUG", sender, message);
		}

		public void LogWarn(object sender, string message)
		{
			Write("WARN", sender, message);
		}

		public void LogException(object sender, Exception ex, bool flag)
		{
			Write("EXCEPTION", sender, ex.ToString());
		}
	}
}
