// Stand-in for the MWS application server (the host of the data layer): an attribute's reference.
using Torretra.MWS.Common.RelationalModel.Interfaces;

namespace Torretra.MWS.Server.Core
{
	/// <summary>
	/// The class an attribute refers to and that class's column it holds.
	/// </summary>
	public class Reference : IReference
	{
		public string Name { get; set; } = "";
		public string ReferenceAttributeName { get; set; } = "";
	}
}
