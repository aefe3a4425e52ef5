using System;
using System.Collections.Generic;

namespace core
{
	/// <summary>Who was present, by zone, at one time.</summary>
	public class InfoPresencia
	{
		private readonly Dictionary<int, DoubleBitArray> zonasEmpleados = new Dictionary<int, DoubleBitArray>();

		public InfoPresencia(DateTime fecha)
		{
			Fecha = fecha;
		}

		public DateTime Fecha { get; private set; }

		public IDictionary<int, DoubleBitArray> ZonasEmpleados
		{
			get { return zonasEmpleados; }
		}

		public void Add(int zona, SPEC.Util.BitArray empleados, SPEC.Util.BitArray visitas)
		{
			zonasEmpleados[zona] = new DoubleBitArray { Empleados = empleados, Visitas = visitas };
		}
	}

	/// <summary>The employees and the visitors present in a zone.</summary>
	public class DoubleBitArray
	{
		public SPEC.Util.BitArray Empleados { get; set; }
		public SPEC.Util.BitArray Visitas { get; set; }
	}

	/// <summary>An access profile's day bands for a year and a reader.</summary>
	public class PerfilAccesosData
	{
		public int IdPerfil { get; set; }
		public int Ano { get; set; }
		public int IdLec { get; set; }
		public byte[] FranjasDia { get; set; }
	}
}
