/*
 * Contract for the data layer that other server parts call: the shared view builder and logger,
 * plus overloads returning a table by name, optionally built from SQL, a DataTable type and a
 * named connection.
 */
using System;
using Torretra.Core.Logger;

namespace Torretra.MWS.Common.Interfaces
{
	/// <summary>
	/// The data layer as the other server parts see it.
	/// </summary>
	public interface IDataManager
	{
		IClientDataProvider ViewBuilder { get; }
		ILogger Log { get; }

		object GetGlobalDataTable(string TableName, string SQL, Type dataTableType);
		object GetGlobalDataTable(string TableName, string SQL);
		object GetGlobalDataTable(string TableName);

		object GetDataTable(string TableName, string SQL, Type dataTableType, string connectionName);
		object GetDataTable(string TableName, string SQL, Type dataTableType);
		object GetDataTable(string TableName, string SQL);
		object GetDataTable(string TableName);
	}
}
