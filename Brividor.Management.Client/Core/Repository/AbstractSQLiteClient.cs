/*
 * Base for SQLite-backed repositories: the constructor opens one connection that derived classes
 * use through the protected conn field, and Dispose closes it. Callers can group commands with
 * BeginTransaction or compact the file with VaccuumDatabase.
 */
using System;
using System.Data.SQLite;
using Brividor.Management.Shared.Interfaces;

namespace Brividor.Management.Client.Core.Repository
{
    public abstract class AbstractSQLiteClient: IDisposable
    {
        protected SQLiteConnection conn;
        /// <summary>
        /// Static, so every instance shares the logger passed to the most recent constructor.
        /// </summary>
        protected static ILogger _logger;

        public SQLiteTransaction BeginTransaction()
        {
            _logger.Verbose("Begin transaction");
            return conn.BeginTransaction();
        }

        public AbstractSQLiteClient(string connection_string, ILogger logger)
        {
            _logger = logger;
            if(string.IsNullOrWhiteSpace(connection_string))
            {
                // Blank or whitespace-only strings are rejected as well as null, before any
                // connection object exists.
                throw new ArgumentNullException("connection_string");
            }

            conn = new SQLiteConnection(connection_string);
            _logger.Verbose($"Connect to DB {connection_string}");
            conn.Open();
            _logger.Verbose($"Database version: {conn.ServerVersion}");
        }

        public void VaccuumDatabase()
        {
            _logger.Verbose("Vacuum database");
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "VACUUM";
                cmd.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            if(conn != null)
            {
                _logger.Verbose($"Disconnect from DB {conn.ConnectionString}");
                conn.Dispose();
            }
        }
    }
}
