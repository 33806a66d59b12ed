// Part of the SQL Server stand-in (not the real server): accepts SqlClient connections on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
	/// <summary>A TDS listener on 127.0.0.1; each client connection gets its own thread, TdsSession and Engine.</summary>
	public sealed class TdsServer : IDisposable
	{
		private readonly int requestedPort;
		private readonly string sqliteFile;
		private readonly Dictionary<TdsSession, Thread> sessions = new Dictionary<TdsSession, Thread>();
		private TcpListener listener;
		private Thread acceptThread;
		private volatile bool stopping;
		private int lastSpid = 50;

		/// <summary>port 0 picks a free port; read it back from Port after Start().</summary>
		public TdsServer(int port, string sqliteFile)
		{
			requestedPort = port;
			this.sqliteFile = sqliteFile;
		}

		public int Port { get; private set; }

		public void Start()
		{
			if (listener != null)
			{
				throw new InvalidOperationException("The server is already started.");
			}
			stopping = false;
			listener = new TcpListener(IPAddress.Loopback, requestedPort);
			listener.Start();
			Port = ((IPEndPoint)listener.LocalEndpoint).Port;
			acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "TDS stand-in accept" };
			acceptThread.Start();
		}

		private void AcceptLoop()
		{
			while (!stopping)
			{
				TcpClient client;
				try
				{
					client = listener.AcceptTcpClient();
				}
				catch (Exception)
				{
					if (stopping)
					{
						break;
					}
					continue;
				}
				int spid = Interlocked.Increment(ref lastSpid);
				if (spid > 30000)
				{
					lastSpid = 50;
				}
				TdsSession session = new TdsSession(client, sqliteFile, spid);
				Thread thread = new Thread(() => Serve(session)) { IsBackground = true, Name = "TDS stand-in session " + spid };
				lock (sessions)
				{
					if (stopping)
					{
						session.Close();
						break;
					}
					sessions.Add(session, thread);
				}
				thread.Start();
			}
		}

		private void Serve(TdsSession session)
		{
			try
			{
				session.Run();
			}
			catch (Exception error)
			{
				Console.Error.WriteLine("SQL Server stand-in: session ended: " + error);
			}
			finally
			{
				lock (sessions)
				{
					sessions.Remove(session);
				}
			}
		}

		/// <summary>Stops listening, closes every client connection and waits (a few seconds at most) for their sessions to end.</summary>
		public void Stop()
		{
			if (listener == null)
			{
				return;
			}
			stopping = true;
			listener.Stop();
			acceptThread.Join(2000);
			List<Thread> threads;
			lock (sessions)
			{
				foreach (TdsSession session in sessions.Keys)
				{
					session.Close();
				}
				threads = new List<Thread>(sessions.Values);
			}
			foreach (Thread thread in threads)
			{
				thread.Join(5000);
			}
			listener = null;
		}

		public void Dispose()
		{
			Stop();
		}
	}
}
