/*
 * A SQL connection that callers open, close, then dispose.
 */
using System;
using System.Data.SqlClient;

namespace RenvaVik.DAL
{
    public interface IDbConnection : IDisposable
    {
        SqlConnection ConnObj { get; }
        void InitConnection();
        void CloseConnection();
    }
}
