namespace Torretra.MWS.Common.RelationalModel.Interfaces
{
	/// <summary>
	/// What deleting a parent does to a related class's rows.
	/// </summary>
	public enum RelationDeleteAction
	{
		Restrict,
		Transfer,
		Delete
	}
}
