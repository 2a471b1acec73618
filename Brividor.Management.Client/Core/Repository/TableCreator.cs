/*
 * Prepares an SQLite database by setting full auto-vacuum and creating the SerializedEvents table
 * only if it is absent, so running it on an existing database keeps its rows.
 */
using System;
namespace Brividor.Management.Client.Core.Repository
{
    using Brividor.Management.Shared.Interfaces;
    using System;
    using System.Data.SQLite;
    using System.Xml.Serialization;

    public class TableCreator : AbstractSQLiteClient
    {
        public TableCreator(ILogger logger, String connection_string): base(connection_string, logger)
        {
            if(logger == null)
            {
                throw new System.ArgumentNullException("logger");
            }
            // Overwrites the static logger shared by every AbstractSQLiteClient instance.
            TableCreator._logger = logger;
        }

        public void CreateBaseTables()
        {
            _logger.Warning("Set AUTO_VACCUUM = FULL");
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                // Runs before the table is created because SQLite changes auto_vacuum from none
                // only while the database has no tables, or through a later VACUUM.
                cmd.CommandText = "PRAGMA auto_vacuum = FULL";
                cmd.ExecuteNonQuery();

                _logger.Verbose("Create SerializedEvents table");
                cmd.CommandText = "CREATE TABLE IF NOT EXISTS SerializedEvents(Id INTEGER PRIMARY KEY AUTOINCREMENT, Data TEXT NOT NULL, Timestamp DATETIME NOT NULL)";
                cmd.ExecuteNonQuery();
            }
        }
    }
}
