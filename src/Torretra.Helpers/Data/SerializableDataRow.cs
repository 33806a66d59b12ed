using System;
using System.Data;

namespace Torretra.Helpers.Data
{
	/// <summary>
	/// Makes a DataRow that can travel on its own.
	/// </summary>
	public static class SerializableDataRow
	{
		public static DataRow MakeSerializable(DataRow row)
		{
			throw new NotImplementedException("Folder tree (J15)");
		}
	}
}
