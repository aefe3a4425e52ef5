// Stand-in for Oracle.DataAccess.Client.OracleDataAdapter and OracleCommandBuilder over
// MySqlConnector's own: Fill, FillSchema and Update of a DataTable.
using System;
using System.Data;
using MySqlConnector;

namespace Oracle.DataAccess.Client
{
	public sealed class OracleDataAdapter : IDisposable
	{
		internal readonly MySqlDataAdapter Inner;

		public OracleDataAdapter(OracleCommand selectCommand)
		{
			// The command is built once here, so later changes to its text or parameters don't
			// reach Fill, unlike in ODP.NET.
			Inner = new MySqlDataAdapter(selectCommand.Build());
		}

		public int Fill(DataTable dataTable)
		{
			return OracleException.Run(() => Inner.Fill(dataTable), null);
		}

		public DataTable FillSchema(DataTable dataTable, SchemaType schemaType)
		{
			return OracleException.Run(() => Inner.FillSchema(dataTable, schemaType), null);
		}

		public int Update(DataTable dataTable)
		{
			return OracleException.Run(() => Inner.Update(dataTable), null);
		}

		public void Dispose()
		{
			Inner.Dispose();
		}
	}

	public sealed class OracleCommandBuilder : IDisposable
	{
		private readonly MySqlCommandBuilder inner;

		public OracleCommandBuilder(OracleDataAdapter adapter)
		{
			inner = new MySqlCommandBuilder(adapter.Inner);
		}

		public void Dispose()
		{
			inner.Dispose();
		}
	}
}
