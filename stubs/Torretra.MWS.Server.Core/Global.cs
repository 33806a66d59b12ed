// Stand-in for the MWS application server (the host of the data layer): its global object.
using Torretra.Core.Configuration;
using Torretra.Core.Information;
using Torretra.MWS.Common.Interfaces;
using Torretra.MWS.Common.RelationalModel.Interfaces;
using Torretra.MWS.Server.Data;

namespace Torretra.MWS.Server.Core
{
	/// <summary>
	/// The host: its sessions, its model, its settings and the data layer it starts.
	/// </summary>
	public class Global : IAppServerGlobal
	{
		#region Fields
		private static readonly object syncObj = new object();
		private static Global instance;
		private readonly SessionManager sessionManager = new SessionManager();
		private readonly Model model = new Model();
		private DataManager dataManager;
		#endregion

		public static Global GetInstance()
		{
			lock (syncObj)
			{
				if (instance == null)
				{
					instance = new Global();
				}
				return instance;
			}
		}

		/// <summary>
		/// Reads the configuration from the file, creates the data layer, hands it the host and connects it.
		/// </summary>
		public void Start(string configFile)
		{
			ConfigTree.ConfigFile = configFile;
			dataManager = new DataManager();
			dataManager.Initialize(this);
			dataManager.Connect();
		}

		#region Properties
		public DataManager DataManager
		{
			get { return dataManager; }
		}

		public SessionManager SessionManager
		{
			get { return sessionManager; }
		}

		public Model Model
		{
			get { return model; }
		}
		#endregion

		#region IAppServerGlobal Members
		ISessionManager IAppServerGlobal.SessionManager
		{
			get { return sessionManager; }
		}

		public bool HOSInstalled
		{
			get { return SystemInfo.CurrentInfo.HosInstalled; }
		}

		public object AppSetting(string key)
		{
			return ConfigTree.AppSetting(key);
		}

		public IModel GetCurrentModel()
		{
			return model;
		}
		#endregion
	}
}
