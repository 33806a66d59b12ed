/*
 * Creates objects by reflection through the overridable GetNetObjectFromType and caches each one
 * under a text key from DefineHashKey. Types come directly, or by name from an assembly already
 * loaded in the domain, or else from Assembly.Load.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Text;

namespace Torretra.Helpers.Reflection
{
	/// <summary>
	/// Creates objects by reflection and keeps each one under a key made from its type and arguments.
	/// </summary>
	public abstract class BaseNetFactory
	{
		private readonly Hashtable m_Cache = new Hashtable();

		#region Cached objects
		public object GetNetObjectCashed(string assemblyName, string typeName, params object[] args)
		{
			// GetType with throwOnError true throws when the type name is not found.
			return GetNetObjectCashed(LoadAssembly(assemblyName).GetType(typeName, true), args);
		}

		public object GetNetObjectCashed(Type type, params object[] args)
		{
			string key = DefineHashKey(type, args);
			lock (m_Cache)
			{
				object obj = m_Cache[key];
				// Creation happens inside the lock, so concurrent requests for one key get the
				// same object.
				if (obj == null)
				{
					obj = GetNetObjectFromType(type, true, args);
					m_Cache[key] = obj;
				}
				return obj;
			}
		}

		private static Assembly LoadAssembly(string assemblyName)
		{
			foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				if (assembly.GetName().Name == assemblyName)
					return assembly;
			}
			return Assembly.Load(assemblyName);
		}
		#endregion

		#region Overridables
		protected virtual object GetNetObjectFromType(Type usertype, bool isCashedObject, object[] args)
		{
			return Activator.CreateInstance(usertype, args);
		}

		protected virtual string DefineHashKey(Type usertype, object[] args)
		{
			StringBuilder key = new StringBuilder(usertype.FullName);
			if (args != null)
			{
				foreach (object arg in args)
				{
					key.Append('|');
					// Arrays contribute their items, so equal contents give equal keys; e.g. type
					// T with arguments 5 and {1,2} gives "T|5|1,2,".
					if (arg is Array)
					{
						foreach (object item in (Array)arg)
							key.Append(item).Append(',');
					}
					else
						key.Append(arg);
				}
			}
			return key.ToString();
		}
		#endregion
	}
}
