/*
 * Declares every operation a data provider offers. All but CreateContext and Close take the
 * IDataContext that CreateContext gives. The methods cover punches, days, typed elements,
 * comments, access punches and access profiles, presence snapshots, table backup through a stream,
 * and generic table access by dictionaries of column values. The only implementation the callers
 * here reach comes from Oracle10gWrapper.Open or Create.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using SPEC.Util.DataProviders;
using core;

namespace DataProviders
{
	/// <summary>
	/// What the program asks of a data provider: Oracle10gWrapper.Open and Create hand the adapter
	/// to their callers as this interface.
	/// </summary>
	public interface IDataAdapter
	{
		IDataContext CreateContext();
		bool Close();

		IEnumerable<InfoMarcaje> ObtenerMarcajes(IDataContext cntx, int idPersona, DateTime fechaInicial, DateTime fechaFinal);
		InfoMarcaje ObtenerMarcaje(IDataContext cntx, int IdMarcaje);
		bool GuardarMarcaje(IDataContext cntx, InfoMarcaje mar);
		bool EliminarMarcajes(IDataContext cntx, int idPersona, DateTime fromDate, DateTime toDate);
		bool EliminarMarcaje(IDataContext cntx, int IdMarcaje);
		bool ApplyABM(IDataContext cntx, DateTime dt, int idPersona, DateTime fecha,
			ArrayList toComment, ArrayList toAdd, ArrayList toDelete, ArrayList toModify);
		bool InicioRecuperacion(IDataContext cntx);
		bool FinRecuperacion(IDataContext cntx);

		bool EliminarDias(IDataContext cntx, int idPersona, DateTime fromDate, DateTime toDate);
		IList<InfoDia> ObtenerDias(IDataContext cntx, int idPersona, DateTime fechaInicial, DateTime fechaFinal);
		bool GuardarDias(IDataContext cntx, IList<InfoDia> IDs);

		IEnumerable<String> ObtenerElementos(IDataContext cntx, int iElemType);
		string ObtenerElemento(IDataContext cntx, int iElemType, int iElemId, out string strElemName);
		bool EliminarElemento(IDataContext cntx, int iElemType, int iElemId);
		bool GuardarElemento(IDataContext cntx, int iElemType, int iElemId, string elemName, string elemData);

		bool NuevoComentario(IDataContext cntx, DateTime dt, TipoComentario tipo, int id, DateTime dia,
			string texto, string user, string ip);
		bool HayComentarios(IDataContext cntx, TipoComentario tipo, int id, DateTime Dia);
		List<InfoComment> ObtenerComentarios(IDataContext cntx, TipoComentario tipo, int id, DateTime dia);

		bool CreaTablaA3(IDataContext cntx);
		bool CreaTablasAccesos(IDataContext cntx);
		/// <summary>
		/// With TMIsTrue true, the tests get back the punches whose Tipo holds the bits of
		/// tipoMarcaje; with false, those that don't. For tipoMarcaje 4, types 4 and 6 come back
		/// with true and type 1 with false.
		/// </summary>
		IList<InfoMarcaje> ObtenerMarcajesAccesos(IDataContext cntx, DateTime dtInicio, DateTime dtFin, TipoMarcaje tipoMarcaje, bool TMIsTrue);
		/// <summary>
		/// The tests read back person, incidence, terminal, reader, zone, type, card, IP and user
		/// just as they were saved.
		/// </summary>
		bool GuardarMarcajeAccesos(IDataContext cntx, InfoMarcaje marc);
		bool EliminarMarcajeAccesos(IDataContext cntx, int id);
		IList<InfoMarcaje> ObtenerAccesosPersona(IDataContext cntx, int idPersona, DateTime dtInicio, DateTime dtFin, TipoMarcaje tipoMarcaje, bool TMIsTrue);
		/// <summary>
		/// The tests show this is strictly after hora: from 8:00, the punch at 8:00 itself is left
		/// out.
		/// </summary>
		IList<InfoMarcaje> ObtenerAccesosPersonaPosterior(IDataContext cntx, int persona, DateTime hora, TipoMarcaje tipoMarcaje, bool TMIsTrue);
		/// <summary>
		/// The tests show this gives, for each person, their latest access in any of the listed
		/// zones. With zones 1 and 2, someone who punched in zone 1, then zone 2, then zone 3 comes
		/// back with the zone 2 punch.
		/// </summary>
		IList<InfoMarcaje> ObtenerAccesosZonasCorrectos(IDataContext cntx, Int32[] IdZonas, DateTime FechaMin, DateTime FechaMax, TipoMarcaje tipoMarcaje, bool TMIsTrue);
		InfoMarcaje ObtenerUltimoAccesoCorrectoPersona(IDataContext cntx, int IdPersona, DateTime FechaMin, DateTime FechaMax, TipoMarcaje tipoMarcaje, bool TMIsTrue);

		bool GuardaPerfilAccesos(IDataContext cntx, int idPerfil, int ano, int idLec, byte[] data);
		List<PerfilAccesosData> DamePerfilAccesos(IDataContext cntx, int idPerfil, int ano, int idLec);

		InfoPresencia ObtenerPresencia(IDataContext cntx, DateTime date);
		void GuardarPresencia(IDataContext cntx, List<InfoPresencia> presencia);
		void EliminarPresenciaDesde(IDataContext cntx, DateTime date);

		bool BackUpTable(IDataContext cntx, Stream writer, string tableName);
		bool RecoverTable(IDataContext cntx, Stream sreader, string tableName);

		DataTable GetElements(IDataContext cntx, string tableName, Dictionary<string, object> conditions, string order);
		bool SaveElement(IDataContext cntx, string tableName, Dictionary<string, object> values, Dictionary<string, object> conditions);
		bool DeleteElements(IDataContext cntx, string tableName, Dictionary<string, object> conditions);
	}
}
