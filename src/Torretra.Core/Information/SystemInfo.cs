using System;
using Torretra.Core.Configuration;

namespace Torretra.Core.Information
{
	/// <summary>
	/// What is installed and defined on this server, read from the configuration's appSettings:
	/// "CosInstalled" and "HosInstalled" ("true"/"false", false when missing), and "Configurations",
	/// a comma-separated list of the defined configurations.
	/// </summary>
	public class SystemInfo
	{
		private static readonly SystemInfo currentInfo = new SystemInfo();

		private SystemInfo()
		{
		}

		public static SystemInfo CurrentInfo
		{
			get { return currentInfo; }
		}

		public bool CosInstalled
		{
			get { return IsTrue("CosInstalled"); }
		}

		public bool HosInstalled
		{
			get { return IsTrue("HosInstalled"); }
		}

		public bool IsConfigurationDefined(string configurationName)
		{
			object list = ConfigTree.AppSetting("Configurations");
			if (list == null)
			{
				return false;
			}
			foreach (string name in list.ToString().Split(','))
			{
				if (name.Trim() == configurationName)
				{
					return true;
				}
			}
			return false;
		}

		private static bool IsTrue(string key)
		{
			bool value;
			object setting = ConfigTree.AppSetting(key);
			return setting != null && bool.TryParse(setting.ToString(), out value) && value;
		}
	}
}
