namespace Torretra.MWS.Common
{
	/// <summary>
	/// Where a user session's server stands.
	/// </summary>
	public enum ServerLocation
	{
		Local,
		Vendor,
		Customer
	}
}
