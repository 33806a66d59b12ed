using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;

namespace Torretra.Helpers.Data
{
	/// <summary>
	/// A data service that runs the stored procedure it is named after and reads its XML result
	/// (one document, in the rows of the first column, as FOR XML gives it) into a DataSet.
	/// </summary>
	public abstract class AbstractProcedureXMLDataService : AbstractProcedureDataService
	{
		protected AbstractProcedureXMLDataService(string spName)
			: base(spName)
		{
		}

		public override DataSet GetDataSet(SqlParameter[] param)
		{
			StringBuilder xml = new StringBuilder();
			// FOR XML can hand one document back split over several rows, so the rows are joined
			// in order before the text is parsed.
			foreach (DataRow row in base.GetDataSet(param).Tables[0].Rows)
				xml.Append(row[0]);
			DataSet ds = new DataSet();
			// No rows, or only empty ones, give an empty DataSet rather than a parse error.
			if (xml.Length > 0)
				ds.ReadXml(new StringReader(xml.ToString()));
			return ds;
		}
	}
}
