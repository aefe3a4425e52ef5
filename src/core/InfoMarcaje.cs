/*
 * Holds a punch as the adapters save and read it. The parameterless constructor sets the three -1
 * defaults; the long one takes those values from the caller instead. Both leave IdZona, Lat, Long,
 * MobileId and Crc at their defaults to be set afterwards, as the access tests do with IdZona. The
 * three enums declare no members, so their values come only from casts of numbers, such as
 * (TipoMarcaje)4.
 */
using System;

namespace core
{
	public enum OrigenMarcaje
	{
	}

	/// <summary>Bit flags; the bit 4 marks an access punch.</summary>
	public enum TipoMarcaje
	{
	}

	public enum EstadoMarcaje
	{
	}

	/// <summary>A punch. IdTerminal, NumeroLector and NumeroIncidencia are -1 when there is none.</summary>
	public class InfoMarcaje
	{
		public InfoMarcaje()
		{
			IdTerminal = -1;
			NumeroLector = -1;
			NumeroIncidencia = -1;
		}

		public InfoMarcaje(int idMarcaje, int idPersona, int numeroIncidencia, int idTerminal, int numeroLector, DateTime fechaHora,
			OrigenMarcaje origen, TipoMarcaje tipo, EstadoMarcaje estado, string numeroTarjeta, string ip, string usuario, string comment)
		{
			IDMarcaje = idMarcaje;
			IDPersona = idPersona;
			NumeroIncidencia = numeroIncidencia;
			IdTerminal = idTerminal;
			NumeroLector = numeroLector;
			FechaHora = fechaHora;
			Origen = origen;
			Tipo = tipo;
			Estado = estado;
			NumeroTarjeta = numeroTarjeta;
			IP = ip;
			Usuario = usuario;
			Comment = comment;
		}

		public int IDMarcaje { get; set; }
		public int IDPersona { get; set; }
		public DateTime FechaHora { get; set; }
		public int IdTerminal { get; set; }
		public int NumeroLector { get; set; }
		public int NumeroIncidencia { get; set; }
		public int IdZona { get; set; }
		public OrigenMarcaje Origen { get; set; }
		public TipoMarcaje Tipo { get; set; }
		public EstadoMarcaje Estado { get; set; }
		public string NumeroTarjeta { get; set; }
		public string IP { get; set; }
		public string Usuario { get; set; }
		public decimal Lat { get; set; }
		public decimal Long { get; set; }
		public string MobileId { get; set; }
		public uint Crc { get; set; }
		public string Comment { get; set; }
	}
}
