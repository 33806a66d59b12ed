namespace Torretra.MWS.Server.Data
{
	/// <summary>
	/// The server's manager of objects; no member is used yet.
	/// </summary>
	public class ObjectManager
	{
	}
}
