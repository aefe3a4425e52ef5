// Stand-in for Oracle.DataAccess.Client.OracleCommand and its parameters: a stored procedure runs as
// the server's CALL with its parameters in the order given (the RefCursor output is left out: the
// procedure's own result set is what ExecuteReader reads); a text command keeps its SQL, its :name
// placeholders becoming the client's @name. Every command runs in its connection's open transaction.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace Oracle.DataAccess.Client
{
	public enum OracleDbType
	{
		Blob = 1,
		Char,
		Date,
		Decimal,
		Int16,
		Int32,
		Int64,
		RefCursor,
		TimeStamp,
		Varchar2
	}

	public sealed class OracleCommand : IDisposable
	{
		private readonly OracleConnection connection;
		private MySqlCommand inner;

		internal OracleCommand(OracleConnection connection)
		{
			this.connection = connection;
			CommandType = CommandType.Text;
			Parameters = new OracleParameterCollection();
		}

		public string CommandText { get; set; }
		public CommandType CommandType { get; set; }
		public OracleTransaction Transaction { get; set; }
		public OracleParameterCollection Parameters { get; private set; }
		/// <summary>
		/// Both fetch sizes are only stored here and nothing reads them, whereas ODP.NET uses them
		/// to size LOB and LONG fetches.
		/// </summary>
		public int InitialLOBFetchSize { get; set; }
		public int InitialLONGFetchSize { get; set; }

		private string Procedure
		{
			get { return CommandType == CommandType.StoredProcedure ? CommandText : null; }
		}

		public OracleParameter CreateParameter()
		{
			return new OracleParameter();
		}

		/// <summary>The client prepares each command as it runs it.</summary>
		public void Prepare()
		{
		}

		public int ExecuteNonQuery()
		{
			return OracleException.Run(() => Build().ExecuteNonQuery(), Procedure);
		}

		/// <summary>Numbers come back as decimal, as Oracle's NUMBER does.</summary>
		public object ExecuteScalar()
		{
			object value = OracleException.Run(() => Build().ExecuteScalar(), Procedure);
			TypeCode code = Convert.GetTypeCode(value);
			return code >= TypeCode.SByte && code <= TypeCode.Double ? Convert.ToDecimal(value) : value;
		}

		public OracleDataReader ExecuteReader()
		{
			return new OracleDataReader(OracleException.Run(() => Build().ExecuteReader(), Procedure));
		}

		internal MySqlCommand Build()
		{
			if (inner != null)
				inner.Dispose();
			inner = new MySqlCommand { Connection = connection.Inner, Transaction = connection.Active == null ? null : connection.Active.Inner };
			if (CommandType == CommandType.StoredProcedure)
			{
				var names = new List<string>();
				foreach (OracleParameter parameter in Parameters)
				{
					if (parameter.OracleDbType == OracleDbType.RefCursor)
						continue;
					string name = "@p" + names.Count;
					names.Add(name);
					// Every parameter goes in as an input value whatever its Direction, and its
					// Value is never filled in after the call, unlike ODP.NET, which sets output
					// parameter values when the command runs.
					inner.Parameters.AddWithValue(name, parameter.ClientValue());
				}
				inner.CommandText = "CALL " + CommandText + "(" + string.Join(", ", names) + ")";
			}
			else
			{
				inner.CommandText = Regex.Replace(CommandText, @"'[^']*'|:(\w+)",
					match => match.Groups[1].Success ? "@" + match.Groups[1].Value : match.Value);
				foreach (OracleParameter parameter in Parameters)
					inner.Parameters.AddWithValue("@" + parameter.ParameterName, parameter.ClientValue());
			}
			return inner;
		}

		public void Dispose()
		{
			if (inner != null)
				inner.Dispose();
		}
	}

	public sealed class OracleParameter : IDisposable
	{
		public OracleParameter()
		{
			Direction = ParameterDirection.Input;
		}

		public OracleParameter(string parameterName, OracleDbType type, object value, ParameterDirection direction)
		{
			ParameterName = parameterName;
			OracleDbType = type;
			Value = value;
			Direction = direction;
		}

		public string ParameterName { get; set; }
		public OracleDbType OracleDbType { get; set; }
		public object Value { get; set; }
		public ParameterDirection Direction { get; set; }

		/// <summary>The value as its OracleDbType says; null goes as a database null.</summary>
		internal object ClientValue()
		{
			if (Value == null || Value is DBNull)
				return DBNull.Value;
			switch (OracleDbType)
			{
				case OracleDbType.Int16:
				case OracleDbType.Int32:
				case OracleDbType.Int64:
					return Convert.ToInt64(Value);
				case OracleDbType.Char:
				case OracleDbType.Varchar2:
					return Convert.ToString(Value, CultureInfo.InvariantCulture);
				case OracleDbType.Decimal:
					return Convert.ToDecimal(Value);
				default:
					return Value;
			}
		}

		public void Dispose()
		{
		}
	}

	public sealed class OracleParameterCollection : IEnumerable<OracleParameter>
	{
		private readonly List<OracleParameter> parameters = new List<OracleParameter>();

		public OracleParameter this[int index]
		{
			get { return parameters[index]; }
		}

		public OracleParameter this[string parameterName]
		{
			get { return parameters.Find(p => string.Equals(p.ParameterName, parameterName, StringComparison.OrdinalIgnoreCase)); }
		}

		public OracleParameter Add(OracleParameter parameter)
		{
			parameters.Add(parameter);
			return parameter;
		}

		public OracleParameter Add(string parameterName, object value)
		{
			return Add(new OracleParameter { ParameterName = parameterName, Value = value });
		}

		public void Clear()
		{
			parameters.Clear();
		}

		public IEnumerator<OracleParameter> GetEnumerator()
		{
			return parameters.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
