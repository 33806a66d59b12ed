namespace Torretra.MWS.Common.Interfaces
{
	/// <summary>
	/// A user's session on the application server.
	/// </summary>
	public interface IUserSession
	{
		int UserID { get; }
		ServerLocation ServerLocation { get; }
		UserRightState GetRightState(string rightCode);
	}
}
