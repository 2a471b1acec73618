/*
 * Runs named SQL Server stored procedures, binding each dictionary entry as a parameter under its
 * key. One method runs a non-query and turns the affected row count into a DBResponse. The other
 * reads rows into one QueuedPrintRequest. Each call opens its own connection through
 * InitConnection, closes it in a finally block and disposes it through using, so calls share
 * nothing but the logger. Exceptions are logged and folded into the return value instead of being
 * rethrown.
 */
using System;
using System.Collections.Generic;
using Brividor.Management.Shared.Interfaces;
using System.Data.SqlClient;
using System.Data;

namespace RenvaVik.DAL
{
    public class DBService : IDBService
    {
        ILogger _logger;

        public DBService(ILogger logger)
        {
            _logger = logger;
        }

        #region IDBService Members

        /// <summary>
        /// A null dictionary or any SQL error throws inside the inner try, so the connection is
        /// closed before the outer catch logs the error and reports failure with the exception
        /// message.
        /// </summary>
        public DBResponse ExecuteInsertUpdateStoredProcedure(string storedProcedureName,
            Dictionary<string, object> storedProcedureParams)
        {
           DBResponse dbResponse = new DBResponse();
            try
            {
                int res = 0;
                using (IDbConnection myconn = new DbConnection())
                {
                    try
                    {
                        myconn.InitConnection();
                        SqlCommand cmd = new SqlCommand();
                        cmd.Connection = myconn.ConnObj;
                        cmd.CommandText = storedProcedureName;
                        cmd.CommandType = CommandType.StoredProcedure;
                        foreach (string key in storedProcedureParams.Keys)
                        {
                            cmd.Parameters.AddWithValue(key, storedProcedureParams[key]);
                        }
                        // ExecuteNonQuery gives the number of affected rows, or -1 when the
                        // procedure reports none; for example, 1 yields Success, while 0 or -1
                        // yields No record affected.
                        res = cmd.ExecuteNonQuery();
                    }
                    finally
                    {
                        myconn.CloseConnection();
                    }
                }

                // A failed call reaches the outer catch with its own message.
                if (res > 0)
                {
                    dbResponse.IsSuccess = true;
                    dbResponse.Message = "Success";
                }
                else
                {
                    dbResponse.IsSuccess = false;
                    dbResponse.Message = "No record affected";
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex.ToString());
                dbResponse.IsSuccess = false;
                dbResponse.Message = ex.Message;
                
            }
            return dbResponse;
        }

        /// <summary>
        /// Both catches only log, so the object is always returned. It keeps its defaults (Id 0,
        /// RetryCount 0, PrintRequest null) unless a qualifying row was copied, and with several
        /// such rows the last one wins.
        /// </summary>
        public QueuedPrintRequest ExecuteRecordFetchStoredProcedure(string storedProcedureName,
            Dictionary<string, int> StoredProcedureParams)
        {
            QueuedPrintRequest printRequest = new QueuedPrintRequest();
            try
            {
                using (IDbConnection myconn = new DbConnection())
                {
                    try
                    {
                        myconn.InitConnection();
                        SqlCommand cmd = new SqlCommand();
                        cmd.Connection = myconn.ConnObj;
                        cmd.CommandText = storedProcedureName;
                        cmd.CommandType = CommandType.StoredProcedure;
                        foreach (string key in StoredProcedureParams.Keys)
                        {
                            cmd.Parameters.AddWithValue(key, StoredProcedureParams[key]);
                        }

                        SqlDataReader reader = cmd.ExecuteReader();
                        while (reader.Read())
                        {
                            // RecordsAffected counts rows changed by the procedure's statements,
                            // so a row is copied only when the procedure also changed at least one
                            // row.
                            if (reader.RecordsAffected > 0)
                            {
                                // Columns are read by position as Id, retry count, then request
                                // text; a type that doesn't match throws InvalidCastException,
                                // which is caught and logged below.
                                printRequest.Id = (int)reader[0];
                                printRequest.RetryCount = (int)reader[1];
                                printRequest.PrintRequest = (string)reader[2];
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex.ToString());
                    }
                    finally
                    {
                        myconn.CloseConnection();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex.ToString());
            }
            return printRequest;
        }
        #endregion

    }
}
