using System;
using System.Collections.Generic;
using DataProviders;
using DataProviders.Oracle10g;
using SPEC.Util.DataProviders;
using Xunit;

// The tests share one database; they run one at a time so that no transaction waits on another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataProviders.Oracle10g.Tests
{
	/// <summary>The adapter as the program opens it, on the server that stubs/mariadb.sh starts.</summary>
	static class Db
	{
		public static readonly string Connection = Environment.GetEnvironmentVariable("ORACLE10G_CONNECTION")
			?? "Data Source=127.0.0.1:13306/oracle10g;User Id=oracle10g;Password=oracle10g";

		public static readonly IDataAdapter Adapter = Oracle10gWrapper.Create(Connection);

		/// <summary>Runs body in a new context, then closes it (which commits).</summary>
		public static void Run(Action<IDataAdapter, IDataContext> body)
		{
			IDataContext cntx = Adapter.CreateContext();
			try
			{
				body(Adapter, cntx);
			}
			finally
			{
				cntx.Close();
			}
		}

		public static Dictionary<string, object> Where(string field, object value)
		{
			return new Dictionary<string, object> { { field, value } };
		}
	}
}
