// Stand-in for Oracle.DataAccess.Types.OracleBlob: the bytes of a BLOB column as read.
using System;

namespace Oracle.DataAccess.Types
{
	public sealed class OracleBlob : IDisposable
	{
		private readonly byte[] value;

		internal OracleBlob(byte[] value)
		{
			this.value = value;
		}

		public bool IsNull
		{
			get { return value == null; }
		}

		public byte[] Value
		{
			get { return value; }
		}

		public void Close()
		{
		}

		public void Dispose()
		{
		}
	}
}
