/*
 * Exercises the adapter's generic table calls against the shared database: saving rows by key,
 * reading them back in order, deleting by key, and filtering with list values or with
 * InfoCondition entries whose field is a SQL expression. The last test builds adapters from
 * altered connection strings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using core;
using SPEC.Util.DataProviders;
using Xunit;

namespace DataProviders.Oracle10g.Tests
{
	public class GenericTests
	{
		/// <summary>
		/// Reads the NAME column of each row, in the table's row order, so assertions can compare
		/// ordered name lists.
		/// </summary>
		static string[] Names(DataTable table)
		{
			return table.Rows.Cast<DataRow>().Select(r => (string)r["NAME"]).ToArray();
		}

		[Fact]
		public void GetElements_SaveElement_DeleteElements()
		{
			Db.Run((db, cntx) =>
			{
				db.DeleteElements(cntx, "AppData", Db.Where("IDTYPE", 92));
				var key = new Dictionary<string, object> { { "IDTYPE", 92 }, { "IDELEM", 1 } };
				Assert.True(db.SaveElement(cntx, "AppData", new Dictionary<string, object>(key) { { "NAME", "nuevo" } }, key));
				Assert.True(db.SaveElement(cntx, "AppData", new Dictionary<string, object>(key) { { "NAME", "cambiado" } }, key));
				key["IDELEM"] = 2;
				Assert.True(db.SaveElement(cntx, "AppData", new Dictionary<string, object>(key) { { "NAME", "otro" } }, key));
				// Values without key fields still update the row the key picks, replacing "otro";
				// two saves under one key leave one row, so the read below sees only two.
				Assert.True(db.SaveElement(cntx, "AppData", new Dictionary<string, object> { { "NAME", "por clave" } }, key));
				Assert.Equal(new[] { "cambiado", "por clave" }, Names(db.GetElements(cntx, "AppData", Db.Where("IDTYPE", 92), "IDELEM")));

				Assert.True(db.DeleteElements(cntx, "AppData", key));
				Assert.Equal(new[] { "cambiado" }, Names(db.GetElements(cntx, "AppData", Db.Where("IDTYPE", 92), null)));
			});
		}

		[Fact]
		public void GetElements_ListAndFunctionConditions()
		{
			DateTime day = new DateTime(2031, 7, 1);
			Db.Run((db, cntx) =>
			{
				db.EliminarMarcajes(cntx, 1014, DateTime.MinValue, DateTime.MinValue);
				var ids = new List<int>();
				foreach (var (minutes, tipo) in new[] { (480, 5), (630, 1), (1065, 4) })
				{
					var mar = new InfoMarcaje { IDPersona = 1014, FechaHora = day.AddMinutes(minutes), Tipo = (TipoMarcaje)tipo };
					db.GuardarMarcaje(cntx, mar);
					ids.Add(mar.IDMarcaje);
				}
				// Filters person 1014's punches by one extra condition stored under the key "C"
				// and returns their TIPO values in FECHA order; TIPO comes back as a decimal,
				// hence the double cast.
				Func<string, string, object, int[]> select = (field, condition, value) => db.GetElements(cntx, "MARCAJES",
					new Dictionary<string, object> { { "IDPER", 1014 }, { "C", new InfoCondition { Operator = "AND", Field = field, Condition = condition, Value = value } } },
					"FECHA").Rows.Cast<DataRow>().Select(r => (int)(decimal)r["TIPO"]).ToArray();

				// Punches sit at 480, 630 and 1065 minutes with types 5, 1 and 4, so only 630 and
				// 1065 pass >= 600, giving 1 and 4.
				Assert.Equal(new[] { 1, 4 }, select("minutes(FECHA)", ">=", 600));
				// 5 & 4 = 4 and 4 & 4 = 4, while 1 & 4 = 0.
				Assert.Equal(new[] { 5, 4 }, select("BITAND(TIPO, 4)", "=", 4));
				// 5 | 4 = 5 and 1 | 4 = 5, while 4 | 4 = 4.
				Assert.Equal(new[] { 5, 1 }, select("BITOR(TIPO,4)", "=", 5));

				// A list value matches any of its items; saved ids are above zero, so the 2500
				// negative ids match nothing and only the first two real ids come back.
				var many = Enumerable.Range(1, 2500).Select(i => -i).Concat(ids.Take(2)).ToList();
				DataTable rows = db.GetElements(cntx, "MARCAJES", Db.Where("IDMAR", many), "IDMAR");
				Assert.Equal(ids.Take(2), rows.Rows.Cast<DataRow>().Select(r => (int)(decimal)r["IDMAR"]));
			});
		}

		[Fact]
		public void Create_FailingConnectionGivesNull_MemcachedNameTakenOut()
		{
			// A second Password entry makes the login fail; Create is expected to return null
			// rather than throw.
			Assert.Null(Oracle10gWrapper.Create(Db.Connection + ";Password=wrong"));

			IDataAdapter db = Oracle10gWrapper.Create("memcachedName=cache1;" + Db.Connection);
			Assert.NotNull(db);
			IDataContext cntx = db.CreateContext();
			Assert.True(cntx.TestConnection());
			Assert.True(cntx.Close());
		}
	}
}
