/*
 * Checks the adapter's stores other than punches: per-day records, numbered elements, comments,
 * access profiles, presence snapshots, and table backup and restore. Several tests save twice
 * under one key to show that the second save replaces the first rather than adding a row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using core;
using Xunit;

namespace DataProviders.Oracle10g.Tests
{
	public class StoreTests
	{
		[Fact]
		public void GuardarDias_ObtenerDias_EliminarDias()
		{
			DateTime monday = new DateTime(2031, 4, 7);
			Db.Run((db, cntx) =>
			{
				// first sets most optional fields; second leaves them unset.
				var first = new InfoDia(1007, monday) { idJornada = 2, TotalMinutos = 480, idAnomalia = 1, minFin = 1020, valores = new byte[] { 1, 2, 3 }, arrastraTT = 15 };
				var second = new InfoDia(1007, monday.AddDays(1)) { TotalMinutos = 400 };
				Assert.True(db.GuardarDias(cntx, new List<InfoDia> { first, second }));
				first.TotalMinutos = 470;
				// Saving first again updates its day instead of adding one, so the read shows 470.
				Assert.True(db.GuardarDias(cntx, new List<InfoDia> { first }));

				IList<InfoDia> dias = db.ObtenerDias(cntx, 1007, monday, monday.AddDays(1));
				Assert.Equal(new[] { 470, 400 }, dias.Select(d => d.TotalMinutos));
				InfoDia read = dias[0];
				// diaInicioTT is never set and reads back as null.
				Assert.Equal((monday, 2, 1, 1020, 15u, (uint?)null), (read.Fec, read.idJornada, read.idAnomalia, read.minFin, read.arrastraTT, read.diaInicioTT));
				Assert.Equal(new byte[] { 1, 2, 3 }, read.valores);
				Assert.NotEqual(read.id, dias[1].id);

				// Equal bounds remove only that day; the MinValue bounds below remove what is left
				// for the person.
				Assert.True(db.EliminarDias(cntx, 1007, monday, monday));
				Assert.Equal(new[] { monday.AddDays(1) }, db.ObtenerDias(cntx, 1007, monday, monday.AddDays(1)).Select(d => d.Fec));
				Assert.True(db.EliminarDias(cntx, 1007, DateTime.MinValue, DateTime.MinValue));
				Assert.Empty(db.ObtenerDias(cntx, 1007, monday, monday.AddDays(1)));
			});
		}

		[Fact]
		public void GuardarElemento_ObtenerElementos_EliminarElemento()
		{
			Db.Run((db, cntx) =>
			{
				Assert.True(db.GuardarElemento(cntx, 91, 1, "uno", "<a>ñ</a>"));
				Assert.True(db.GuardarElemento(cntx, 91, 2, "dos", "<b/>"));
				// Saving id 2 again replaces its data, so only "<c/>" remains for it.
				Assert.True(db.GuardarElemento(cntx, 91, 2, "dos", "<c/>"));

				Assert.Equal("<a>ñ</a>", db.ObtenerElemento(cntx, 91, 1, out string name));
				Assert.Equal("uno", name);
				// ObtenerElementos returns the data alone, here in the order of ids 1 and 2.
				Assert.Equal(new[] { "<a>ñ</a>", "<c/>" }, db.ObtenerElementos(cntx, 91));

				Assert.True(db.EliminarElemento(cntx, 91, 1));
				// A missing element gives null data and a null name.
				Assert.Null(db.ObtenerElemento(cntx, 91, 1, out name));
				Assert.Null(name);
			});
		}

		[Fact]
		public void NuevoComentario_HayComentarios_ObtenerComentarios()
		{
			DateTime dia = new DateTime(2031, 5, 6);
			const TipoComentario Dia = (TipoComentario)1;
			Db.Run((db, cntx) =>
			{
				// Clears earlier comments directly from MENSAJES, where TIPO 1 matches the Dia
				// cast.
				db.DeleteElements(cntx, "MENSAJES", new Dictionary<string, object> { { "TIPO", 1 }, { "ID", 1009 } });
				Assert.False(db.HayComentarios(cntx, Dia, 1009, dia));
				Assert.True(db.NuevoComentario(cntx, dia, Dia, 1009, dia, "revisar", "ana", "10.1.1.1"));
				// This comment has MinValue as its day and is kept apart from dated ones.
				Assert.True(db.NuevoComentario(cntx, dia, Dia, 1009, DateTime.MinValue, "sin día", "luis", null));

				Assert.True(db.HayComentarios(cntx, Dia, 1009, dia));
				// A lookup by day returns only the dated comment; the last assertion shows
				// MinValue matches only the undated one.
				InfoComment comment = db.ObtenerComentarios(cntx, Dia, 1009, dia).Single();
				Assert.Equal((Dia, 1009, dia, "revisar", "ana", "10.1.1.1"),
					(comment.Tipo, comment.Id, comment.Dia, comment.Texto, comment.Usuario, comment.IP));
				Assert.Equal("sin día", db.ObtenerComentarios(cntx, Dia, 1009, DateTime.MinValue).Single().Texto);
			});
		}

		[Fact]
		public void GuardaPerfilAccesos_DamePerfilAccesos()
		{
			Db.Run((db, cntx) =>
			{
				Assert.True(db.GuardaPerfilAccesos(cntx, 1011, 2031, 4, new byte[] { 1 }));
				// Same person, year and reader key, so the second save replaces the bands and
				// leaves one row.
				Assert.True(db.GuardaPerfilAccesos(cntx, 1011, 2031, 4, new byte[] { 7, 8 }));
				PerfilAccesosData perfil = db.DamePerfilAccesos(cntx, 1011, 2031, 4).Single();
				Assert.Equal((1011, 2031, 4), (perfil.IdPerfil, perfil.Ano, perfil.IdLec));
				Assert.Equal(new byte[] { 7, 8 }, perfil.FranjasDia);
			});
		}

		[Fact]
		public void GuardarPresencia_ObtenerPresencia_EliminarPresenciaDesde()
		{
			DateTime fecha = new DateTime(2040, 1, 1, 10, 0, 0);
			Db.Run((db, cntx) =>
			{
				var presencia = new InfoPresencia(fecha);
				// Zone 3 gets only employee bits and zone 4 only visitor bits.
				presencia.Add(3, SPEC.Util.BitArray.fromByteArray(1, new byte[] { 9, 5, 0, 1, 0 }), null);
				presencia.Add(4, null, SPEC.Util.BitArray.fromByteArray(0, new byte[] { 2 }));
				db.GuardarPresencia(cntx, new List<InfoPresencia> { presencia });

				InfoPresencia read = db.ObtenerPresencia(cntx, fecha);
				Assert.Equal(new[] { 3, 4 }, read.ZonasEmpleados.Keys.OrderBy(k => k));
				// The stored employee bits are expected as {5, 0, 1}, not the bytes passed in.
				Assert.Equal(new byte[] { 5, 0, 1 }, read.ZonasEmpleados[3].Empleados.CompressedBits);
				// A null half stays null after the round trip.
				Assert.Null(read.ZonasEmpleados[3].Visitas);
				Assert.Equal(new byte[] { 2 }, read.ZonasEmpleados[4].Visitas.CompressedBits);

				db.EliminarPresenciaDesde(cntx, fecha);
				// Removing from fecha onward takes this snapshot; a later read gives an empty zone
				// map, not null.
				Assert.Empty(db.ObtenerPresencia(cntx, fecha).ZonasEmpleados);
			});
		}

		[Fact]
		public void BackUpTable_RecoverTable_RestoresEmptiedTable()
		{
			Db.Run((db, cntx) =>
			{
				db.GuardaPerfilAccesos(cntx, 1013, 2031, 1, new byte[] { 4, 2 });
				var backup = new MemoryStream();
				Assert.True(db.BackUpTable(cntx, backup, "PERFILACCESOS"));
				// Null conditions are expected to empty the whole table.
				Assert.True(db.DeleteElements(cntx, "PERFILACCESOS", null));
				Assert.Empty(db.DamePerfilAccesos(cntx, 1013, 2031, 1));

				// Writing left the stream at its end; rewinding lets RecoverTable read the backup
				// from the start.
				backup.Position = 0;
				Assert.True(db.RecoverTable(cntx, backup, "PERFILACCESOS"));
				Assert.Equal(new byte[] { 4, 2 }, db.DamePerfilAccesos(cntx, 1013, 2031, 1).Single().FranjasDia);
			});
		}
	}
}
