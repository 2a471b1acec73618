/*
 * Maps each print-queue operation to one stored procedure call on the injected IDBService, packing
 * its arguments into a dictionary keyed by the procedure's parameter names. Save, update and
 * cleanup go through the non-query path and return its DBResponse unchanged, while fetch goes
 * through the reader path. Each method first logs a verbose entry line and adds no error handling
 * of its own, relying on the service to catch and log.
 */
using System.Collections.Generic;
using Brividor.Management.Shared.Interfaces;

namespace RenvaVik.DAL
{
    public class PrintQueueDBSvc : IPrintQueueDBSvc
    {
        ILogger _logger;
        IDBService _dbService;


        public PrintQueueDBSvc(ILogger logger, IDBService dbService)
        {
            _logger = logger;
            _dbService = dbService;
        }
        public DBResponse SavePrintRequest(string printRequest)
        {
            _logger.Verbose("Request received in method SavePrintRequest");

            Dictionary<string, object> storedProcedureParams = new Dictionary<string, object>();
            storedProcedureParams["PrintRequestData"] = printRequest;
            // When QueuePrintRequest affects no rows, DBService returns IsSuccess false with No
            // record affected instead of throwing.
            DBResponse dbResponse = _dbService.ExecuteInsertUpdateStoredProcedure("QueuePrintRequest", storedProcedureParams);

            return dbResponse;
        }

        public DBResponse UpdatePrintRequest(int recordId, int retryCount, int printStatus, int printSuccess, string errorMessage)
        {
            _logger.Verbose("Request received in method UpdatePrintRequest");

            Dictionary<string, object> storedProcedureParams = new Dictionary<string, object>();
            storedProcedureParams["Id"] = recordId;
            storedProcedureParams["RetryCount"] = retryCount;
            storedProcedureParams["PrintStatus"] = printStatus;
            storedProcedureParams["PrintSuccess"] = printSuccess;
            storedProcedureParams["ErrorMessage"] = errorMessage;
            DBResponse dbResponse = _dbService.ExecuteInsertUpdateStoredProcedure("UpdatePrintRequest", storedProcedureParams);

            return dbResponse;
        }

        public QueuedPrintRequest FetchPrintRequest(int printStatus, int updatedPrintStatus)
        {
            _logger.Verbose("Request received in method FetchPrintRequest");

            
            // The fetch path takes a Dictionary<string, int>, so both status codes are passed as
            // ints directly.
            Dictionary<string, int> storedProcedureParams = new Dictionary<string, int>();
            storedProcedureParams["PrintStatus"] = printStatus;
            storedProcedureParams["UpdatedPrintStatus"] = updatedPrintStatus;
            // With DBService the result is never null, so an empty queue or a failure shows up
            // only as default field values such as Id 0.
            QueuedPrintRequest printRequest = _dbService.ExecuteRecordFetchStoredProcedure("FetchPrintRequest", storedProcedureParams);

            return printRequest;
        }

        public DBResponse CleanUpPrintRequest(int delayBeforeMovingToError)
        {
            _logger.Verbose("Request received in method CleanUpPrintRequest");

            Dictionary<string, object> storedProcedureParams = new Dictionary<string, object>();
            storedProcedureParams["DelayBeforeMovingToError"] = delayBeforeMovingToError;
            DBResponse dbResponse = _dbService.ExecuteInsertUpdateStoredProcedure("CleanUpPrintRequest", storedProcedureParams);
            
            
            return dbResponse;
        }
    }
}
