namespace Torretra.MWS.Common.Interfaces
{
	/// <summary>
	/// An object hosted by the application server, handed the host on start.
	/// </summary>
	public interface IAppServerObject
	{
		void Initialize(IAppServerGlobal appServer);
	}
}
