// Stand-in for the MWS application server (the host of the data layer): its user sessions.
using System.Collections.Generic;
using Torretra.MWS.Common.Interfaces;

namespace Torretra.MWS.Server.Core
{
	/// <summary>
	/// The sessions its caller registers, by user id.
	/// </summary>
	public class SessionManager : ISessionManager
	{
		private readonly Dictionary<int, IUserSession> sessions = new Dictionary<int, IUserSession>();

		public void Add(IUserSession session)
		{
			lock (sessions)
			{
				sessions[session.UserID] = session;
			}
		}

		public IUserSession GetUserSession(int userId)
		{
			lock (sessions)
			{
				IUserSession session;
				return sessions.TryGetValue(userId, out session) ? session : null;
			}
		}
	}
}
