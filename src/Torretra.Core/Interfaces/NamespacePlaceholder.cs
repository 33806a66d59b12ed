namespace Torretra.Core.Interfaces
{
	/// <summary>
	/// Holds the namespace that first-commit files import; no type of it is used.
	/// </summary>
	internal static class NamespacePlaceholder
	{
	}
}
