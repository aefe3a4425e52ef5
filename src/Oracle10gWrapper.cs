/*
 * Implements an IDataAdapter over Oracle through ODP.NET for clock punches, daily summaries,
 * access punches, comments, presence bitmaps, configuration elements and generic table rows. Open
 * and Create open a test connection, keep the cleaned connection string, and let CreateContext
 * hand out contexts built from it. Most data methods cast their IDataContext to Oracle10gContext,
 * check it with OkContext, and run commands on its connection and transaction. Most calls go to
 * stored procedures whose parameters CreaParametrosSQL builds positionally, with an output ref
 * cursor appended when rows come back; DisposeParameters releases them afterwards. Readers turn
 * NULL columns into sentinels (-1, null, DateTime.MinValue), writers turn those sentinels back
 * into DBNull, and the generic GetElements, SaveElement and DeleteElements build SQL text from
 * table names and condition dictionaries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using Oracle.DataAccess.Client;
using Oracle.DataAccess.Types;
using SPEC.Util;
using SPEC.Util.DataProviders;
using SPEC.Util.IO;
using SPEC.Util.Log;
using core;
using core.Events;

namespace DataProviders.Oracle10g
{
	public partial class Oracle10gWrapper : IDataAdapter
	{
		/// <summary>
		/// Lower bound applied by NormalizeDate: any earlier date, DateTime.MinValue included, is
		/// sent as 1 January 1753.
		/// </summary>
		private static readonly DateTime DateMin = new DateTime(1753, 1, 1);
		/// <summary>
		/// Single-space separator used when concatenating fragments of the SQL text built in
		/// SetConditions, GetINids, GetElements and DeleteElements.
		/// </summary>
		private const string esp = " ";
		/// <summary>
		/// Connection string with any memcachedName entry already removed by intOpen; every context
		/// created by CreateContext is built from it.
		/// </summary>
		private string connString;
		/// <summary>
		/// Static, so it is shared by every wrapper in the process and holds whatever value the
		/// most recent intOpen call parsed.
		/// </summary>
		private static string memcacheInstanceName;

		/// <summary>
		/// Private so instances come only from Open or Create, which set connString after a test
		/// connection succeeds.
		/// </summary>
		private Oracle10gWrapper()
		{
		}

		/// <summary>
		/// Each call builds a new context from the stored connection string; that context supplies
		/// the connection and transaction the data methods use.
		/// </summary>
		public IDataContext CreateContext()
		{
			return Oracle10gContext.CreateContext(this, this.connString);
		}

		/// <summary>
		/// The wrapper holds no connection between calls, so there is nothing to release here.
		/// </summary>
		public bool Close()
		{
			return true;
		}

		/// <summary>
		/// Removes an optional memcachedName=value entry from the connection string (by ref, so the
		/// caller keeps the cleaned string), stores the value in memcacheInstanceName and opens a
		/// connection. Example: "Data Source=X;memcachedName=c1;User Id=u" stores "c1" and leaves
		/// "Data Source=X;User Id=u". Any exception while opening is logged and null is returned
		/// instead of throwing.
		/// </summary>
		private static OracleConnection intOpen(ref string dbFile)
		{
			string cachedPar = "memcachedName=";
			int pos = dbFile.IndexOf(cachedPar);
			if (pos >= 0)
			{
				const int initpos = 1;
				int start = pos + cachedPar.Length;
				// When a terminating semicolon is found, the removed entry includes it, so the two
				// neighbouring settings stay separated by exactly one semicolon.
				int stop = dbFile.IndexOf(";", start + initpos);
				string connParam;

				if (stop > 0)
				{
					connParam = dbFile.Substring(pos, stop - pos + 1);
					memcacheInstanceName = dbFile.Substring(start, stop - start);
				}
				else
				{
					// Without a terminating semicolon the value runs to the end of the string, and
					// everything from the key onwards is removed.
					memcacheInstanceName = dbFile.Substring(start);
					connParam = dbFile.Substring(pos);
				}

				if (!string.IsNullOrEmpty(connParam))
				{
					// Replace removes every occurrence of the exact entry text.
					dbFile = dbFile.Replace(connParam, "");
				}
			}

			OracleConnection ora_connection;
			try
			{
				ora_connection = new OracleConnection(dbFile);
				ora_connection.Open();
				// A connection that opens without throwing but does not report the Open state
				// still counts as a failure.
				if (ora_connection.State != ConnectionState.Open) {
					return null;
				}
			}
			catch (OracleException ex)
			{
				LoggerError(ex);
				return null;
			}
			catch (Exception ex)
			{
				LoggerError(ex);
				return null;
			}
			return ora_connection;
		}

		/// <summary>
		/// Opens a test connection and counts rows in AppData; a count of zero sets bTryToCreate
		/// and returns null so the caller can decide to build the schema. A connection that cannot
		/// open returns null with bTryToCreate false. Exceptions from the count query are rethrown
		/// after the connection is closed. On success the connection is closed and only the cleaned
		/// connection string is kept.
		/// </summary>
		public static IDataAdapter Open(string dbFile, out bool bTryToCreate)
		{
			bTryToCreate = false;
			if (XTime.Instance._(53) >= 0)
				return null;

			OracleConnection ora_connection = intOpen(ref dbFile);
			if (ora_connection == null)
				return null;
			try
			{
				using (OracleCommand ora_cmd = ora_connection.CreateCommand())
				{
					ora_cmd.CommandText = "SELECT COUNT(IDTYPE) FROM AppData";
					using (OracleDataReader reader = ora_cmd.ExecuteReader())
					{
						reader.Read();
						// COUNT arrives as an Oracle NUMBER, read as decimal and narrowed to int.
						int nElems = (int)reader.GetDecimal(0);
						if (nElems == 0)
						{
							bTryToCreate = true;
							reader.Close();
							ora_connection.Close();
							return null;
						}
						else
							reader.Close();
					}
					DisposeParameters(ora_cmd.Parameters);
				}
			}
			catch
			{
				// Closes the test connection before rethrowing so a failed query does not leave it
				// open.
				ora_connection.Close();
				throw;
			}
			ora_connection.Close();
			Oracle10gWrapper db = new Oracle10gWrapper();
			db.connString = dbFile;
			return db;
		}

		/// <summary>
		/// Unlike Open, checks no table contents: any connection string that opens yields a
		/// wrapper.
		/// </summary>
		public static IDataAdapter Create(string dbFile)
		{
			OracleConnection ora_connection = intOpen(ref dbFile);
			if (ora_connection == null)
				return null;

			ora_connection.Close();
			Oracle10gWrapper db = new Oracle10gWrapper();
			db.connString = dbFile;
			return db;
		}

		/// <summary>
		/// Maps a punch row by position: 0 id, 1 timestamp, 2 person, 3 terminal, 4 reader, 5
		/// incidence, 6 origin, 7 type, 8 state, 9 card, 10 IP, 11 user. Columns 12 to 15
		/// (latitude, longitude, mobile id, CRC) are read only when the result has more than twelve
		/// columns, so procedures returning the shorter layout still map.
		/// </summary>
		private static InfoMarcaje DataToMarcaje(OracleDataReader reader)
		{
			InfoMarcaje t = new InfoMarcaje();
			t.IDMarcaje = (int)reader.GetDecimal(0);
			t.FechaHora = reader.GetDateTime(1);
			t.IDPersona = (int)reader.GetDecimal(2);
			// A NULL incidence becomes -1, the sentinel the save paths turn back into DBNull.
			t.NumeroIncidencia = reader.IsDBNull(5) ? -1 : (int)reader.GetDecimal(5);
			t.Origen = (OrigenMarcaje)(int)reader.GetDecimal(6);
			t.Tipo = (TipoMarcaje)(int)reader.GetDecimal(7);
			t.Estado = (EstadoMarcaje)(int)reader.GetDecimal(8);
			if (reader.IsDBNull(9))
				t.NumeroTarjeta = null;
			else
				t.NumeroTarjeta = reader.GetString(9);
			if (reader.IsDBNull(10))
				t.IP = null;
			else
				t.IP = reader.GetString(10);
			if (reader.IsDBNull(11))
				t.Usuario = null;
			else
				t.Usuario = reader.GetString(11);
			if (reader.FieldCount > 12)
			{
				// Missing coordinates become -1 and a missing CRC becomes 0.
				t.Lat = reader.IsDBNull(12) ? -1 : reader.GetDecimal(12);
				t.Long = reader.IsDBNull(13) ? -1 : reader.GetDecimal(13);
				t.MobileId = reader.IsDBNull(14) ? null : reader.GetString(14);
                t.Crc = reader.IsDBNull(15) ? (uint)0 : (uint)reader.GetDecimal(15);
			}
			// When terminal or reader is NULL the property keeps whatever the InfoMarcaje
			// constructor set.
			if (!reader.IsDBNull(3))
				t.IdTerminal = (int)reader.GetDecimal(3);
			if (!reader.IsDBNull(4))
				t.NumeroLector = (int)reader.GetDecimal(4);

			return t;
		}

		/// <summary>
		/// Widens the window to start at midnight of the day before fechaInicial and end two days
		/// after fechaFinal. Example: 10 March 08:30 to 12 March 18:00 queries 9 March 00:00 to 14
		/// March 18:00. A failed context gives an empty list; a database error is logged and the
		/// rows read before it are returned.
		/// </summary>
		public IEnumerable<InfoMarcaje> ObtenerMarcajes(IDataContext cntx, int idPersona, DateTime fechaInicial, DateTime fechaFinal)
		{
			long tickStart = TimeMonitor.Ticks;

			DateTime dtInicial = fechaInicial.Date.AddDays(-1);
			DateTime dtFinal = fechaFinal.AddDays(2);
			List<InfoMarcaje> marcajes = new List<InfoMarcaje>();
			Oracle10gContext context = cntx as Oracle10gContext;
			if (!OkContext(context))
				return new List<InfoMarcaje>();
			try
			{
				using (OracleCommand ora_cmd = context.Conexion.CreateCommand())
				{
					ora_cmd.Transaction = context.Transaccion;
					CreaParametrosSQL(ora_cmd,
						new[] { "paramIdPer", "paramFecha", "LastFecha" },
						new object[] { idPersona, NormalizeDate(dtInicial), NormalizeDate(dtFinal) },
						new[] { OracleDbType.Int32, OracleDbType.Date, OracleDbType.Date },
						true);

					ora_cmd.CommandType = CommandType.StoredProcedure;
					ora_cmd.CommandText = "ObtenerMarcajesXPersonaYFec_v2";
					using (OracleDataReader reader = ora_cmd.ExecuteReader())
					{
						// The fetch value grows with the widened span: in the example above the
						// span is 5 days 18 hours, so Days is 5 and 10 is passed.
						reader.SetFetchSize((dtFinal - dtInicial).Days * 2);
						while (reader.Read())
						{
							marcajes.Add(DataToMarcaje(reader));
						}
						reader.Close();
					}

					DisposeParameters(ora_cmd.Parameters);
				}
			}
			catch (Exception ex)
			{
				LoggerError(ex);
			}
			if (Logger.DebugEnabled)
				Logger.Debug("ObtenerMarcajes de {0} desde {1} hasta {2} ({3} elementos) en {4} ms.",
					idPersona, fechaInicial.ToShortDateString(), fechaFinal.ToShortDateString(),
					marcajes.Count, TimeMonitor.ToMilliseconds(TimeMonitor.Ticks - tickStart));
			return marcajes;
		}

		/// <summary>
		/// Logs the exception, with the message when one is given. For an OracleException it adds
		/// one line listing each OracleError's number, message, procedure and source back to back;
		/// an empty error collection adds nothing.
		/// </summary>
		internal static void LoggerError(Exception ex, string message = null)
		{
			if (string.IsNullOrEmpty(message))
			{
				Logger.Error(ex);
			}
			else
			{
				Logger.Error(message, ex);
			}
			if (ex is OracleException)
			{
				StringBuilder oracleErrors = new StringBuilder();
				OracleException oraex = ex as OracleException;
				if (oraex.Errors != null)
				{
					foreach (OracleError oe in oraex.Errors)
					{
						oracleErrors.AppendFormat(
							"Error Number: {0}; Message: {1}, Procedure: {2}, Source: {3}",
							oe.Number, oe.Message, oe.Procedure, oe.Source);
					}
				}

				if (oracleErrors.Length > 0)
				{
					Logger.Error("Oracle Errors: {0}", oracleErrors);
				}
			}
		}

		/// <summary>
		/// Returns null when the context check fails, when no row comes back, or after logging a
		/// database error.
		/// </summary>
		public InfoMarcaje ObtenerMarcaje(IDataContext cntx, int IdMarcaje)
		{
			long tickStart = TimeMonitor.Ticks;
			Oracle10gContext context = cntx as Oracle10gContext;
			if (!OkContext(context))
				return null;
			InfoMarcaje marcaje = null;
			try
			{
				using (OracleCommand ora_cmd = context.Conexion.CreateCommand())
				{
					ora_cmd.Transaction = context.Transaccion;
					CreaParametrosSQL(ora_cmd,
						new[] { "paramIDMAR", },
						new object[] { IdMarcaje, },
						new[] { OracleDbType.Int32, },
						true);

					ora_cmd.CommandText = "ObtenerMarcajeXIDMAR";
					ora_cmd.CommandType = CommandType.StoredProcedure;

					using (OracleDataReader reader = ora_cmd.ExecuteReader())
					{
						if (reader.Read())
						{
							marcaje = DataToMarcaje(reader);
						}

						reader.Close();
					}

					DisposeParameters(ora_cmd.Parameters);
				}
			}
			catch (Exception ex)
			{
				LoggerError(ex);
			}
			if (Logger.DebugEnabled)
				Logger.Debug("ObtenerMarcaje IDMAR {0} en {1} ms.",
					IdMarcaje, TimeMonitor.ToMilliseconds(TimeMonitor.Ticks - tickStart));
			return marcaje;
		}

		/// <summary>
		/// Inserts a punch through GuardaMarcaje and, when the procedure returns a row, overwrites
		/// mar.IDMarcaje with the id it reports, so the caller's object carries the stored id.
		/// ApplyABM relies on this when it attaches comments afterwards. A missing result row still
		/// counts as success; null input, a failed context or any exception give false.
		/// </summary>
		private static bool intGuardarMarcaje(Oracle10gContext context, InfoMarcaje mar)
		{
			if (mar == null)
				return false;
			try
			{
				if (!OkContext(context))
					return false;
				using (OracleCommand ora_cmd = context.Conexion.CreateCommand())
				{
					String lusuario = mar.Usuario;
					// Usuario is cut to its first 250 characters before binding.
					if ((!String.IsNullOrEmpty(lusuario)) && (lusuario.Length > 250))
					{
						lusuario = lusuario.Substring(0, 250);
					}
					ora_cmd.Transaction = context.Transaccion;
					// Order must match GuardaMarcaje's signature, because these commands leave
					// BindByName unset and ODP.NET binds by position. The -1 sentinels for
					// incidence, terminal and reader become DBNull, and a blank mobile id becomes
					// DBNull. ACCESO is 1 when bit 4 of the type value is set: type 5 gives 5 & 4
					// = 4, so 1; type 3 gives 0.
					CreaParametrosSQL(ora_cmd,
						new[] { "paramIDMAR", "paramIDPER", "paramIDINC", "paramIDTER", "paramIDLEC", "paramFECHA", "paramORIGEN", "paramTIPO", "paramESTADO", "paramTAR",
							"paramIP", "paramUSUARIO", "paramACCESO", "paramLAT", "paramLON", "paramMOBILEID", "paramCRC" },
						new object[] { mar.IDMarcaje, mar.IDPersona, mar.NumeroIncidencia != -1 ? (object)mar.NumeroIncidencia : DBNull.Value, mar.IdTerminal != -1 ? (object)mar.IdTerminal : DBNull.Value, mar.NumeroLector != -1 ? (object)mar.NumeroLector : DBNull.Value, 
							mar.FechaHora, mar.Origen, mar.Tipo, mar.Estado, mar.NumeroTarjeta ?? (object)DBNull.Value, mar.IP ?? (object)DBNull.Value, lusuario ?? (object)DBNull.Value, ((int)mar.Tipo & 4) == 4 ? 1 : 0,
							mar.Lat, mar.Long, string.IsNullOrWhiteSpace(mar.MobileId) ? (object)DBNull.Value : mar.MobileId, mar.Crc},
						new[] { OracleDbType.Int32, OracleDbType.Int32, OracleDbType.Int32, OracleDbType.Int32, OracleDbType.Int32, OracleDbType.TimeStamp, OracleDbType.Int32,
							OracleDbType.Int32, OracleDbType.Int32, OracleDbType.Varchar2, OracleDbType.Varchar2, OracleDbType.Varchar2, OracleDbType.Char,
							OracleDbType.Decimal, OracleDbType.Decimal, OracleDbType.Varchar2, OracleDbType.Int32 },
						true);


					ora_cmd.CommandText = "GuardaMarcaje";
					ora_cmd.CommandType = CommandType.StoredProcedure;
					using (OracleDataReader ora_reader = ora_cmd.ExecuteReader())
					{
						if (ora_reader.Read())
						{
							mar.IDMarcaje = (int)ora_reader.GetDecimal(0);
						}
						ora_reader.Close();
					}

					DisposeParameters(ora_cmd.Parameters);
				}

				return true;
			}
			catch (Exception ex)
			{
				LoggerError(ex, "Error en Oracle10gWrapper::intGuardarMarcaje");
				return false;
			}
		}
		/// <summary>
		/// Updates a punch through ModificaMarcaje with the same columns as the insert. Enums are
		/// sent as ints and FechaHora goes through NormalizeDate; no cursor is bound and nothing is
		/// read back. Only a null MobileId becomes DBNull, so an empty or whitespace one is sent as
		/// it is. Null input, a failed context or any exception give false.
		/// </summary>
		private static bool intModificaMarcaje(Oracle10gContext context, InfoMarcaje mar)
		{
			if (mar == null)
				return false;
			try
			{
				if (!OkContext(context))
					return false;

				using (OracleCommand ora_cmd = context.Conexion.CreateCommand())
				{
					ora_cmd.Transaction = context.Transaccion;
					string paramUsuario = mar.Usuario;
					if ((!String.IsNullOrEmpty(paramUsuario)) && (paramUsuario.Length > 250))
					{
						paramUsuario = paramUsuario.Substring(0, 250);
					}
					CreaParametrosSQL(ora_cmd,
						new[] { "IDMAR", "IDPER", "IDINC", "IDTER", "IDLEC", "FECHA", "ORIGEN", "TIPO", "ESTADO", "TAR", "IP", "USUARIO", "ACCESO", "LAT", "LON", "MOBILEID", "CRC" },
						new object[] { mar.IDMarcaje, mar.IDPersona, mar.NumeroIncidencia != -1 ? (object)mar.NumeroIncidencia : DBNull.Value, mar.IdTerminal != -1 ? (object)mar.IdTerminal : DBNull.Value, mar.NumeroLector != -1 ? (object)mar.NumeroLector : DBNull.Value, 
							NormalizeDate(mar.FechaHora), (int)mar.Origen, (int)mar.Tipo, (int)mar.Estado, mar.NumeroTarjeta ?? (object) DBNull.Value,
							mar.IP ?? (object) DBNull.Value, paramUsuario ?? (object) DBNull.Value, ((int)mar.Tipo & 4) == 4 ? 1 : 0,
							mar.Lat, mar.Long, mar.MobileId ?? (object) DBNull.Value, mar.Crc},
						new[] { OracleDbType.Int32, OracleDbType.Int32, OracleDbType.Int32, OracleDbType.Int32, OracleDbType.Int32, OracleDbType.TimeStamp, OracleDbType.Int32,
							OracleDbType.Int32, OracleDbType.Int32, OracleDbType.Varchar2, OracleDbType.Varchar2, OracleDbType.Varchar2, OracleDbType.Varchar2,
							OracleDbType.Decimal, OracleDbType.Decimal, OracleDbType.Varchar2, OracleDbType.Int32 });

					ora_cmd.CommandText = "ModificaMarcaje";
					ora_cmd.CommandType = CommandType.StoredProcedure;
					ora_cmd.ExecuteNonQuery();

					DisposeParameters(ora_cmd.Parameters);
				}
				return true;
			}
			catch (Exception ex)
			{
				LoggerError(ex, "Error en Oracle10gWrapper::intGuardarMarcaje");
				return false;
			}
		}

		/// <summary>
		/// Success requires the procedure to return a row whose first column is above zero; no row
		/// or a zero count gives false.
		/// </summary>
		private static bool intEliminaMarcaje(Oracle10gContext context, int IdMarcaje)
		{
			try
			{
				if (!OkContext(context))
					return false;
				bool ok = false;
				using (OracleCommand ora_cmd = context.Conexion.CreateCommand())
				{
					ora_cmd.Transaction = context.Transaccion;
					CreaParametrosSQL(ora_cmd,
						new[] { "paramIDMAR" },
						new object[] { IdMarcaje },
						new[] { OracleDbType.Int32 },
						true);

					ora_cmd.CommandText = "EliminarMarcaje";
					ora_cmd.CommandType = CommandType.StoredProcedure;
					using (OracleDataReader reader = ora_cmd.ExecuteReader())
					{
						if (reader.Read())
						{
							ok = reader.GetDecimal(0) > 0;
						}
						reader.Close();
					}

					DisposeParameters(ora_cmd.Parameters);
				}

				return ok;
			}
			catch (Exception ex)
			{
				LoggerError(ex, "Error en Oracle10gWrapper::intEliminaMarcaje");
				return false;
			}
		}

		/// <summary>
		/// Times and logs the insert; the flag returned is intGuardarMarcaje's.
		/// </summary>
		public bool GuardarMarcaje(IDataContext cntx, InfoMarcaje mar)
		{
			long tickStart = TimeMonitor.Ticks;
			bool ok = intGuardarMarcaje(cntx as Oracle10gContext, mar);
			if (Logger.DebugEnabled)
				Logger.Debug("GuardarMarcaje de {0} en {1} ms.",
					mar.IDPersona, TimeMonitor.ToMilliseconds(TimeMonitor.Ticks - tickStart));
			return ok;
		}

		/// <summary>
		/// Deletes a person's punches in a date range; Date2SQL sends DateTime.MinValue for either
		/// bound as NULL. Returns true once the procedure runs without an exception, false on a
		/// failed context or a logged error.
		/// </summary>
		private static bool intEliminarMarcajes(Oracle10gContext context, int idPersona, DateTime fromDate, DateTime toDate)
		{
			try
			{
				if (!OkContext(context))
					return false;
				bool eliminado = true;
				using (OracleCommand ora_cmd = context.Conexion.CreateCommand())
				{

					ora_cmd.Transaction = context.Transaccion;
					CreaParametrosSQL(ora_cmd,
						new[] { "paramIDPER", "FECHADESDE", "FECHAHASTA" },
						new object[] { idPersona, 
							Date2SQL(fromDate), 
							Date2SQL(toDate) },
						new[] { OracleDbType.Int32, OracleDbType.Date, OracleDbType.Date },
						true);
					ora_cmd.CommandText = "EliminarMarcajesXPersonaYfech2";
					ora_cmd.CommandType = CommandType.StoredProcedure;
					using (OracleDataReader reader = ora_cmd.ExecuteReader())
					{
						if (reader.Read())
						{
							int nReg = (int)reader.GetDecimal(0);
						}
						reader.Close();
					}

					DisposeParameters(ora_cmd.Parameters);
				}

				return eliminado;
			}
			catch (Exception ex)
			{
				LoggerError(ex, "Error en Oracle10gWrapper::intEliminarMarcajes");
				return false;
			}
		}

		/// <summary>
		/// Overload for procedures that return no rows: no output cursor parameter is appended.
		/// </summary>
		private static bool CreaParametrosSQL(OracleCommand cmd, string[] ParamNames,
											  object[] valores, OracleDbType[] dbTipos)
		{
			return CreaParametrosSQL(cmd, ParamNames, valores, dbTipos, false);
		}

		/// <summary>
		/// Adds one input parameter per entry of valores, taking name and type from the same index,
		/// so ParamNames and dbTipos must be at least as long and follow the procedure's parameter
		/// order. With retCursor an output RefCursor named RCT1 is appended last, and ExecuteReader
		/// reads rows from it. A failure is logged and false returned, but callers ignore the
		/// result.
		/// </summary>
		private static bool CreaParametrosSQL(OracleCommand cmd, string[] ParamNames,
		                                      object[] valores, OracleDbType[] dbTipos, bool retCursor)
		{
			try
			{
				for (int i = 0; i < valores.Length; i++)
				{
					OracleParameter param = cmd.CreateParameter();
					param.ParameterName = ParamNames[i];
					param.OracleDbType = dbTipos[i];
					param.Value = valores[i];
					cmd.Parameters.Add(param);
				}
				if (retCursor)
				{
					OracleParameter param = cmd.CreateParameter();
					param.ParameterName = "RCT1";
					param.OracleDbType = OracleDbType.RefCursor;
					param.Direction = ParameterDirection.Output;
					cmd.Parameters.Add(param);
				}
				return true;
			}
			catch (Exception ex)
			{
				LoggerError(ex);
				return false;
			}
		}

		/// <summary>
		/// Wrapper that times intEliminarMarcajes and returns its result.
		/// </summary>
		public bool EliminarMarcajes(IDataContext cntx, int idPersona, DateTime fromDate, DateTime toDate)
		{
			long tickStart = TimeMonitor.Ticks;
			bool ok = intEliminarMarcajes(cntx as Oracle10gContext, idPersona, fromDate, toDate);
			Logger.Debug("EliminarMarcajes de {0} en {1} ms.", idPersona, TimeMonitor.ToMilliseconds(TimeMonitor.Ticks - tickStart));
			return ok;
		}

		/// <summary>
		/// Same deletion as intEliminaMarcaje, written inline with timing. True only when the
		/// procedure's first column is above zero; a failed context or a logged exception gives
		/// false.
		/// </summary>
		public bool EliminarMarcaje(IDataContext cntx, int IdMarcaje)
		{
			long tickStart = TimeMonitor.Ticks;
			bool ok = false;

			try
			{
				Oracle10gContext context = cntx as Oracle10gContext;
				if (!OkContext(context))
					return false;
				using (OracleCommand ora_cmd = context.Conexion.CreateCommand())
				{
					ora_cmd.Transaction = context.Transaccion;

					CreaParametrosSQL(ora_cmd,
						new[] { "paramIDMAR" },
						new object[] { IdMarcaje },
						new[] { OracleDbType.Int32 },
						true);

					ora_cmd.CommandText = "EliminarMarcaje";
					ora_cmd.CommandType = CommandType.StoredProcedure;
					using (OracleDataReader reader = ora_cmd.ExecuteReader())
					{
						if (reader.Read())
						{
							ok = reader.GetDecimal(0) > 0;
						}
						reader.Close();
					}

					DisposeParameters(ora_cmd.Parameters);
				}
				if (Logger.DebugEnabled)
					Logger.Debug("EliminarMarcajes de {0} en {1} ms.", IdMarcaje, TimeMonitor.ToMilliseconds(TimeMonitor.Ticks - tickStart));

				return ok;
			}
			catch (Exception ex)
			{
				LoggerError(ex, "Error en Oracle10gWrapper::EliminarMarcaje");
				return ok;
			}
		}

		/// <summary>
		/// Builds an InfoDia by position: 0 person, 1 day, 2 working-day id, 3 total minutes, 4
		/// anomaly id, 5 binary values, 6 row id, 7 minFin. Three pairs of nullable counters follow
		/// (8–9, 10–11, 12–13), where NULL maps to null rather than to a sentinel.
		/// </summary>
		private static InfoDia CreateInfoDia(OracleDataReader reader)
		{
			int idpersona = (int)reader.GetDecimal(0);
			DateTime dia = reader.GetDateTime(1);

			return new InfoDia(idpersona, dia)
			            	{
			            		valores = reader.GetBlob(5),
			            		id = (int) reader.GetDecimal(6),
			            		idJornada = (int) reader.GetDecimal(2),
			            		TotalMinutos = (int) reader.GetDecimal(3),
			            		idAnomalia = (int) reader.GetDecimal(4),
			            		minFin = (int) reader.GetDecimal(7),
			            		arrastraTT = reader.IsDBNull(8) ? (uint?) null : (uint) reader.GetDecimal(8),
			            		diaInicioTT = reader.IsDBNull(9) ? (uint?) null : (uint) reader.GetDecimal(9),
			            		arrastraWA = reader.IsDBNull(10) ? (uint?) null : (uint) reader.GetDecimal(10),
			            		diaInicioWA = reader.IsDBNull(11) ? (uint?) null : (uint) reader.GetDecimal(11),
			            		arrastraWO = reader.IsDBNull(12) ? (uint?) null : (uint) reader.GetDecimal(12),
			            		diaInicioWO = reader.IsDBNull(13) ? (uint?) null : (uint) reader.GetDecimal(13)
			            	};
		}

		/// <summary>
		/// Starting a recovery needs no database work; FinRecuperacion does it at the end.
		/// </summary>
		public bool InicioRecuperacion(IDataContext cntx)
		{
			return true;
		}

		/// <summary>
		/// Ends a recovery by running ResetIDMARSEQ inside the context's transaction. A failed
		/// context or a logged exception gives false.
		/// </summary>
		public bool FinRecuperacion(IDataContext cntx)
		{
			try
			{
				Oracle10gContext context = cntx as Oracle10gContext;
				if (!OkContext(context))
					return false;
				using (OracleCommand ora_cmd = context.Conexion.CreateCommand())
				{
					ora_cmd.Transaction = context.Transaccion;
					ora_cmd.CommandType = CommandType.StoredProcedure;
					ora_cmd.CommandText = "ResetIDMARSEQ";
					ora_cmd.ExecuteNonQuery();

					DisposeParameters(ora_cmd.Parameters);
				}

				return true;
			}
			catch (Exception ex)
			{
				LoggerError(ex);
				return false;
			}
		}

		/// <summary>
		/// Deletes a person's daily records between two dates through a procedure that returns no
		/// rows, so no cursor is bound. DateTime.MinValue for either bound is sent as NULL.
		/// </summary>
		private static bool intEliminarDias(IDataContext cntx, int idPersona, DateTime fromDate, DateTime toDate)
		{
			try
			{
				Oracle10gContext context = cntx as Oracle10gContext;
				if (!OkContext(context))
					return false;
				using (OracleCommand ora_cmd = context.Conexion.CreateCommand())
				{
					CreaParametrosSQL(ora_cmd,
							new[] { "paramIDPER", "FECHAINI", "FECHAFIN" },
							new object[] { idPersona, Date2SQL(fromDate), Date2SQL(toDate) },
							new[] { OracleDbType.Int32, OracleDbType.Date, OracleDbType.Date });
					ora_cmd.Transaction = context.Transaccion;
					ora_cmd.CommandType = CommandType.StoredProcedure;
					ora_cmd.CommandText = "EliminarDiasxPersonaxFecha";
					ora_cmd.ExecuteNonQuery();

					DisposeParameters(ora_cmd.Parameters);
				}
				return true;
			}
			catch (Exception ex)
			{
				LoggerError(ex);
				return false;
			}
		}
		/// <summary>
		/// Public entry that forwards to intEliminarDias without timing or logging.
		/// </summary>
		public bool EliminarDias(IDataContext cntx, int idPersona, DateTime fromDate, DateTime toDate)
		{
			return intEliminarDias(cntx, idPersona, fromDate, toDate);
		}

		/// <summary>
		/// Dates pass through NormalizeDate. A failed context gives an empty list; a database error
		/// is logged and the rows read so far are returned.
		/// </summary>
		public IList<InfoDia> ObtenerDias(IDataContext cntx, int idPersona, DateTime fechaInicial,
										  DateTime fechaFinal)
		{
			long tickStart = TimeMonitor.Ticks;
			List<InfoDia> l = new List<InfoDia>();

			Oracle10gContext context = cntx as Oracle10gContext;
			if (!OkContext(context))
				return l;
			try
			{
				using (OracleCommand ora_cmd = context.Conexion.CreateCommand())
				{
					CreaParametrosSQL(ora_cmd,
						new[] { "paramIDPER", "FECHAINI", "FECHAFIN" },
						new object[] { idPersona, NormalizeDate(fechaInicial), NormalizeDate(fechaFinal) },
						new[] { OracleDbType.Int32, OracleDbType.TimeStamp, OracleDbType.TimeStamp },
						true);
					ora_cmd.Transaction = context.Transaccion;
					ora_cmd.CommandType = CommandType.StoredProcedure;
					ora_cmd.CommandText = "ObtenerDiasxPersonaxFecha_v2";
					// -1 makes ODP.NET fetch entire LOB and LONG values with each row, so the
					// binary values column arrives complete.
					ora_cmd.InitialLOBFetchSize = -1;
					ora_cmd.InitialLONGFetchSize = -1;
					using (OracleDataReader reader = ora_cmd.ExecuteReader())
					{
						// The fetch value is the whole number of days in the range; a range
						// shorter than a day passes 0.
						reader.SetFetchSize((fechaFinal - fechaInicial).Days);
						while (reader.Read())
						{
							l.Add(CreateInfoDia(reader));
						}
						reader.Close();
					}

					DisposeParameters(ora_cmd.Parameters);
				}
			}
			catch (Exception ex)
			{
				LoggerError(ex);
			}
			if (Logger.DebugEnabled)
				Logger.Debug("ObtenerDias de {0} desde {1} hasta {2} ({3} elementos) en {4} ms.",
					idPersona, fechaInicial.ToShortDateString(), fechaFinal.ToShortDateString(),
					l.Count, TimeMonitor.ToMilliseconds(TimeMonitor.Ticks - tickStart));
			return l;
		}

		/// <summary>
		/// Saves each day through GuardarDia_v2 with a fresh command per day. Parameters are
		/// created with null placeholders and then overwritten by index in intGuardarDia, so
		/// ParamNames2, paramTipos2 and those assignments must stay in the same order. A failing
		/// day makes the result false but the loop carries on; an empty list returns true.
		/// </summary>
		public bool GuardarDias(IDataContext cntx, IList<InfoDia> IDs)
		{
			long tickStart = TimeMonitor.Ticks;
			Oracle10gContext context = cntx as Oracle10gContext;
			if (!OkContext(context))
				return false;

			string[] ParamNames2 = new[]
			                       	{
			                       		"@IDPER", "@FECHA", "@IDJOR", "@TM", "@IDANO",
			                       		"@VALORES", "@MINFIN", "@DragTT", "@DaysTT", "@DragWA", "@DaysWA", "@DragWO",
			                       		"@DaysWO"
			                       	};
			// All nulls: only the length matters, giving CreaParametrosSQL one placeholder per
			// name.
			object[] paramValores2 = new object[ParamNames2.Length];
			var paramTipos2 = new[]
			                  	{
			                  		OracleDbType.Int32, OracleDbType.Date, OracleDbType.Int32,
			                  		OracleDbType.Int32, OracleDbType.Int32, OracleDbType.Blob, OracleDbType.Int32,
			                  		OracleDbType.Int32, OracleDbType.Int32, OracleDbType.Int32, OracleDbType.Int32,
			                  		OracleDbType.Int32, OracleDbType.Int32
			                  	};

			bool ok = true;
			foreach (InfoDia id in IDs)
			{
				using (OracleCommand ora_cmd = context.Conexion.CreateCommand())
				{
					ora_cmd.Transaction = context.Transaccion;
					ora_cmd.CommandType = CommandType.StoredProcedure;
					ora_cmd.CommandText = "GuardarDia_v2";
					CreaParametrosSQL(ora_cmd, ParamNames2, paramValores2, paramTipos2);
					if (!intGuardarDia(id, ora_cmd))
						ok = false;
					DisposeParameters(ora_cmd.Parameters);
				}
			}
			if (Logger.DebugEnabled)
				Logger.Debug("Guardar {0} Dias en {1} ms.", IDs.Count, TimeMonitor.ToMilliseconds(TimeMonitor.Ticks - tickStart));

			return ok;
		}

		/// <summary>
		/// Fills the thirteen positional parameters from the InfoDia and executes; indexes 0 to 12
		/// follow ParamNames2 in GuardarDias. A null values array is sent as an empty byte array.
		/// Any exception is logged and reported as false.
		/// </summary>
		private static bool intGuardarDia(InfoDia id, OracleCommand cmd)
		{
			try
			{
				cmd.Parameters[0].Value = id.idPersona;
				cmd.Parameters[1].Value = id.Fec;
				cmd.Parameters[2].Value = id.idJornada;
				cmd.Parameters[3].Value = id.TotalMinutos;
				cmd.Parameters[4].Value = id.idAnomalia;
				cmd.Parameters[5].Value = id.valores ?? new Byte[0];
				cmd.Parameters[6].Value = id.minFin;
				cmd.Parameters[7].Value = id.arrastraTT;
				cmd.Parameters[8].Value = id.diaInicioTT;
				cmd.Parameters[9].Value = id.arrastraWA;
				cmd.Parameters[10].Value = id.diaInicioWA;
				cmd.Parameters[11].Value = id.arrastraWO;
				cmd.Parameters[12].Value = id.diaInicioWO;
				cmd.ExecuteNonQuery();
				return true;
			}
			catch (Exception ex)
			{
				LoggerError(ex);
				return false;
			}
		}

		/// <summary>
		/// Lazy iterator: nothing runs until the caller enumerates, the command and reader stay
		/// open while it does, and exceptions reach the caller's loop because there is no catch.
		/// Each row's column 3 blob goes through XORStream.TransformData and is decoded as UTF-8.
		/// Stopping early disposes the reader and command through the using blocks. A failed
		/// context yields an empty sequence.
		/// </summary>
		public IEnumerable<String> ObtenerElementos(IDataContext cntx, int iElemType)
		{
			Oracle10gContext context = cntx as Oracle10gContext;
			if (!OkContext(context))
				yield break;
			using (OracleCommand ora_cmd = context.Conexion.CreateCommand())
			{
				CreaParametrosSQL(ora_cmd,
					new[] { "paramIDTYPE" },
					new object[] { iElemType },
					new[] { OracleDbType.Int32 },
					true);
                ora_cmd.Transaction = context.Transaccion;
                ora_cmd.CommandType = CommandType.StoredProcedure;
                ora_cmd.CommandText = "ObtenerElementosXIdType";
				ora_cmd.InitialLOBFetchSize = -1;
				using (OracleDataReader reader = ora_cmd.ExecuteReader())
				{
					reader.SetFetchSize(1000);
					while (reader.Read())
					{
						yield return Encoding.UTF8.GetString(XORStream.TransformData(reader.GetBlob(3)));
					}
					reader.Close();
				}

				DisposeParameters(ora_cmd.Parameters);
			}
		}

		/// <summary>
		/// Column 2 is the name, returned through strElemName, and column 3 the data, decoded as in
		/// ObtenerElementos. No row leaves both null; a NULL blob sets the name but returns null
		/// data. A logged error returns null, and strElemName may already be set.
		/// </summary>
		public string ObtenerElemento(IDataContext cntx, int iElemType, int iElemId, out string strElemName)
		{			
			strElemName = null;
			Oracle10gContext context = cntx as Oracle10gContext;
			if (!OkContext(context))
				return null;
			try
			{
				using (OracleCommand ora_cmd = context.Conexion.CreateCommand())
				{
					CreaParametrosSQL(ora_cmd,
						new[] { "paramIDTYPE", "paramIDELEM" },
						new object[] { iElemType, iElemId },
						new[] { OracleDbType.Int32, OracleDbType.Int32 },
						true);

					ora_cmd.CommandType = CommandType.StoredProcedure;
					ora_cmd.CommandText = "ObtenerElementoXIdTypeXIdelem";

					string szData = null;

					using (OracleDataReader reader = ora_cmd.ExecuteReader())
					{
						if (reader.Read())
						{
							strElemName = reader.GetString(2);
							using (OracleBlob blob = reader.GetOracleBlob(3))
							{
								if (!blob.IsNull)
								{
									szData = Encoding.UTF8.GetString(XORStream.TransformData(blob.Value));
								}

								blob.Close();
							}
						}
						reader.Close();
					}

					DisposeParameters(ora_cmd.Parameters);
					return szData;
				}
			}
			catch (Exception ex)
			{
				LoggerError(ex, "Oracle10gWrapper::ObtenerElemento");
				return null;
			}
		}

		/// <summary>
		/// Has no exception handling, so database errors reach the caller. Otherwise returns true
		/// whether or not a row matched.
		/// </summary>
		public bool EliminarElemento(IDataContext cntx, int iElemType, int iElemId)
		{
			Oracle10gContext context = cntx as Oracle10gContext;
			if (!OkContext(context))
				return false;
			using (OracleCommand ora_cmd = context.Conexion.CreateCommand())
			{
				CreaParametrosSQL(ora_cmd,
					new[] { "paramIDTYPE", "paramIDELEM" },
					new object[] { iElemType, iElemId },
					new[] { OracleDbType.Int32, OracleDbType.Int32 });

				ora_cmd.Transaction = context.Transaccion;
				ora_cmd.CommandType = CommandType.StoredProcedure;
				ora_cmd.CommandText = "EliminarElementoXIdTypeXIdelem";
				ora_cmd.ExecuteNonQuery();

				DisposeParameters(ora_cmd.Parameters);
			}

			return true;
		}

		/// <summary>
		/// Cuts the name to 250 characters and encodes the data as UTF-8 before
		/// XORStream.TransformData, the same transform ObtenerElemento and ObtenerElementos apply
		/// when reading. A null elemName or elemData throws inside the try, is logged and returns
		/// false.
		/// </summary>
		public bool GuardarElemento(IDataContext cntx, int iElemType, int iElemId, string elemName, string elemData)
		{
			try
			{
				if (elemName.Length > 250)
					elemName = elemName.Substring(0, 250);
				Oracle10gContext context = cntx as Oracle10gContext;
				if (!OkContext(context))
					return false;
				using (OracleCommand ora_cmd = context.Conexion.CreateCommand())
				{
					CreaParametrosSQL(ora_cmd,
						new[] { "paramIDTYPE", "paramIDELEM", "paramNAME", "paramDATA" },
						new object[] { iElemType, iElemId, elemName, XORStream.TransformData(Encoding.UTF8.GetBytes(elemData)) },
						new[] { OracleDbType.Int32, OracleDbType.Int32, OracleDbType.Varchar2, OracleDbType.Blob });

					ora_cmd.Transaction = context.Transaccion;
					ora_cmd.CommandType = CommandType.StoredProcedure;
					ora_cmd.CommandText = "GuardarElemento";
					ora_cmd.ExecuteNonQuery();

					DisposeParameters(ora_cmd.Parameters);
				}

				return true;
			}
			catch (Exception ex)
			{
				LoggerError(ex);
				return false;
			}
		}

		/// <summary>
		/// Returns true without touching the database.
		/// </summary>
		public bool CreaTablaA3(IDataContext cntx)
		{
			return true;
		}

		/// <summary>
		/// Reports whether NMARCAJESACCESOS has any columns visible in ALL_TAB_COLUMNS, meaning
		/// whether the table exists; nothing is created here.
		/// </summary>
		public bool CreaTablasAccesos(IDataContext cntx)
		{
			return ExistsFieldInTable(cntx as Oracle10gContext, "NMARCAJESACCESOS", "*");
		}

		/// <summary>
		/// A null, empty or "*" field checks only that the table exists; any other value checks
		/// that the column exists. Matching is exact, and Oracle stores unquoted identifiers in
		/// upper case, so callers pass upper-case names. Any exception is swallowed and reported as
		/// false.
		/// </summary>
		private static bool ExistsFieldInTable(Oracle10gContext context, string tableName, string fieldNameOrNullOrStar)
		{
			if (!OkContext(context))
				return false;

			if (string.IsNullOrEmpty(tableName))
				return false;
			try
			{
				using (OracleCommand cmd = context.Conexion.CreateCommand())
				{
					if ((string.IsNullOrEmpty(fieldNameOrNullOrStar)) || (fieldNameOrNullOrStar == "*"))
					{
						cmd.CommandText = "select count(*) X from sys.ALL_TAB_COLUMNS where TABLE_NAME=:TABLE_NAME";
						cmd.Parameters.Add(new OracleParameter("TABLE_NAME", OracleDbType.Varchar2,
															   tableName, ParameterDirection.Input));
					}
					else
					{
						cmd.CommandText =
							"select count(*) X from sys.ALL_TAB_COLUMNS where TABLE_NAME=:TABLE_NAME AND COLUMN_NAME=:COLUMN_NAME";
						cmd.Parameters.Add(new OracleParameter("TABLE_NAME", OracleDbType.Varchar2,
															   tableName, ParameterDirection.Input));
						cmd.Parameters.Add(new OracleParameter("COLUMN_NAME", OracleDbType.Varchar2,
															   fieldNameOrNullOrStar, ParameterDirection.Input));
					}
					cmd.CommandType = CommandType.Text;
					cmd.Prepare();
					// ExecuteScalar returns COUNT(*) as a boxed decimal, hence the cast.
					return (decimal)cmd.ExecuteScalar() > 0;
				}
			}
			catch (Exception)
			{
			}
			return false;
		}

		/// <summary>
		/// Filters by date range, type and the ISOK flag, sent as 1 or 0. A failed context or a
		/// logged error gives null rather than an empty list, so callers must check for null.
		/// </summary>
		public IList<InfoMarcaje> ObtenerMarcajesAccesos(IDataContext cntx, DateTime dtInicio, DateTime dtFin, TipoMarcaje tipoMarcaje, bool TMIsTrue)
		{
			long tickStart = TimeMonitor.Ticks;
			Oracle10gContext context = cntx as Oracle10gContext;
			try
			{
				if (!OkContext(context))
					return null;
				using (OracleCommand cmd = context.Conexion.CreateCommand())
				{
					cmd.Transaction = context.Transaccion;
					cmd.CommandType = CommandType.StoredProcedure;

					CreaParametrosSQL(cmd,
									  new[] { "FECHAMIN", "FECHAMAX", "ISOK", "TIPOMARCAJE" },
									  new object[] { NormalizeDate(dtInicio), NormalizeDate(dtFin), TMIsTrue ? 1 : 0, tipoMarcaje },
									  new[] { OracleDbType.TimeStamp, OracleDbType.TimeStamp, OracleDbType.Char, OracleDbType.Int16 },
									  true);

					cmd.CommandText = "ObtenerMarcajesAccesos";
					List<InfoMarcaje> lista = intMarcajesAccesos(cmd, tickStart);
					DisposeParameters(cmd.Parameters);
					return lista;
				}
			}
			catch (Exception ex)
			{
				LoggerError(ex);
			}
			return null;
		}

		/// <summary>
		/// Reads the access layout: 0 id, 1 person, 2 incidence, 3 terminal, 4 reader, 5 zone, 6
		/// timestamp, 7 origin, 8 type, 9 state, 10 card, 11 IP, 12 user. NULL numbers become -1
		/// and NULL strings null. The logged time starts at the caller's tickStart, so it includes
		/// parameter setup. Exceptions propagate to the caller.
		/// </summary>
		private static List<InfoMarcaje> intMarcajesAccesos(OracleCommand cmd, long tickStart)
		{
			List<InfoMarcaje> marcajes = new List<InfoMarcaje>();
			using (OracleDataReader reader = cmd.ExecuteReader())
			{
				if (reader != null)
				{
					while (reader.Read())
					{
						InfoMarcaje marc = new InfoMarcaje(
							SQLInt2Int(reader, 0), // IDMAR
							SQLInt2Int(reader, 1), // IDPER
							SQLInt2Int(reader, 2), // IDINC
							SQLInt2Int(reader, 3), // IDTER
							SQLInt2Int(reader, 4), // IDLEC
							reader.GetDateTime(6), // FECHA
							(OrigenMarcaje)SQLInt2Int(reader, 7), // ORIGEN
							(TipoMarcaje)SQLInt2Int(reader, 8), // TIPO
							(EstadoMarcaje)SQLInt2Int(reader, 9), // ESTADO
							SQLString2String(reader, 10), // TAR
							SQLString2String(reader, 11), // IP
							SQLString2String(reader, 12), // USUARIO
							string.Empty
							);
						marc.IdZona = SQLInt2Int(reader, 5); // IDZONA

						marcajes.Add(marc);
					}
					reader.Close();
				}
			}
			if (Logger.DebugEnabled)
				Logger.Debug("{0}: {1} ms.", cmd.CommandText, TimeMonitor.ToMilliseconds(TimeMonitor.Ticks - tickStart));
			return marcajes;
		}

		/// <summary>
		/// Ids are bound as given, with no translation of -1 to DBNull; only null card, IP and user
		/// become DBNull. ACCESO follows the same bit-4 rule as intGuardarMarcaje. A failed context
		/// or a logged exception gives false.
		/// </summary>
		public bool GuardarMarcajeAccesos(IDataContext cntx, InfoMarcaje marc)
		{
			long tickStart = TimeMonitor.Ticks;
			bool ok = false;

			Oracle10gContext context = cntx as Oracle10gContext;
			try
			{
				if (!OkContext(context))
					return false;
				using (OracleCommand ora_cmd = context.Conexion.CreateCommand())
				{
					ora_cmd.Transaction = context.Transaccion;
					ora_cmd.CommandType = CommandType.StoredProcedure;

					CreaParametrosSQL(ora_cmd,
									  new[] { "IDPER", "IDINC", "IDTER", "IDLEC", "IDZONA", "FECHA", "ORIGEN", "TIPO", "ESTADO",
													"TARJETAUSER", "IPUSER", "USUARIO", "ACCESO" },
									  new object[] { marc.IDPersona, marc.NumeroIncidencia, marc.IdTerminal, marc.NumeroLector, marc.IdZona,
												 marc.FechaHora, (int)marc.Origen, (int)marc.Tipo, (int)marc.Estado,
												 marc.NumeroTarjeta ?? (object)DBNull.Value, marc.IP ?? (object)DBNull.Value, marc.Usuario ?? (object)DBNull.Value ,
												 ((int)marc.Tipo & 4) == 4 ? 1 : 0},
									  new[] { OracleDbType.Int32, OracleDbType.Int32, OracleDbType.Int32, OracleDbType.Int32, OracleDbType.Int32,
												OracleDbType.TimeStamp, OracleDbType.Int32, OracleDbType.Int32, OracleDbType.Int32,
												OracleDbType.Varchar2, OracleDbType.Varchar2, OracleDbType.Varchar2, OracleDbType.Char });

					ora_cmd.CommandText = "GuardarMarcajeAccesos";
					ora_cmd.ExecuteNonQuery();

					DisposeParameters(ora_cmd.Parameters);
				}
				ok = true;
			}
			catch (Exception ex)
			{
				LoggerError(ex);
			}
			if (Logger.DebugEnabled) 
				Logger.Debug("GuardarMarcajeAccesos de {0} en zona {1} a las {2} en {3} ms.",
					marc.IDPersona, marc.IdZona, marc.FechaHora, TimeMonitor.ToMilliseconds(TimeMonitor.Ticks - tickStart));

			return ok;
		}

		/// <summary>
		/// Applies a batch of punch changes in a fixed order: deletes, modifications, inserts, then
		/// comments. Comments come last so inserted punches already carry the id intGuardarMarcaje
		/// wrote back into them. Every item is attempted even after a failure, and any failure
		/// makes the result false. When all four lists are empty it returns true before the context
		/// is checked. Every element must be an InfoMarcaje, because each foreach casts it.
		/// </summary>
		public bool ApplyABM(IDataContext cntx, DateTime dt, int idPersona, DateTime fecha,
		                     ArrayList toComment, ArrayList toAdd, ArrayList toDelete, ArrayList toModify)
		{
			if (toAdd.Count == 0 && toDelete.Count == 0 && toModify.Count == 0 && toComment.Count == 0)
				return true;
			bool res = true;
			bool bProcessComment = false;
			// Comments are processed when toComment has items or when any deleted, modified or
			// added punch carries a comment.
			if (toComment.Count > 0)
				bProcessComment = true;
			Oracle10gContext context = cntx as Oracle10gContext;
			if (!OkContext(context))
				return false;
			foreach (InfoMarcaje marc in toDelete)
			{
				if (!String.IsNullOrEmpty(marc.Comment))
					bProcessComment = true;
				if (!intEliminaMarcaje(context, marc.IDMarcaje))
				{
					Logger.Error("Error al eliminar el marcaje {0} en ApplyABM de {1}.", marc.IDMarcaje, idPersona);
					res = false;
				}
			}
			foreach (InfoMarcaje marc in toModify)
			{
				if (!String.IsNullOrEmpty(marc.Comment))
					bProcessComment = true;
				if (!intModificaMarcaje(context, marc))
				{
					Logger.Error("Error al modificar el marcaje {0} en ApplyABM de {1}.", marc.IDMarcaje, idPersona);
					res = false;
				}
			}
			foreach (InfoMarcaje marc in toAdd)
			{
				if (!String.IsNullOrEmpty(marc.Comment))
					bProcessComment = true;
				if (!intGuardarMarcaje(context, marc))
				{
					Logger.Error("Error al añadir un marcaje en ApplyABM de {0}.", idPersona);
					res = false;
				}
			}

			// Each list is scanned again; only punches with a non-empty Comment produce a comment
			// row.
			if (bProcessComment)
			{
				if (!intProcessComments(context, dt, toComment))
					res = false;
				if (!intProcessComments(context, dt, toAdd))
					res = false;
				if (!intProcessComments(context, dt, toDelete))
					res = false;
				if (!intProcessComments(context, dt, toModify))
					res = false;
			}

			return res;
		}

		/// <summary>
		/// Adds a punch-type comment for each item with a Comment, keyed by its IDMarcaje and
		/// attributed to its Usuario and IP. The DateTime.MinValue day becomes NULL through
		/// Date2SQL in NuevoComentario. Continues after a failure and returns false if any insert
		/// failed.
		/// </summary>
		private bool intProcessComments(Oracle10gContext cntx, DateTime dt, ArrayList al)
		{
			bool res = true;
			foreach (InfoMarcaje marc in al)
			{
				if (!String.IsNullOrEmpty(marc.Comment))
				{
					if (!NuevoComentario(cntx, dt, TipoComentario.Marcaje, marc.IDMarcaje, DateTime.MinValue, marc.Comment, marc.Usuario, marc.IP))
					{
						Logger.Error("Error al añadir un comentario al marcaje {0} en ApplyABM de {1}.", marc.IDMarcaje, marc.IDPersona);
						res = false;
					}
				}
			}
			return res;
		}

		/// <summary>
		/// Example: DateTime.MinValue is sent as 1 January 1753, while any date from DateMin on
		/// passes unchanged.
		/// </summary>
		private static DateTime NormalizeDate(DateTime date)
		{
			return date < DateMin ? DateMin : date;
		}

		/// <summary>
		/// Stores a comment through GuardarMensaje, stamped with VirtualClock.Now. The user is cut
		/// to 250 characters and a DateTime.MinValue day is sent as NULL. True only when the
		/// procedure ran; a failed context or a logged error gives false.
		/// </summary>
		public bool NuevoComentario(IDataContext cntx, DateTime dt, TipoComentario tipo, int id, DateTime dia,
		                             string texto, string user, string ip)
		{
			if ((!String.IsNullOrEmpty(user)) && (user.Length > 250))
			{
				user = user.Substring(0, 250);
			}
			bool ok = false;
			Oracle10gContext context = cntx as Oracle10gContext;
			try
			{
				if (!OkContext(context))
					return false;
				using (OracleCommand cmd = context.Conexion.CreateCommand())
				{
					cmd.Transaction = context.Transaccion;
					cmd.CommandType = CommandType.StoredProcedure;

					CreaParametrosSQL(cmd,
									  new[] { "TIPO", "ID", "DIA", "TEXTO", "FECHA", "IP", "USER" },
									  new object[] { (int)tipo, id, Date2SQL(dia), texto, VirtualClock.Now, ip, user },
									  new[] { OracleDbType.Int32, OracleDbType.Int32, OracleDbType.TimeStamp, OracleDbType.Varchar2, OracleDbType.TimeStamp,
												OracleDbType.Varchar2, OracleDbType.Varchar2 });

					cmd.CommandText = "GuardarMensaje";
					cmd.ExecuteNonQuery();
					ok = true;
					DisposeParameters(cmd.Parameters);
				}
			}
			catch (Exception ex)
			{
				LoggerError(ex);
			}

			return ok;
		}

		/// <summary>
		/// True when the first column of the cursor is above zero. A NULL count reads as -1 and
		/// gives false, as do no row and any logged error.
		/// </summary>
		public bool HayComentarios(IDataContext cntx, TipoComentario tipo, int id, DateTime Dia)
		{
			bool ok = false;
			try
			{
				Oracle10gContext context = cntx as Oracle10gContext;
				if (!OkContext(context))
					return false;
				using (OracleCommand cmd = context.Conexion.CreateCommand())
				{
					cmd.Transaction = context.Transaccion;
					cmd.CommandType = CommandType.StoredProcedure;

					CreaParametrosSQL(cmd,
									  new[] { "TIPO", "ID", "DIA" },
									  new object[] { (int)tipo, id, Date2SQL(Dia) },
									  new[] { OracleDbType.Int32, OracleDbType.Int32, OracleDbType.TimeStamp },
									  true);

					cmd.CommandText = "HayMensajes";
					using (OracleDataReader reader = cmd.ExecuteReader())
					{
						if (reader.Read())
						{
							ok = SQLInt2Int(reader, 0) > 0;
						}
						reader.Close();
					}

					DisposeParameters(cmd.Parameters);
				}
			}
			catch (Exception ex)
			{
				LoggerError(ex);
			}

			return ok;
		}

		/// <summary>
		/// A DateTime.MinValue day is sent as NULL. Returns null on a failed context or error and
		/// an empty list when the cursor has no rows. The user is read from column 7 and the IP
		/// from column 6.
		/// </summary>
		public List<InfoComment> ObtenerComentarios(IDataContext cntx, TipoComentario tipo, int id, DateTime dia)
		{
			List<InfoComment> comentarios = null;
			try
			{
				Oracle10gContext context = cntx as Oracle10gContext;
				if (!OkContext(context))
					return null;
				using (OracleCommand cmd = context.Conexion.CreateCommand())
				{
					cmd.Transaction = context.Transaccion;
					cmd.CommandType = CommandType.StoredProcedure;

					CreaParametrosSQL(cmd,
									  new[] { "TIPO", "ID", "DIA" },
									  new object[] { (int)tipo, id, Date2SQL(dia) },
									  new[] { OracleDbType.Int32, OracleDbType.Int32, OracleDbType.TimeStamp },
									  true);

					cmd.CommandText = "ObtenerComentariosxTipoXId";
					using (OracleDataReader reader = cmd.ExecuteReader())
					{
						if (reader != null)
						{
							comentarios = new List<InfoComment>();
							while (reader.Read())
							{
								var comentario = new InfoComment(
									SQLInt2Int(reader, 0), // IDMENSAJE
									(TipoComentario)SQLInt2Int(reader, 1), // TIPO
									SQLInt2Int(reader, 2), // ID
									SQLDate2Date(reader, 3), // DIA
									SQLDate2Date(reader, 4), // FECHA
									SQLString2String(reader, 5), // TEXTO
									SQLString2String(reader, 7), // USUARIO
                                    SQLString2String(reader, 6) // IP									
									);

								comentarios.Add(comentario);
							}
							reader.Close();
						}
					}

					DisposeParameters(cmd.Parameters);
				}
			}
			catch (Exception ex)
			{
				LoggerError(ex);
			}

			return comentarios;
		}

		/// <summary>
		/// Only checks that the context is not null, so a closed connection shows up as a logged
		/// exception, not through OkContext, and raises no database event. Returns true once the
		/// statement runs, however many rows matched. Errors are logged only when error logging is
		/// enabled.
		/// </summary>
		public bool EliminarMarcajeAccesos(IDataContext cntx, int id)
		{
			Oracle10gContext context = cntx as Oracle10gContext;
			if (context == null)
				return false;
			bool ok = false;
			try
			{
				using (OracleCommand cmd = context.Conexion.CreateCommand())
				{
					cmd.Transaction = context.Transaccion;
					cmd.CommandText = "DELETE FROM NMarcajesAccesos WHERE IDMAR = " + id;
					cmd.ExecuteNonQuery();
					ok = true;
				}
			}
			catch (Exception ex)
			{
				if (Logger.ErrorEnabled)
					LoggerError(ex);
			}

			return ok;
		}

		/// <summary>
		/// Counterpart of SQLDate2Date: DateTime.MinValue stands for "no date" and is sent as NULL.
		/// </summary>
		private static object Date2SQL(DateTime date)
		{
			return date == DateTime.MinValue ? DBNull.Value : (object)date;
		}

		/// <summary>
		/// A NULL column reads as DateTime.MinValue, the value Date2SQL turns back into NULL.
		/// </summary>
		private static DateTime SQLDate2Date(IDataRecord reader, int numColumn)
		{
			return reader.IsDBNull(numColumn) ? DateTime.MinValue : reader.GetDateTime(numColumn);
		}

		/// <summary>
		/// A NULL column reads as -1; numbers arrive as decimal and are narrowed to int.
		/// </summary>
		private static int SQLInt2Int(IDataRecord reader, int numColumn)
		{
			return reader.IsDBNull(numColumn) ? -1 : (int)reader.GetDecimal(numColumn);
		}

		private static String SQLString2String(IDataRecord reader, int numColumn)
		{
			return reader.IsDBNull(numColumn) ? null : reader.GetString(numColumn);
		}

		/// <summary>
		/// Gate most data methods pass before using the connection. A null context, or one whose
		/// TestConnection fails, is logged, raises DbFatalError on XTime.Instance and returns
		/// false. When XTime.Instance reports Offline, a working connection raises DbRecovery
		/// before returning true.
		/// </summary>
		private static bool OkContext(Oracle10gContext context)
		{
			if (context == null)
			{
				Logger.Error("Oracle10gWrapper::OkContext. El contexto es nulo.");
                XTime.Instance.AddEvent(new DbFatalError());
				return false;
			}
			if (!context.TestConnection())
			{
				Logger.Error("Oracle10gWrapper::OkContext. La conexión no está abierta ({0}).",
							 context.Conexion.State);
                XTime.Instance.AddEvent(new DbFatalError());
				return false;
			}
            if (XTime.Instance.Offline)
            {
                XTime.Instance.AddEvent(new DbRecovery());
            }
			return true;
		}

		#region Accesos
		/// <summary>
		/// A failed context or a logged error gives null.
		/// </summary>
		public IList<InfoMarcaje> ObtenerAccesosPersona(IDataContext cntx, int idPersona, DateTime dtInicio, DateTime dtFin, TipoMarcaje tipoMarcaje, bool TMIsTrue)
		{
			long tickStart = TimeMonitor.Ticks;
			Oracle10gContext context = cntx as Oracle10gContext;
			if (!OkContext(context))
				return null;
			try
			{
				using (OracleCommand cmd = context.Conexion.CreateCommand())
				{
					CreaParametrosSQL(cmd,
									  new[] { "IDPERSONA", "FECHAMIN", "FECHAMAX", "ISOK", "TIPOMARCAJE" },
									  new object[] { idPersona, NormalizeDate(dtInicio), NormalizeDate(dtFin), TMIsTrue ? 1 : 0, tipoMarcaje },
									  new[] { OracleDbType.Int32, OracleDbType.TimeStamp, OracleDbType.TimeStamp, OracleDbType.Char, OracleDbType.Int16 },
									  true);

					cmd.Transaction = context.Transaccion;
					cmd.CommandType = CommandType.StoredProcedure;

					cmd.CommandText = "ObtenerAccesosPersona";
					List<InfoMarcaje> lista = intMarcajesAccesos(cmd, tickStart);
					DisposeParameters(cmd.Parameters);
					return lista;
				}
			}
			catch (Exception ex)
			{
				LoggerError(ex);
			}
			return null;
		}



		/// <summary>
		/// Filters by one timestamp instead of a range; which rows qualify is decided by the
		/// procedure. Failure gives null.
		/// </summary>
		public IList<InfoMarcaje> ObtenerAccesosPersonaPosterior(IDataContext cntx, int persona, DateTime hora, TipoMarcaje tipoMarcaje, bool TMIsTrue)
		{
			long tickStart = TimeMonitor.Ticks;
			Oracle10gContext context = cntx as Oracle10gContext;
			if (!OkContext(context))
				return null;
			try
			{
				using (OracleCommand cmd = context.Conexion.CreateCommand())
				{
					CreaParametrosSQL(cmd,
									  new[] { "IDPERSONA", "FECHA", "ISOK", "TIPOMARCAJE" },
									  new object[] { persona, NormalizeDate(hora), TMIsTrue ? 1 : 0, tipoMarcaje },
									  new[] { OracleDbType.Int32, OracleDbType.TimeStamp, OracleDbType.Char, OracleDbType.Int16 },
									  true);

					cmd.Transaction = context.Transaccion;
					cmd.CommandType = CommandType.StoredProcedure;

					cmd.CommandText = "ObtenerAccesosPersonaPosterior";
					List<InfoMarcaje> lista = intMarcajesAccesos(cmd, tickStart);
					DisposeParameters(cmd.Parameters);
					return lista;
				}
			}
			catch (Exception ex)
			{
				LoggerError(ex);
			}
			return null;
		}

		/// <summary>
		/// Returns at most one access punch per person among the given zones. Zone ids are joined
		/// into one comma-separated string: {3, 7, 12} becomes "3,7,12". Only the first row seen
		/// for each person is kept, so which punch wins depends on the procedure's row order. A
		/// null or empty zone array, a failed context or an error gives null.
		/// </summary>
		public IList<InfoMarcaje> ObtenerAccesosZonasCorrectos(IDataContext cntx, Int32[] IdZonas, DateTime FechaMin, DateTime FechaMax, TipoMarcaje tipoMarcaje, bool TMIsTrue)
		{
			long tickStart = TimeMonitor.Ticks;
			Oracle10gContext context = cntx as Oracle10gContext;
			if (!OkContext(context))
				return null;
			try
			{
				using (OracleCommand cmd = context.Conexion.CreateCommand())
				{
					if (IdZonas == null || IdZonas.Length == 0)
						return null;

					StringBuilder sb = new StringBuilder();
					foreach (int i in IdZonas)
					{
						sb.Append(i);
						sb.Append(",");
					}
					// Drops the trailing comma; the array is known to be non-empty here.
					sb.Length = sb.Length - 1;

					CreaParametrosSQL(cmd,
									  new[] { "IDZONAS", "FECHAMIN", "FECHAMAX", "ISOK", "TIPOMARCAJE" },
									  new object[] { sb.ToString(), NormalizeDate(FechaMin), NormalizeDate(FechaMax), TMIsTrue ? 1 : 0, tipoMarcaje },
									  new[] { OracleDbType.Varchar2, OracleDbType.TimeStamp, OracleDbType.TimeStamp, OracleDbType.Char, OracleDbType.Int16 },
									  true);

					cmd.Transaction = context.Transaccion;
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.CommandText = "ObtenerAccesosZonasCorrectos";

					List<int> ListaPersonas = new List<int>();
					List<InfoMarcaje> marcajes = new List<InfoMarcaje>();
					using (OracleDataReader reader = cmd.ExecuteReader())
					{
						while (reader.Read())
						{
							int persona = SQLInt2Int(reader, 1);
							// Later rows for a person already kept are skipped.
							if (!ListaPersonas.Contains(persona))
							{
								InfoMarcaje marc = new InfoMarcaje(
									SQLInt2Int(reader, 0), // IDMAR
									persona, // IDPER
									SQLInt2Int(reader, 2), // IDINC
									SQLInt2Int(reader, 3), // IDTER
									SQLInt2Int(reader, 4), // IDLEC
									reader.GetDateTime(6), // FECHA
									(OrigenMarcaje)SQLInt2Int(reader, 7), // ORIGEN
									(TipoMarcaje)SQLInt2Int(reader, 8), // TIPO
									(EstadoMarcaje)SQLInt2Int(reader, 9), // ESTADO
									SQLString2String(reader, 10), // TAR
									SQLString2String(reader, 11), // IP
									SQLString2String(reader, 12), // USUARIO
									string.Empty
									);

								marc.IdZona = SQLInt2Int(reader, 5);

								ListaPersonas.Add(persona);
								marcajes.Add(marc);
							}
						}
						reader.Close();
					}

					DisposeParameters(cmd.Parameters);

					if (Logger.DebugEnabled)
						Logger.Debug("{0}: {1} ms.", cmd.CommandText, TimeMonitor.ToMilliseconds(TimeMonitor.Ticks - tickStart));
					return marcajes;
				}
			}
			catch (Exception ex)
			{
				LoggerError(ex);
			}
			return null;
		}

		/// <summary>
		/// Returns the first row of the cursor, or null when it is empty, the context fails or an
		/// error is logged.
		/// </summary>
		public InfoMarcaje ObtenerUltimoAccesoCorrectoPersona(IDataContext cntx, int IdPersona, DateTime FechaMin, DateTime FechaMax, TipoMarcaje tipoMarcaje, bool TMIsTrue)
		{
			long tickStart = TimeMonitor.Ticks;
			Oracle10gContext context = cntx as Oracle10gContext;
			if (!OkContext(context))
				return null;
			try
			{
				using (OracleCommand cmd = context.Conexion.CreateCommand())
				{
					CreaParametrosSQL(cmd,
									  new[] { "IDPERSONA", "FECHAMIN", "FECHAMAX", "ISOK", "TIPOMARCAJE" },
									  new object[] { IdPersona, NormalizeDate(FechaMin), NormalizeDate(FechaMax), TMIsTrue ? 1 : 0, tipoMarcaje },
									  new[] { OracleDbType.Int32, OracleDbType.TimeStamp, OracleDbType.TimeStamp, OracleDbType.Char, OracleDbType.Int16 },
									  true);

					cmd.Transaction = context.Transaccion;
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.CommandText = "ObtenerUltAccCorrectoPersona";

					List<InfoMarcaje> lista = intMarcajesAccesos(cmd, tickStart);
					DisposeParameters(cmd.Parameters);

					if (Logger.DebugEnabled)
						Logger.Debug("{0}: {1} ms.", cmd.CommandText, TimeMonitor.ToMilliseconds(TimeMonitor.Ticks - tickStart));
					if (lista.Count > 0)
						return lista[0];
				}
			}
			catch (Exception ex)
			{
				LoggerError(ex);
			}
			return null;
		}

		/// <summary>
		/// Stores a profile's daily slot data as a blob keyed by profile, year and reader, with the
		/// profile id bound as Int64. A failed context or a logged error gives false.
		/// </summary>
		public bool GuardaPerfilAccesos(IDataContext cntx, int idPerfil, int ano, int idLec, byte[] data)
		{
			long tickStart = TimeMonitor.Ticks;
			try
			{
				Oracle10gContext context = cntx as Oracle10gContext;
				if (!OkContext(context))
					return false;
				using (OracleCommand cmd = context.Conexion.CreateCommand())
				{
					CreaParametrosSQL(cmd,
									  new[] { "IDPERFIL", "ANO", "IDLEC", "FRANJASDIA" },
									  new object[] { idPerfil, ano, idLec, data },
									  new[] { OracleDbType.Int64, OracleDbType.Int32, OracleDbType.Int32, OracleDbType.Blob    });

					cmd.Transaction = context.Transaccion;
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.CommandText = "GuardaPerfilAccesos";

					if (Logger.DebugEnabled)
						Logger.Debug("GuardaPerfilAccesos: {0} ms.", TimeMonitor.ToMilliseconds(TimeMonitor.Ticks - tickStart));

					cmd.ExecuteNonQuery();
					DisposeParameters(cmd.Parameters);
				}
				return true;
			}
			catch (Exception ex)
			{
				LoggerError(ex);
				return false;
			}
		}

		/// <summary>
		/// Columns are found by name; FranjasDia stays unset when its blob is NULL. A failed
		/// context or a logged error gives null.
		/// </summary>
		public List<PerfilAccesosData> DamePerfilAccesos(IDataContext cntx, int idPerfil, int ano, int idLec)
		{
			long tickStart = TimeMonitor.Ticks;
			Oracle10gContext context = cntx as Oracle10gContext;
			if (!OkContext(context))
				return null;
			try
			{
				if (!OkContext(context))
					return null;
				using (OracleCommand cmd = context.Conexion.CreateCommand())
				{
					CreaParametrosSQL(cmd,
									  new[] { "IDPERFIL", "ANO", "IDLEC" },
									  new object[] { idPerfil, ano, idLec},
									  new[] { OracleDbType.Int64, OracleDbType.Int32, OracleDbType.Int32 },
									  true);

					cmd.Transaction = context.Transaccion;
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.CommandText = "DamePerfilAccesos";

					if (Logger.DebugEnabled)
						Logger.Debug("DamePerfilAccesos: {0} ms.", TimeMonitor.ToMilliseconds(TimeMonitor.Ticks - tickStart));

					List<PerfilAccesosData> perfiles = new List<PerfilAccesosData>();
					using (OracleDataReader reader = cmd.ExecuteReader())
					{
						// Ordinals are looked up once, before the first row, and reused for every
						// row.
						int idxano = reader.GetOrdinal("ANO");
						int idxlector = reader.GetOrdinal("IDLEC");
						int idxper = reader.GetOrdinal("IDPERFIL");
						int idxFran = reader.GetOrdinal("FRANJASDIA");
						while (reader.Read())
						{
							PerfilAccesosData pac = new PerfilAccesosData();
							pac.Ano = (int)reader.GetDecimal(idxano);
							pac.IdLec = (int)reader.GetDecimal(idxlector);
							pac.IdPerfil = (int)reader.GetDecimal(idxper);
							using (OracleBlob blob = reader.GetOracleBlob(idxFran))
							{
								if (!blob.IsNull)
								{
									pac.FranjasDia = blob.Value;
								}
								blob.Close();
							}
							perfiles.Add(pac);
						}
						reader.Close();
					}

					DisposeParameters(cmd.Parameters);
					return perfiles;
				}
			}
			catch (Exception ex)
			{
				LoggerError(ex);
				return null;
			}
		}

		/// <summary>
		/// Each cursor row adds the zone id from column 0 and the EMPLEADOS and VISITAS bitmaps to
		/// an InfoPresencia for the date. No rows gives an empty InfoPresencia; a failed context or
		/// an error gives null.
		/// </summary>
		public InfoPresencia ObtenerPresencia(IDataContext cntx, DateTime date)
		{
			long tickStart = TimeMonitor.Ticks;
			try
			{
				Oracle10gContext context = cntx as Oracle10gContext;
				if (!OkContext(context))
					return null;
				using (OracleCommand cmd = context.Conexion.CreateCommand())
				{
					CreaParametrosSQL(cmd,
									  new[] { "FECHA" },
									  new object[] { date },
									  new[] { OracleDbType.TimeStamp },
									  true);

					cmd.CommandText = "ObtenerPresencia";
					cmd.CommandType = CommandType.StoredProcedure;

					cmd.Transaction = context.Transaccion;

					InfoPresencia t = new InfoPresencia(date);
					using (OracleDataReader reader = cmd.ExecuteReader())
					{
						if (!reader.HasRows)
						{
							if (Logger.DebugEnabled)
								Logger.Debug("ObtenerPresencia: {0} en {1} ms.", date, TimeMonitor.ToMilliseconds(TimeMonitor.Ticks - tickStart));
						}
						else
						{
							while (reader.Read())
							{
								t.Add((int)reader.GetDecimal(0), Binary2BitArray(reader, "EMPLEADOS"), Binary2BitArray(reader, "VISITAS"));
							}
						}
						reader.Close();
					}

					DisposeParameters(cmd.Parameters);
					if (Logger.DebugEnabled)
						Logger.Debug("ObtenerPresencia: {0} en {1} ms.", date, TimeMonitor.ToMilliseconds(TimeMonitor.Ticks - tickStart));
					return t;
				}
			}
			catch (Exception ex)
			{
				if (Logger.ErrorEnabled)
					LoggerError(ex, "Oracle10gWrapper::ObtenerPresencia");
				return null;
			}
		}

		/// <summary>
		/// Disposes each parameter's value when it is IDisposable, such as the ref cursor in RCT1,
		/// and then the parameter itself. Callers run it only after the reader has been read to the
		/// end and closed. A null collection is ignored.
		/// </summary>
		private static void DisposeParameters(OracleParameterCollection oracleParameterCollection)
		{
			if (oracleParameterCollection == null)
			{
				return;
			}
			foreach(OracleParameter item in oracleParameterCollection)
			{
				IDisposable dis = item.Value as IDisposable;
				if (dis != null)
				{
					dis.Dispose();
				}
				item.Dispose();
			}
		}

		/// <summary>
		/// A NULL or zero-length blob gives null; otherwise the bytes go to
		/// SPEC.Util.BitArray.fromByteArray with 0 as its first argument.
		/// </summary>
		private static SPEC.Util.BitArray Binary2BitArray(OracleDataReader reader, string fldName)
		{
			int idx = reader.GetOrdinal(fldName);
			SPEC.Util.BitArray data = null;
			using (OracleBlob blob = reader.GetOracleBlob(idx))
			{
				if (!blob.IsNull)
				{
					if (blob.Value != null)
						if (blob.Value.Length > 0)
							data = SPEC.Util.BitArray.fromByteArray(0, blob.Value);
				}
				blob.Close();
			}
			return data;
		}

		/// <summary>
		/// Reuses one command for every row: parameters are created once with placeholders, then
		/// for each day and each zone entry the four values are replaced and the procedure
		/// executed. Example: two days with three zones each gives six executions. Null bitmaps are
		/// sent as null. An exception stops the remaining rows without undoing those already
		/// written here, and is logged only when error logging is enabled. The count in the debug
		/// line is days, not rows.
		/// </summary>
		public void GuardarPresencia(IDataContext cntx, List<InfoPresencia> presencia)
		{
			long tickStart = TimeMonitor.Ticks;
			try
			{
				Oracle10gContext context = cntx as Oracle10gContext;
				if (!OkContext(context))
					return;
				using (OracleCommand cmd = context.Conexion.CreateCommand())
				{
					CreaParametrosSQL(cmd,
									  new[] { "IDZONA", "FECHA", "EMPLEADOS", "VISITAS" },
									  new object[] { 0, DateTime.MinValue, null, null },
									  new[] { OracleDbType.Int32, OracleDbType.TimeStamp, OracleDbType.Blob, OracleDbType.Blob });

					cmd.CommandText = "GuardarPresencia";
					cmd.CommandType = CommandType.StoredProcedure;

					cmd.Transaction = context.Transaccion;
					foreach (InfoPresencia infPres in presencia)
					{
						// Parameters are found by name in the collection; binding to the procedure
						// is still positional.
						cmd.Parameters["FECHA"].Value = infPres.Fecha;
						foreach (KeyValuePair<int, DoubleBitArray> times in infPres.ZonasEmpleados)
						{
							cmd.Parameters["IDZONA"].Value = times.Key;
							DoubleBitArray dbA = times.Value;
							cmd.Parameters["EMPLEADOS"].Value = dbA.Empleados != null ? dbA.Empleados.CompressedBits : null;
							cmd.Parameters["VISITAS"].Value = dbA.Visitas != null ? dbA.Visitas.CompressedBits : null;

							cmd.ExecuteNonQuery();
						}
					}

					DisposeParameters(cmd.Parameters);
				}

				if (Logger.DebugEnabled)
					Logger.Debug("GuardarPresencia: {0} en {1} ms.", presencia.Count, TimeMonitor.ToMilliseconds(TimeMonitor.Ticks - tickStart));
			}
			catch (Exception ex)
			{
				if (Logger.ErrorEnabled)
					LoggerError(ex, "Oracle10gWrapper::GuardarPresencia");
			}
		}

		/// <summary>
		/// The date is passed as given, without NormalizeDate. Errors are logged only when error
		/// logging is enabled, and nothing is returned.
		/// </summary>
		public void EliminarPresenciaDesde(IDataContext cntx, DateTime date)
		{
			long tickStart = TimeMonitor.Ticks;
			try
			{
				Oracle10gContext context = cntx as Oracle10gContext;
				if (!OkContext(context))
					return;
				using (OracleCommand cmd = context.Conexion.CreateCommand())
				{
					CreaParametrosSQL(cmd,
									  new[] { "FECHA" },
									  new object[] { date },
									  new[] { OracleDbType.TimeStamp });

					cmd.CommandText = "EliminarPresenciaDesde";
					cmd.CommandType = CommandType.StoredProcedure;

					cmd.Transaction = context.Transaccion;

					cmd.ExecuteNonQuery();
					DisposeParameters(cmd.Parameters);
				}
				if (Logger.DebugEnabled)
					Logger.Debug("EliminarPresenciaDesde: {0} en {1} ms.", date,
						TimeMonitor.ToMilliseconds(TimeMonitor.Ticks - tickStart));
			}
			catch (Exception ex)
			{
				if (Logger.ErrorEnabled)
					LoggerError(ex, "Oracle10gWrapper::EliminarPresenciaDesde");
			}
		}

		/// <summary>
		/// Writes the whole table to the stream as XML. Attribute mapping writes each row as one
		/// element with its columns as attributes, the layout RecoverTable reads back. A failed
		/// context or a logged error gives false.
		/// </summary>
		public bool BackUpTable(IDataContext cntx, Stream writer, string tableName)
		{
			var client = cntx as Oracle10gContext;
			if (!OkContext(client)) return false;

			try
			{
				using (OracleCommand cmd = client.Conexion.CreateCommand())
				{
					cmd.CommandText = @"SELECT * FROM " + tableName;
					using (var adapter = new OracleDataAdapter(cmd))
					{
						using (new OracleCommandBuilder(adapter))
						{
							var dt = new DataTable(tableName);
							adapter.Fill(dt);

							foreach (DataColumn dtCol in dt.Columns)
							{
								dtCol.ColumnMapping = MappingType.Attribute;
							}
							dt.WriteXml(writer);
							DisposeParameters(cmd.Parameters);
							return true;
						}
					}
				}
			}
			catch (Exception ex)
			{
				if (Logger.ErrorEnabled)
				{
					LoggerError(ex);
				}
			}

			return false;
		}

		/// <summary>
		/// Restores rows written by BackUpTable. FillSchema loads columns and keys without data,
		/// attribute mapping matches the backup layout, and ReadXml adds each row as a new row.
		/// Update then lets the OracleCommandBuilder generate an INSERT for each. A row that
		/// collides with an existing key makes the update throw, which is logged and returns false.
		/// </summary>
		public bool RecoverTable(IDataContext cntx, Stream sreader, string tableName)
		{
			var client = cntx as Oracle10gContext;
			if (!OkContext(client)) return false;

			try
			{
				using (OracleCommand cmd = client.Conexion.CreateCommand())
				{
					cmd.CommandText = @"SELECT * FROM " + tableName;
					using (OracleDataAdapter adapter = new OracleDataAdapter(cmd))
					{
						using (new OracleCommandBuilder(adapter))
						{
							var dt = new DataTable(tableName);
							adapter.FillSchema(dt, SchemaType.Mapped);

							foreach (DataColumn dtCol in dt.Columns)
							{
								dtCol.ColumnMapping = MappingType.Attribute;
							}

							dt.ReadXml(sreader);
							adapter.Update(dt);
							DisposeParameters(cmd.Parameters);
							return true;
						}
					}
				}
			}
			catch (Exception ex)
			{
				if (Logger.ErrorEnabled)
				{
					LoggerError(ex);
				}
			}

			return false;
		}

		#endregion

		#region IDataAdapter Members

		/// <summary>
		/// Appends each condition to cmd.CommandText in dictionary order. A non-string enumerable
		/// becomes an IN list from GetINids. An InfoCondition contributes its Operator, the field
		/// rewritten by ParseConditionField, its Condition and a bind variable. Any other value
		/// becomes "AND key = :paramkey". Bind variables are named "param" plus the key and added
		/// in the order their placeholders appear; IN list values go into the text and are not
		/// bound. Null conditions add nothing.
		/// </summary>
		private static void SetConditions(OracleCommand cmd, IEnumerable<KeyValuePair<string, object>> conditions)
		{
			if (conditions != null)
			{
				foreach (var item in conditions)
				{
					// Strings are excluded because a string is itself an enumerable of characters
					// and must compare as one value.
					if (item.Value is IEnumerable && !(item.Value is string))
					{
						var inArgs = GetINids(item.Key, item.Value as IEnumerable);
						if (!string.IsNullOrEmpty(inArgs))
							cmd.CommandText += " AND " + inArgs;
					}
					else if (item.Value is InfoCondition)
					{
						InfoCondition condition = item.Value as InfoCondition;
						cmd.CommandText += esp + condition.Operator + esp + ParseConditionField(condition.Field.ToUpper()) + esp + condition.Condition + " :param" + item.Key + esp;
						cmd.Parameters.Add("param" + item.Key, condition.Value);
					}
					else
					{
						cmd.CommandText += " AND " + item.Key + " = :param" + item.Key + esp;
						cmd.Parameters.Add("param" + item.Key, item.Value);
					}
				}
			}
		}

		/// <summary>
		/// Rewrites pseudo-functions in an upper-cased field. If GetParams yields FECHA for
		/// MINUTES(FECHA), the result is minutes since midnight: 14:35 gives 14 * 60 + 35 = 875.
		/// BITAND and BITOR become bitAND and bitOR calls on two arguments; any other field is
		/// returned unchanged.
		/// </summary>
		private static string ParseConditionField(string field)
		{
			if (field.Contains("MINUTES("))
			{
				string[] prms = InfoCondition.GetParams(field);
				return string.Format("(to_char({0}, 'HH24') * 60) + to_char({0}, 'MI')", prms[0]);
			}
			if (field.Contains("BITAND("))
			{
				string[] prms = InfoCondition.GetParams(field);
				return string.Format("bitAND({0}, {1})", prms[0], prms[1]);
			}
			if (field.Contains("BITOR("))
			{
				string[] prms = InfoCondition.GetParams(field);
				return string.Format("bitOR({0}, {1})", prms[0], prms[1]);
			}
			return field;
		}

		/// <summary>
		/// Builds "(campo IN (v1,v2,...)) " with the values written as text; a null or empty
		/// sequence gives null, so no clause is added. Oracle rejects IN lists longer than 1000
		/// expressions, so long lists are split into groups joined by OR inside the outer
		/// parentheses. The counter increments before the check, so each group holds at most 999
		/// values: 2500 values give groups of 999, 999 and 502.
		/// </summary>
		private static string GetINids(string campo, IEnumerable valores)
		{
			if (valores == null)
				return null;
			var sb = new StringBuilder();
			var hayValores = false;
			sb.AppendFormat("({0} IN (", campo);

			int nVal = 0;
			foreach (var item in valores)
			{
				hayValores = true;
				nVal++;
				if (nVal >= 1000)
				{
					// Drops the comma after the last value of the closing group before the next
					// group opens.
					sb.Length = sb.Length - 1;
					sb.AppendFormat(") OR {0} IN (", campo);
					nVal = 0;
				}
				sb.AppendFormat("{0},", item);
			}

			if (!hayValores)
				return null;

			sb.Length = sb.Length - 1;
			sb.Append("))" + esp);
			return sb.ToString();
		}

		/// <summary>
		/// "WHERE 1=1 " lets every condition from SetConditions begin with AND; the order text is
		/// appended verbatim. Returns the filled DataTable, or null on a failed context or a logged
		/// error.
		/// </summary>
		public DataTable GetElements(IDataContext cntx, string tableName, Dictionary<string, object> conditions, string order)
		{
			var client = cntx as Oracle10gContext;
			if (!OkContext(client))
				return null;

			try
			{
				using (OracleCommand cmd = client.Conexion.CreateCommand())
				{
					cmd.Transaction = client.Transaccion;
					cmd.CommandText = @"SELECT * FROM " + tableName + " WHERE 1=1" + esp;
					SetConditions(cmd, conditions);
					if (!string.IsNullOrEmpty(order))
						cmd.CommandText += " ORDER BY " + order;

					var dt = new DataTable(tableName);
					using (OracleDataReader reader = cmd.ExecuteReader())
					{
						dt.Load(reader);
						reader.Close();
					}

					DisposeParameters(cmd.Parameters);
					return dt;
				}
			}
			catch (Exception ex)
			{
				LoggerError(ex);
			}

			return null;
		}

		/// <summary>
		/// Runs that upsert as one anonymous PL/SQL block, so the UPDATE and the conditional INSERT
		/// go in a single command. Returns false on a failed context, on a logged error, or when
		/// ExecuteScalar yields DBNull.
		/// </summary>
		public bool SaveElement(IDataContext cntx, string tableName,
			Dictionary<string, object> values, Dictionary<string, object> conditions)
		{
			/* UPDATE tableName SET values
			 * WHERE conditions;
			 * IF (sql%rowcount = 0)
			 * THEN
			 *	INSERT INTO tableName(values) VALUES(valores del dic);
			 * END IF;
			 */

			try
			{
				var client = cntx as Oracle10gContext;
				if (!OkContext(client))
					return false;

				using (OracleCommand cmd = client.Conexion.CreateCommand())
				{
					cmd.Transaction = client.Transaccion;
					var sb = new StringBuilder();
					// Example: values {NAME: "x"} and conditions {ID: 5} give "begin UPDATE T SET
					// NAME = :paramNAME WHERE 1 = 1  AND ID = :paramID ;IF ( sql%rowcount = 0 )
					// THEN INSERT INTO T (NAME) VALUES (:paramNAME); END IF; end;".
					sb.AppendFormat("begin UPDATE {0} SET ", tableName);
					foreach (string key in values.Keys)
					{
						sb.AppendFormat("{0} = :param{0},", key);
					}
					// Removes the comma after the last SET pair.
					sb.Length = sb.Length - 1;

					// Without conditions there is no WHERE clause, so the UPDATE touches every row
					// and the INSERT runs only when the table has no rows.
					if (conditions != null && conditions.Count > 0)
					{
						sb.AppendFormat(" WHERE 1 = 1 ");
						// SetConditions writes into the still-empty CommandText and adds the
						// condition parameters; that text is copied into the block here, and
						// CommandText is replaced further down.
						SetConditions(cmd, conditions);
						sb.Append(cmd.CommandText);
					}

					sb.Append(";IF ( sql%rowcount = 0 ) THEN ");
					sb.AppendFormat("INSERT INTO {0} (", tableName);
					foreach (string key in values.Keys)
					{
						sb.AppendFormat("{0},", key);
					}
					sb.Length = sb.Length - 1;
					sb.Append(") VALUES (");
					foreach (string key in values.Keys)
					{
						sb.AppendFormat(":param{0},", key);
					}
					sb.Length = sb.Length - 1;
					sb.Append("); END IF; end;");

					// Keeps only condition parameters whose key is not also a value key, so a key
					// present in both is bound once, from values. Values are re-added first and
					// conditions after, following the order in which their placeholders first
					// appear in the block.
					var condiciones = new List<OracleParameter>();
					foreach (OracleParameter param in cmd.Parameters)
						if (!values.ContainsKey(param.ParameterName.Substring("param".Length)))
							condiciones.Add(param);
					cmd.Parameters.Clear();
					foreach (KeyValuePair<string, object> value in values)
					{
						cmd.Parameters.Add("param" + value.Key, value.Value);
					}
					condiciones.ForEach(param => cmd.Parameters.Add(param));

					cmd.CommandText = sb.ToString();
					var res = cmd.ExecuteScalar();
					return ! (res is DBNull);
				}
			}
			catch (Exception ex)
			{
				LoggerError(ex);
				return false;
			}
		}

		/// <summary>
		/// With null or empty conditions the statement is "DELETE FROM table WHERE 1=1 " and
		/// removes every row. Returns true once executed; a failed context or a logged error gives
		/// false.
		/// </summary>
		public bool DeleteElements(IDataContext cntx, string tableName, Dictionary<string, object> conditions)
		{
			long tickStart = TimeMonitor.Ticks;

			try
			{
				var client = cntx as Oracle10gContext;
				if (!OkContext(client))
					return false;

				using (OracleCommand cmd = client.Conexion.CreateCommand())
				{
					cmd.Transaction = client.Transaccion;
					cmd.CommandText = string.Format("DELETE FROM {0} WHERE 1=1" + esp, tableName);
					SetConditions(cmd, conditions);

					if (Logger.DebugEnabled)
						Logger.Debug("DeleteElements: {0} ms.", TimeMonitor.ToMilliseconds(TimeMonitor.Ticks - tickStart));

					cmd.ExecuteNonQuery();
					DisposeParameters(cmd.Parameters);
					return true;
				}
			}
			catch (Exception ex)
			{
				LoggerError(ex);
				return false;
			}
		}

		#endregion
	}
}
