namespace Torretra.MWS.Common.Interfaces
{
	/// <summary>
	/// The application server's user sessions.
	/// </summary>
	public interface ISessionManager
	{
		IUserSession GetUserSession(int userId);
	}
}
