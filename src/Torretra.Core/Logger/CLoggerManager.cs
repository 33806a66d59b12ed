namespace Torretra.Core.Logger
{
	/// <summary>
	/// Hands out the product's logger.
	/// </summary>
	public class CLoggerManager
	{
		private static readonly ILogger logger = new ConsoleLogger();

		public static ILogger GetLogger()
		{
			return logger;
		}
	}
}
