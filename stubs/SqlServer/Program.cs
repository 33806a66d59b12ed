// Part of the SQL Server stand-in (not the real server): dotnet run --project stubs/SqlServer -- <port> <sqlite file>
using System;
using System.Globalization;
using System.Threading;

namespace SqlServerStandIn
{
	/// <summary>Starts the stand-in on 127.0.0.1 and serves until the process is killed.</summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			int port;
			if (args.Length < 2 || !int.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out port) || port < 0 || port > 65535)
			{
				Console.Error.WriteLine("usage: SqlServerStandIn <port, 0 for any free port> <sqlite file>");
				return 2;
			}
			TdsServer server = new TdsServer(port, args[1]);
			server.Start();
			Console.WriteLine("Listening on 127.0.0.1:" + server.Port.ToString(CultureInfo.InvariantCulture));
			Console.Out.Flush();
			new ManualResetEvent(false).WaitOne();
			return 0;
		}
	}
}
