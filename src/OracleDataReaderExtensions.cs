/*
 * Extension methods for an Oracle data reader: one sets the reader's fetch buffer from a row
 * count, the other copies a binary column into a byte array. The fetch-size method reads a
 * non-public row-size field through reflection. That field is looked up once and dropped if
 * reading it ever fails.
 */
using System;
using System.IO;
using System.Reflection;
using Oracle.DataAccess.Client;

namespace DataProviders.Oracle10g
{
    internal static class OracleDataReaderExtensions
    {
        private const int BufferSize = 8192;
        private const int DefaultRowSize = 1024;
        private static FieldInfo _fiRowSize;

        static OracleDataReaderExtensions()
        {
            try
            {
                // GetField returns null when the field is absent, and any exception leaves it
                // null, so SetFetchSize then falls back to DefaultRowSize.
                _fiRowSize = typeof(OracleDataReader).GetField("m_rowSize", BindingFlags.NonPublic|BindingFlags.Instance);
            }
            catch
            {
            }
        }

        public static void SetFetchSize(this OracleDataReader reader, int rows)
        {
            long rowSize = 0;

            if (_fiRowSize != null)
            {
                try
                {
                    rowSize = (long)_fiRowSize.GetValue(reader);
                }
                catch
                {
                    // Clearing the field makes every later call skip reflection and use
                    // DefaultRowSize.
                    _fiRowSize = null;
                }
            }

            if (rows <= 0)
                rows = 1;

            // FetchSize is in bytes. For example, 50 rows with an unknown row size gives 1024 * 50
            // = 51200.
            reader.FetchSize = Math.Abs((rowSize == 0 ? DefaultRowSize : rowSize) * rows);
        }

        public static byte[] GetBlob(this OracleDataReader reader, int columnIndex)
        {
            if (reader.IsDBNull(columnIndex))
                return null;

            using (var stream = new MemoryStream())
            {
                var buffer  = new byte[BufferSize];
                var offset  = 0L;
                long size;

                // Reads continue while each chunk fills the buffer, and a short or empty read ends
                // the loop. For example, a 20000-byte value is read as 8192, 8192 and then 3616
                // bytes.
                do
                {
                    size = reader.GetBytes(columnIndex, offset, buffer, 0, BufferSize);

                    stream.Write(buffer, 0, (int)size);
                    offset += size;
                }
                while (size == BufferSize);

                // The stream's internal buffer is returned without copying only when its length
                // matches the data exactly. Otherwise ToArray makes a trimmed copy.
                var bytes = stream.GetBuffer();
                if (stream.Length == bytes.Length)
                    return bytes;
                return stream.ToArray();
            }
        }
    }
}
