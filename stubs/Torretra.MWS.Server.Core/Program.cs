// Stand-in for the MWS application server (the host of the data layer): its start.
using System;
using System.IO;

namespace Torretra.MWS.Server.Core
{
	/// <summary>
	/// Starts the host with the configuration file named by the first argument
	/// (else Torretra.MWS.config beside the program) and runs until Enter.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			string configFile = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "Torretra.MWS.config");
			Global global = Global.GetInstance();
			try
			{
				global.Start(configFile);
			}
			catch (Exception ex)
			{
				Console.WriteLine("Cannot start: {0}", ex.Message);
				return 1;
			}
			Console.WriteLine("Connected to server {0}, database {1}", global.DataManager.ServerName, global.DataManager.DatabaseName);
			Console.WriteLine("Press Enter to stop.");
			Console.ReadLine();
			return 0;
		}
	}
}
