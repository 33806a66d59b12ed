namespace Torretra.MWS.Common.Interfaces
{
	/// <summary>
	/// Whether a user session holds a right.
	/// </summary>
	public enum UserRightState
	{
		NoAccess,
		HaveAccess
	}
}
