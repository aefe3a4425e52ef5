/*
 * A comment record whose values are all set by its constructor and can't change afterwards, since
 * every setter is private. TipoComentario has the single member Marcaje, so Tipo can only name a
 * punch.
 */
using System;

namespace core
{
	public enum TipoComentario
	{
		Marcaje
	}

	/// <summary>A comment on a punch or a day.</summary>
	public class InfoComment
	{
		public InfoComment(int idMensaje, TipoComentario tipo, int id, DateTime dia, DateTime fecha, string texto, string usuario, string ip)
		{
			IdMensaje = idMensaje;
			Tipo = tipo;
			Id = id;
			Dia = dia;
			Fecha = fecha;
			Texto = texto;
			Usuario = usuario;
			IP = ip;
		}

		public int IdMensaje { get; private set; }
		public TipoComentario Tipo { get; private set; }
		public int Id { get; private set; }
		public DateTime Dia { get; private set; }
		public DateTime Fecha { get; private set; }
		public string Texto { get; private set; }
		public string Usuario { get; private set; }
		public string IP { get; private set; }
	}
}
