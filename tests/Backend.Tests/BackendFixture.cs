/*
 * Starts one TdsServer over a new database file in a per-run temp folder, writes a copy of the
 * shipped config whose data source points at that server's port, and starts the Global host from
 * the copy. Every test class in the "Backend" collection shares this single fixture and its
 * DataManager. Dispose stops the server and removes the folder.
 */
using System;
using System.IO;
using Torretra.MWS.Server.Core;
using Torretra.MWS.Server.Data;
using Xunit;

namespace Backend.Tests
{
	/// <summary>
	/// One SQL Server stand-in (fresh SQLite file) and one host connected to it for the whole run.
	/// </summary>
	public sealed class BackendFixture : IDisposable
	{
		private readonly string folder = Path.Combine(Path.GetTempPath(), "backend-tests-" + Guid.NewGuid().ToString("N"));
		private readonly SqlServerStandIn.TdsServer server;

		public BackendFixture()
		{
			Directory.CreateDirectory(folder);
			// Port 0 is passed here, and the port is read back from server.Port afterwards, so the
			// config must be written only after Start.
			server = new SqlServerStandIn.TdsServer(0, Path.Combine(folder, "torretra.db"));
			server.Start();
			ConfigFile = Path.Combine(folder, "Torretra.MWS.config");
			string source = "127.0.0.1," + server.Port;
			File.WriteAllText(ConfigFile, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Torretra.MWS.config")).Replace("127.0.0.1,14330", source));
			Global = Global.GetInstance();
			Global.Start(ConfigFile);
		}

		public string ConfigFile { get; }

		public Global Global { get; }

		public DataManager DataManager
		{
			get { return Global.DataManager; }
		}

		public void Dispose()
		{
			server.Stop();
			try
			{
				// If a file in the folder is still held open, the folder is left behind instead of
				// failing the run.
				Directory.Delete(folder, true);
			}
			catch (IOException)
			{
			}
		}
	}

	[CollectionDefinition("Backend")]
	public sealed class BackendCollection : ICollectionFixture<BackendFixture>
	{
	}
}
