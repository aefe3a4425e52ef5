/*
 * Opens an Oracle connection and starts one transaction on it, paired with an adapter that callers
 * read through Db. Instances come only from CreateContext, and callers do their work through
 * Conexion and Transaccion. Close then commits and releases both, and TestConnection reports
 * whether the pair is usable.
 */
using System;
using System.Data;
using Oracle.DataAccess.Client;

using SPEC.Util.DataProviders;

namespace DataProviders.Oracle10g
{
    public class Oracle10gContext : IDataContext
    {
        OracleConnection conn;
        OracleTransaction tran;
        IDataAdapter theDb;

        public IDataAdapter Db { get { return theDb; } }
        private Oracle10gContext()
        {
            theDb = null;
            conn = null;
            tran = null;
        }

        /// <summary>
        /// Opening errors are logged, not thrown, so an object is still returned. If Open or
        /// BeginTransaction fails, conn may be set while tran is null, and callers must check
        /// TestConnection.
        /// </summary>
        private Oracle10gContext(IDataAdapter db, string ConnString)
        {
            try
            {
                theDb = db;
                conn = new OracleConnection(ConnString);
                conn.Open();
                tran = conn.BeginTransaction();
            }
            catch (Exception exc)
            {
                Oracle10gWrapper.LoggerError(exc, null);
            }
        }

        /// <summary>
        /// Close always commits and never rolls back. Calling it again after success returns true,
        /// since both fields are already null.
        /// </summary>
        public bool Close()
        {
            try
            {
                if (tran != null)
                {
                    tran.Commit();
                    tran.Dispose();
                    tran = null;
                }
                if (conn != null)
                {
                    conn.Close();
                    conn.Dispose();
                    conn = null;
                }
                theDb = null;
                return true;
            }
            catch (Exception exc)
            {
                Oracle10gWrapper.LoggerError(exc, null);
                // Any failure in commit or release returns false; the transaction (not committed) and
                // the connection are still released.
                if (tran != null)
                    tran.Dispose();
                if (conn != null)
                    conn.Dispose();
                tran = null;
                conn = null;
                return false;
            }
        }
        public bool TestConnection()
        {
            // Checking tran as well as the state catches a context whose open succeeded but whose
            // BeginTransaction failed.
            return (conn != null && conn.State == ConnectionState.Open && tran != null);
        }
        public OracleConnection Conexion { get { return conn; } }
        public OracleTransaction Transaccion { get { return tran; } }
        internal static IDataContext CreateContext(IDataAdapter db, string connString)
        {
            return new Oracle10gContext(db, connString);
        }
    }
}
