/*
 * xUnit tests of the access-punch methods. The lambda given to Db.Run receives an adapter and a
 * context. Each test first deletes the access punches of its own people so that earlier runs can't
 * change the results. It then saves punches with the same terminal, reader, card, IP and user, and
 * checks which ones come back by hour or zone for the Acceso bit with TMIsTrue both true and
 * false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using core;
using SPEC.Util.DataProviders;
using Xunit;

namespace DataProviders.Oracle10g.Tests
{
	public class AccessTests
	{
		static readonly DateTime Day = new DateTime(2032, 6, 1);
		/// <summary>
		/// Types 4 and 6 (4 plus 2) hold this bit; type 1 doesn't.
		/// </summary>
		static readonly TipoMarcaje Acceso = (TipoMarcaje)4;

		static InfoMarcaje Access(IDataAdapter db, IDataContext cntx, int persona, int zona, DateTime fecha, int tipo)
		{
			// The id starts at 0, and incidence -1, terminal 2 and reader 3 are the values checked
			// on read-back.
			var marc = new InfoMarcaje(0, persona, -1, 2, 3, fecha, (OrigenMarcaje)1, (TipoMarcaje)tipo, (EstadoMarcaje)0, "T1", "10.2.2.2", "bob", null) { IdZona = zona };
			Assert.True(db.GuardarMarcajeAccesos(cntx, marc));
			return marc;
		}

		static void Clean(IDataAdapter db, IDataContext cntx, params int[] personas)
		{
			// Removes these people's rows from NMarcajesAccesos so that each test starts from
			// none.
			db.DeleteElements(cntx, "NMarcajesAccesos", Db.Where("IDPER", personas));
		}

		[Fact]
		public void MarcajesAccesos_SavedReadByEachReaderAndDeleted()
		{
			Db.Run((db, cntx) =>
			{
				Assert.True(db.CreaTablasAccesos(cntx));
				Clean(db, cntx, 1010);
				// The three punches are at 8h in zone 5 with type 4, at 9h in zone 5 with type 1,
				// and at 10h in zone 6 with type 6. The true queries expect hours 8 and 10, and
				// the false ones hour 9.
				Access(db, cntx, 1010, 5, Day.AddHours(8), 4);
				Access(db, cntx, 1010, 5, Day.AddHours(9), 1);
				Access(db, cntx, 1010, 6, Day.AddHours(10), 6);
				DateTime end = Day.AddDays(1);

				IList<InfoMarcaje> ok = db.ObtenerMarcajesAccesos(cntx, Day, end, Acceso, true);
				Assert.Equal(new[] { 8, 10 }, ok.Select(m => m.FechaHora.Hour));
				InfoMarcaje first = ok[0];
				Assert.Equal((1010, -1, 2, 3, 5, (TipoMarcaje)4, "T1", "10.2.2.2", "bob"),
					(first.IDPersona, first.NumeroIncidencia, first.IdTerminal, first.NumeroLector, first.IdZona, first.Tipo, first.NumeroTarjeta, first.IP, first.Usuario));
				Assert.Equal(new[] { 9 }, db.ObtenerMarcajesAccesos(cntx, Day, end, Acceso, false).Select(m => m.FechaHora.Hour));
				Assert.Equal(new[] { 8, 10 }, db.ObtenerAccesosPersona(cntx, 1010, Day, end, Acceso, true).Select(m => m.FechaHora.Hour));
				Assert.Equal(new[] { 9 }, db.ObtenerAccesosPersona(cntx, 1010, Day, end, Acceso, false).Select(m => m.FechaHora.Hour));
				// Starting from 8:00, the 8:00 punch itself is left out, so true gives only 10h
				// and false only 9h.
				Assert.Equal(new[] { 10 }, db.ObtenerAccesosPersonaPosterior(cntx, 1010, Day.AddHours(8), Acceso, true).Select(m => m.FechaHora.Hour));
				Assert.Equal(new[] { 9 }, db.ObtenerAccesosPersonaPosterior(cntx, 1010, Day.AddHours(8), Acceso, false).Select(m => m.FechaHora.Hour));
				Assert.Equal(10, db.ObtenerUltimoAccesoCorrectoPersona(cntx, 1010, Day, end, Acceso, true).FechaHora.Hour);
				Assert.Equal(9, db.ObtenerUltimoAccesoCorrectoPersona(cntx, 1010, Day, end, Acceso, false).FechaHora.Hour);
				Assert.Equal(new[] { 6 }, db.ObtenerAccesosZonasCorrectos(cntx, new[] { 6, 7 }, Day, end, Acceso, true).Select(m => m.IdZona));
				Assert.Equal(new[] { 9 }, db.ObtenerAccesosZonasCorrectos(cntx, new[] { 5 }, Day, end, Acceso, false).Select(m => m.FechaHora.Hour));

				// The id is the one read back, so after the delete only the 10h punch still has
				// the Acceso bit.
				Assert.True(db.EliminarMarcajeAccesos(cntx, first.IDMarcaje));
				Assert.Equal(new[] { 10 }, db.ObtenerAccesosPersona(cntx, 1010, Day, end, Acceso, true).Select(m => m.FechaHora.Hour));
			});
		}

		[Fact]
		public void ObtenerAccesosZonasCorrectos_KeepsEachPersonsLastAccess()
		{
			// Ten days after the first test's day, so that test's punches can't fall in this
			// range.
			DateTime day = Day.AddDays(10);
			Db.Run((db, cntx) =>
			{
				Clean(db, cntx, 1020, 1021);
				Access(db, cntx, 1020, 1, day.AddHours(8), 4);
				Access(db, cntx, 1020, 2, day.AddHours(12), 4);
				Access(db, cntx, 1021, 1, day.AddHours(9), 4);
				Access(db, cntx, 1020, 3, day.AddHours(13), 4);

				// Person 1020's latest punch in zones 1 or 2 is the one in zone 2 at 12h, as the
				// 13h punch is in zone 3; 1021 has only the zone 1 punch.
				var last = db.ObtenerAccesosZonasCorrectos(cntx, new[] { 1, 2 }, day, day.AddDays(1), Acceso, true);
				// Sorting makes the check independent of the order the rows come back in.
				Assert.Equal(new[] { (1020, 2), (1021, 1) }, last.Select(m => (m.IDPersona, m.IdZona)).OrderBy(p => p));
			});
		}
	}
}
