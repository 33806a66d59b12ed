namespace Torretra.MWS.Common.RelationalModel.Interfaces
{
	/// <summary>
	/// The class an attribute refers to, and the column of that class it holds.
	/// </summary>
	public interface IReference
	{
		string Name { get; }
		string ReferenceAttributeName { get; }
	}
}
