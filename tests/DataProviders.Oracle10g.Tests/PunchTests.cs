/*
 * Checks the adapter's punch calls: saving a fully filled punch and reading every field back,
 * deleting one punch or a range, applying additions, changes and deletions in one ApplyABM call,
 * continuing ids after a recovery, and the offline flag a lost context sets. Several tests first
 * clear their own person's punches, so leftovers from earlier runs don't change the counts.
 */
using System;
using System.Collections;
using System.Linq;
using core;
using Xunit;

namespace DataProviders.Oracle10g.Tests
{
	public class PunchTests
	{
		static readonly DateTime Day = new DateTime(2031, 3, 2);

		/// <summary>
		/// Fills every field the round-trip test compares; Crc is above the int range, so it is
		/// checked as a uint.
		/// </summary>
		static InfoMarcaje Punch(int persona, DateTime fecha, int id = 0, string comment = null)
		{
			return new InfoMarcaje
			{
				IDMarcaje = id, IDPersona = persona, FechaHora = fecha, Origen = (OrigenMarcaje)2, Tipo = (TipoMarcaje)5,
				Estado = (EstadoMarcaje)1, NumeroTarjeta = "T-9", IP = "10.0.0.9", Usuario = "ana", Lat = 40.5m, Long = -3.25m,
				MobileId = "m1", Crc = 4000000000, IdTerminal = 3, Comment = comment
			};
		}

		[Fact]
		public void Open_LicenceRefused_GivesNull()
		{
			// The shared connection string is expected to give null from Open and leave
			// tryToCreate false.
			Assert.Null(Oracle10gWrapper.Open(Db.Connection, out bool tryToCreate));
			Assert.False(tryToCreate);
		}

		[Fact]
		public void Create_ContextCommitsOnClose()
		{
			Assert.NotNull(Db.Adapter);
			var writer = Db.Adapter.CreateContext();
			Assert.True(writer.TestConnection());
			string data = "commit " + Guid.NewGuid();
			Assert.True(Db.Adapter.GuardarElemento(writer, 90, 1, "commit", data));
			// A second context must not yet see the value the writer has not committed.
			Db.Run((db, other) => Assert.NotEqual(data, db.ObtenerElemento(other, 90, 1, out _)));
			Assert.True(writer.Close());
			// Once the writer has closed, a new context reads the value.
			Db.Run((db, cntx) => Assert.Equal(data, db.ObtenerElemento(cntx, 90, 1, out _)));
		}

		[Fact]
		public void GuardarMarcaje_ObtenerMarcajes_GiveItBack()
		{
			Db.Run((db, cntx) =>
			{
				db.EliminarMarcajes(cntx, 1003, DateTime.MinValue, DateTime.MinValue);
				InfoMarcaje mar = Punch(1003, Day.AddHours(8));
				Assert.True(db.GuardarMarcaje(cntx, mar));
				Assert.True(mar.IDMarcaje > 0);

				InfoMarcaje read = db.ObtenerMarcaje(cntx, mar.IDMarcaje);
				// Punch never sets NumeroLector or NumeroIncidencia, and both come back as -1.
				Assert.Equal((mar.FechaHora, 1003, 3, -1, -1), (read.FechaHora, read.IDPersona, read.IdTerminal, read.NumeroLector, read.NumeroIncidencia));
				Assert.Equal(((OrigenMarcaje)2, (TipoMarcaje)5, (EstadoMarcaje)1), (read.Origen, read.Tipo, read.Estado));
				Assert.Equal(("T-9", "10.0.0.9", "ana", "m1"), (read.NumeroTarjeta, read.IP, read.Usuario, read.MobileId));
				Assert.Equal((40.5m, -3.25m, 4000000000u), (read.Lat, read.Long, read.Crc));

				// Equal bounds of Day still take in the 08:00 punch.
				Assert.Equal(new[] { mar.IDMarcaje }, db.ObtenerMarcajes(cntx, 1003, Day, Day).Select(m => m.IDMarcaje));
			});
		}

		[Fact]
		public void EliminarMarcaje_EliminarMarcajes_DeleteTheirRange()
		{
			Db.Run((db, cntx) =>
			{
				db.EliminarMarcajes(cntx, 1004, DateTime.MinValue, DateTime.MinValue);
				InfoMarcaje one = Punch(1004, Day.AddHours(8)), two = Punch(1004, Day.AddHours(9)), late = Punch(1004, Day.AddHours(20));
				foreach (var mar in new[] { one, two, late })
					db.GuardarMarcaje(cntx, mar);

				Assert.True(db.EliminarMarcaje(cntx, one.IDMarcaje));
				Assert.Null(db.ObtenerMarcaje(cntx, one.IDMarcaje));
				// Deleting an id that is already gone reports false.
				Assert.False(db.EliminarMarcaje(cntx, one.IDMarcaje));

				// Removes the 09:00 punch but keeps the 20:00 one, which falls after the 12:00
				// bound.
				Assert.True(db.EliminarMarcajes(cntx, 1004, Day, Day.AddHours(12)));
				Assert.Equal(new[] { late.IDMarcaje }, db.ObtenerMarcajes(cntx, 1004, Day, Day).Select(m => m.IDMarcaje));
			});
		}

		[Fact]
		public void ApplyABM_AddsModifiesDeletesAndComments()
		{
			Db.Run((db, cntx) =>
			{
				db.EliminarMarcajes(cntx, 1005, DateTime.MinValue, DateTime.MinValue);
				InfoMarcaje modified = Punch(1005, Day.AddHours(8)), deleted = Punch(1005, Day.AddHours(9));
				db.GuardarMarcaje(cntx, modified);
				db.GuardarMarcaje(cntx, deleted);
				modified.FechaHora = Day.AddHours(7);
				modified.Comment = "olvidó fichar";
				InfoMarcaje added = Punch(1005, Day.AddHours(18), comment: "añadido");

				// The first list is empty; the added, deleted and modified punches follow in that
				// order.
				Assert.True(db.ApplyABM(cntx, Day, 1005, Day, new ArrayList(), new ArrayList { added },
					new ArrayList { deleted }, new ArrayList { modified }));

				// 09:00 is deleted, 08:00 is moved to 07:00 and 18:00 is added.
				Assert.Equal(new[] { Day.AddHours(7), Day.AddHours(18) }, db.ObtenerMarcajes(cntx, 1005, Day, Day).Select(m => m.FechaHora));
				Assert.Equal("añadido", db.ObtenerComentarios(cntx, TipoComentario.Marcaje, added.IDMarcaje, DateTime.MinValue).Single().Texto);
				// The modified punch's Comment is stored as a comment too.
				Assert.True(db.HayComentarios(cntx, TipoComentario.Marcaje, modified.IDMarcaje, DateTime.MinValue));
			});
		}

		[Fact]
		public void FinRecuperacion_NextIdFollowsRecoveredPunches()
		{
			Db.Run((db, cntx) =>
			{
				InfoMarcaje before = Punch(1006, Day);
				db.GuardarMarcaje(cntx, before);
				// An explicit id 1000 above the last one, saved between InicioRecuperacion and
				// FinRecuperacion, must push later generated ids past it.
				int recovered = before.IDMarcaje + 1000;
				Assert.True(db.InicioRecuperacion(cntx));
				Assert.True(db.GuardarMarcaje(cntx, Punch(1006, Day, recovered)));
				Assert.True(db.FinRecuperacion(cntx));
				InfoMarcaje next = Punch(1006, Day);
				db.GuardarMarcaje(cntx, next);
				Assert.True(next.IDMarcaje > recovered);
				db.EliminarMarcajes(cntx, 1006, DateTime.MinValue, DateTime.MinValue);
			});
		}

		[Fact]
		public void ContextLost_GoesOffline_GoodContextRecovers()
		{
			// A null context gives null and sets the process-wide Offline flag; the next call with
			// a working context clears it.
			Assert.Null(Db.Adapter.ObtenerMarcaje(null, 1));
			Assert.True(core.XTime.Instance.Offline);
			Db.Run((db, cntx) => db.ObtenerMarcaje(cntx, 1));
			Assert.False(core.XTime.Instance.Offline);
		}
	}
}
