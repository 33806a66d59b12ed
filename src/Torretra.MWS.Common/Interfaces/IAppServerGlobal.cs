using Torretra.MWS.Common.RelationalModel.Interfaces;

namespace Torretra.MWS.Common.Interfaces
{
	/// <summary>
	/// The application server (host) as the objects it hosts see it.
	/// </summary>
	public interface IAppServerGlobal
	{
		ISessionManager SessionManager { get; }
		bool HOSInstalled { get; }
		object AppSetting(string key);
		IModel GetCurrentModel();
	}
}
