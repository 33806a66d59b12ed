namespace Torretra.MWS.Common
{
	/// <summary>
	/// Fixed values shared by the server parts.
	/// </summary>
	public static class CommonSets
	{
		public const int AdminId = 1;
	}
}
