/*
 * Contract for running a stored procedure by name, either as a write returning DBResponse or as a
 * fetch of one queued print row.
 */
using System.Collections.Generic;

namespace RenvaVik.DAL
{
    public interface IDBService
    {
        DBResponse ExecuteInsertUpdateStoredProcedure(string storedProcedureName, 
            Dictionary<string, object> StoredProcedureParams);
        QueuedPrintRequest ExecuteRecordFetchStoredProcedure(string storedProcedureName,
            Dictionary<string, int> StoredProcedureParams);
    }
}
