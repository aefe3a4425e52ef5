using System;

namespace core
{
	/// <summary>A person's day: its schedule, minutes worked, anomaly and the values worked out for it.</summary>
	public class InfoDia
	{
		public InfoDia(int idPersona, DateTime dia)
		{
			this.idPersona = idPersona;
			Fec = dia;
		}

		public int idPersona;
		public DateTime Fec;
		public int id;
		public int idJornada;
		public int TotalMinutos;
		public int idAnomalia;
		public int minFin;
		public byte[] valores;
		public uint? arrastraTT;
		public uint? diaInicioTT;
		public uint? arrastraWA;
		public uint? diaInicioWA;
		public uint? arrastraWO;
		public uint? diaInicioWO;
	}
}
