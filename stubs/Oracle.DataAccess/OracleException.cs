// Stand-in for Oracle.DataAccess.Client.OracleException and OracleError: the client's failures
// surface as an OracleException whose Errors hold one OracleError.
using System;
using System.Collections;
using MySqlConnector;

namespace Oracle.DataAccess.Client
{
	public sealed class OracleException : Exception
	{
		private OracleException(MySqlException inner, string procedure)
			: base(inner.Message, inner)
		{
			// Number holds the MariaDB error code, not the ORA- number that ODP.NET reports.
			Errors = new ArrayList { new OracleError(inner.Number, inner.Message, procedure, inner.Source) };
		}

		public ArrayList Errors { get; private set; }

		internal static T Run<T>(Func<T> action, string procedure)
		{
			try
			{
				return action();
			}
			catch (MySqlException ex)
			{
				throw new OracleException(ex, procedure);
			}
		}
	}

	public sealed class OracleError
	{
		internal OracleError(int number, string message, string procedure, string source)
		{
			Number = number;
			Message = message;
			Procedure = procedure;
			Source = source;
		}

		public int Number { get; private set; }
		public string Message { get; private set; }
		public string Procedure { get; private set; }
		public string Source { get; private set; }
	}
}
