// Stand-in for the MWS application server (the host of the data layer): its class model.
using System;
using System.Collections.Generic;
using Torretra.MWS.Common.RelationalModel.Interfaces;

namespace Torretra.MWS.Server.Core
{
	/// <summary>
	/// The class model, filled in code by its caller.
	/// </summary>
	public class Model : IModel
	{
		private readonly List<ClassView> classes = new List<ClassView>();

		public void AddClass(ClassView classView)
		{
			lock (classes)
			{
				classes.Add(classView);
			}
		}

		public string[] GetClassNamesForTable(string table)
		{
			lock (classes)
			{
				return classes.FindAll(c => string.Equals(c.TableName, table, StringComparison.OrdinalIgnoreCase)).ConvertAll(c => c.Name).ToArray();
			}
		}

		public IClassView GetClass(string className)
		{
			lock (classes)
			{
				return classes.Find(c => c.Name == className);
			}
		}
	}
}
