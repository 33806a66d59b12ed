namespace Torretra.MWS.Common.RelationalModel.Interfaces
{
	/// <summary>
	/// How a related class belongs to its parent: Main = part of the same object, Weak = a separate object referring to it.
	/// </summary>
	public enum RelationType
	{
		Main,
		Weak
	}
}
