namespace Torretra.MWS.Common.Interfaces
{
	/// <summary>
	/// Tells that the data of a provider changed.
	/// </summary>
	public delegate void DataChangedHandler();
}
