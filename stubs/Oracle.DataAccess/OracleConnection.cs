// Stand-in for Oracle.DataAccess.Client.OracleConnection and OracleTransaction: no Oracle client runs
// here, so the connection is MySqlConnector's to the MariaDB server in its Oracle mode.
using System;
using System.Data;
using System.Data.Common;
using MySqlConnector;

namespace Oracle.DataAccess.Client
{
	public sealed class OracleConnection : IDisposable
	{
		internal readonly MySqlConnection Inner;
		internal OracleTransaction Active;

		/// <summary>Takes the Oracle form "Data Source=host:port/database;User Id=...;Password=...".</summary>
		public OracleConnection(string connectionString)
		{
			var oracle = new DbConnectionStringBuilder { ConnectionString = connectionString };
			var client = new MySqlConnectionStringBuilder();
			foreach (string key in oracle.Keys)
			{
				string value = Convert.ToString(oracle[key]);
				if (!string.Equals(key, "Data Source", StringComparison.OrdinalIgnoreCase))
				{
					client[key] = value;
					continue;
				}
				// Only the host:port/database form is read; a TNS alias, which ODP.NET accepts,
				// would become the server name here.
				string[] hostAndDatabase = value.Split('/');
				string[] hostAndPort = hostAndDatabase[0].Split(':');
				client.Server = hostAndPort[0];
				if (hostAndPort.Length > 1)
					client.Port = uint.Parse(hostAndPort[1]);
				if (hostAndDatabase.Length > 1)
					client.Database = hostAndDatabase[1];
			}
			Inner = new MySqlConnection(client.ConnectionString);
		}

		public ConnectionState State
		{
			get { return Inner.State; }
		}

		public void Open()
		{
			OracleException.Run(() => { Inner.Open(); return 0; }, null);
		}

		public OracleTransaction BeginTransaction()
		{
			Active = new OracleTransaction(this, OracleException.Run(() => Inner.BeginTransaction(), null));
			return Active;
		}

		public OracleCommand CreateCommand()
		{
			return new OracleCommand(this);
		}

		public void Close()
		{
			Inner.Close();
		}

		public void Dispose()
		{
			Inner.Dispose();
		}
	}

	public sealed class OracleTransaction : IDisposable
	{
		private readonly OracleConnection connection;
		internal readonly MySqlTransaction Inner;

		internal OracleTransaction(OracleConnection connection, MySqlTransaction inner)
		{
			this.connection = connection;
			Inner = inner;
		}

		public void Commit()
		{
			OracleException.Run(() => { Inner.Commit(); return 0; }, null);
			connection.Active = null;
		}

		public void Dispose()
		{
			Inner.Dispose();
			if (connection.Active == this)
				connection.Active = null;
		}
	}
}
