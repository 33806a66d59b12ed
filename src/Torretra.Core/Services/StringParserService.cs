namespace Torretra.Core.Services
{
	/// <summary>
	/// The string parser service the data layer keeps; nothing of it is used yet.
	/// </summary>
	public class StringParserService
	{
	}
}
