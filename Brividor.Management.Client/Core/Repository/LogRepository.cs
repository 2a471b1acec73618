/*
 * Stores log events as JSON rows in the SerializedEvents table, and reads or deletes rows older
 * than a cutoff time. The Dapper pair takes an optional transaction from BeginTransaction, so a
 * caller can read a batch of up to 500 rows ordered by Id and delete exactly those rows by Id in
 * one commit.
 */
using Brividor.Management.Client.Core.Model;
using Brividor.Management.Shared.Interfaces;
using Brividor.Management.Shared.Models.Logging;
using Dapper;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Brividor.Management.Client.Core.Repository
{
    public class LogRepository : AbstractSQLiteClient
    {
        public LogRepository(string connection_string, ILogger logger): base(connection_string, logger)
        {

        }

        public async Task SaveEvents(IEnumerable<ServerLogEvent> events)
        {
            // Count() enumerates the sequence once here and the loop enumerates it again; an empty
            // input returns without opening a transaction.
            if (events.Count() == 0)
                return;

            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                // All inserts commit together; if any insert throws, the transaction is disposed
                // uncommitted and none of the batch is kept.
                using (var trans = conn.BeginTransaction())
                {
                    cmd.CommandText = "INSERT INTO SerializedEvents(Data, Timestamp) VALUES(@Data, @Timestamp)";
                    cmd.Prepare();

                    foreach (var evt in events)
                    {
                        cmd.Parameters.AddWithValue("@Data", JsonConvert.SerializeObject(evt));
                        // Timestamp is the insert time in UTC, not a time taken from the event, so
                        // age cutoffs measure time spent in the store.
                        cmd.Parameters.AddWithValue("@Timestamp", DateTime.UtcNow);
                        await cmd.ExecuteNonQueryAsync();
                        // Clearing lets the same prepared command be rebound with fresh values for
                        // the next event instead of accumulating duplicate parameters.
                        cmd.Parameters.Clear();
                    }

                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// Returns at most 500 rows that are older than limit.
        /// </summary>
        public async Task<IEnumerable<ServerLogEvent>> RetrievePastEventsAsync(DateTime limit, CancellationToken token)
        {
            List<ServerLogEvent> rnt = new List<ServerLogEvent>();
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                // There is no ORDER BY, so when more than 500 rows qualify, SQLite decides which
                // ones come back.
                cmd.CommandText = "SELECT * FROM SerializedEvents WHERE Timestamp < @limit LIMIT 500";
                cmd.Parameters.AddWithValue("@limit", limit);
                using (var rdr = await cmd.ExecuteReaderAsync(token))
                {
                    while (await rdr.ReadAsync(token))
                    {
                        String data = (String)rdr["Data"];
                        ServerLogEvent item = JsonConvert.DeserializeObject<ServerLogEvent>(data);

                        rnt.Add(item);
                    }
                }
            }

            return rnt;
        }

        /// <summary>
        /// Returns at most 500 rows older than limit, oldest first.
        /// </summary>
        public async Task<IEnumerable<SerializedEvents>> RetrievePastEventsDapperAsync(DateTime limit, SQLiteTransaction trans = null)
        {
            return await conn.QueryAsync<SerializedEvents>("SELECT Id, Data, Timestamp FROM SerializedEvents WHERE Timestamp < @limit ORDER BY Id LIMIT 500", new { limit }, trans);
        }

        /// <summary>
        /// Deletes the given rows by their Id.
        /// </summary>
        public async Task DeletePastEventsDapperAsync(IEnumerable<SerializedEvents> evts, SQLiteTransaction trans = null)
        {
            // Dapper runs the statement once per element of evts, binding @Id from each element's
            // Id.
            await conn.ExecuteAsync("DELETE FROM SerializedEvents WHERE Id = @Id", evts, trans);
        }

        public async Task DeletePastEventsAsync(DateTime limit, int count)
        {
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                // Removes every row older than limit in one statement, with no batch cap.
                cmd.CommandText = "DELETE FROM SerializedEvents where Timestamp < @limit";
                cmd.Parameters.AddWithValue("@limit", limit);
                await cmd.ExecuteNonQueryAsync();
            }
        }
    }
}
