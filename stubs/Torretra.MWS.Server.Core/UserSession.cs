// Stand-in for the MWS application server (the host of the data layer): a user session.
using System.Collections.Generic;
using Torretra.MWS.Common;
using Torretra.MWS.Common.Interfaces;

namespace Torretra.MWS.Server.Core
{
	/// <summary>
	/// A user's session: the user, the server location and the right codes held.
	/// </summary>
	public class UserSession : IUserSession
	{
		public int UserID { get; set; }

		public ServerLocation ServerLocation { get; set; }

		public HashSet<string> Rights { get; } = new HashSet<string>();

		public UserRightState GetRightState(string rightCode)
		{
			return Rights.Contains(rightCode) ? UserRightState.HaveAccess : UserRightState.NoAccess;
		}
	}
}
