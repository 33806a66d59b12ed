namespace Torretra.MWS.Common.RelationalModel.Interfaces
{
	/// <summary>
	/// The key an attribute takes part in.
	/// </summary>
	public enum KeyType
	{
		None,
		PrimaryKey
	}
}
