namespace Torretra.MWS.Common.RelationalModel.Interfaces
{
	/// <summary>
	/// A pair of attributes joining a parent's attribute (1) to its related class's attribute (2).
	/// </summary>
	public class RelationAttribute
	{
		private readonly string classAttributeName1;
		private readonly string classAttributeName2;

		public RelationAttribute(string classAttributeName1, string classAttributeName2)
		{
			this.classAttributeName1 = classAttributeName1;
			this.classAttributeName2 = classAttributeName2;
		}

		public string ClassAttributeName1
		{
			get { return classAttributeName1; }
		}

		public string ClassAttributeName2
		{
			get { return classAttributeName2; }
		}
	}
}
