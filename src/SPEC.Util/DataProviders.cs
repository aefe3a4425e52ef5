using System;

namespace SPEC.Util.DataProviders
{
	/// <summary>A unit of work against a data provider, given by its adapter's CreateContext.</summary>
	public interface IDataContext
	{
		global::DataProviders.IDataAdapter Db { get; }
		bool Close();
		bool TestConnection();
	}

	/// <summary>
	/// A condition of GetElements and the other generic calls: "Operator Field Condition Value", as in
	/// "AND MINUTES(FECHA) >= 600" or "OR BITAND(TIPO, 4) = 4".
	/// </summary>
	public class InfoCondition
	{
		public string Operator { get; set; }
		public string Field { get; set; }
		public string Condition { get; set; }
		public object Value { get; set; }

		/// <summary>The comma-separated arguments inside the parentheses of a field such as BITAND(TIPO, 4).</summary>
		public static string[] GetParams(string field)
		{
			int start = field.IndexOf('(') + 1;
			string args = field.Substring(start, field.LastIndexOf(')') - start);
			return Array.ConvertAll(args.Split(','), arg => arg.Trim());
		}
	}
}
