using System;
using System.Collections;

namespace Torretra.Core.Services
{
	/// <summary>
	/// Keeps one instance of each service type, created on first request.
	/// </summary>
	public class ServiceManager
	{
		private static readonly ServiceManager services = new ServiceManager();
		private readonly Hashtable instances = new Hashtable();

		public static ServiceManager Services
		{
			get { return services; }
		}

		public object GetService(Type serviceType)
		{
			lock (instances)
			{
				object service = instances[serviceType];
				if (service == null)
				{
					service = Activator.CreateInstance(serviceType);
					instances[serviceType] = service;
				}
				return service;
			}
		}
	}
}
