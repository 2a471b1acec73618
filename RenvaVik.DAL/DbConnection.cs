using System.Linq;
using System.Data.SqlClient;
using System.Configuration;
using System.Data;

namespace RenvaVik.DAL
{
    public class DbConnection : IDbConnection
    {
        public SqlConnection ConnObj { get; private set; }

        /// <summary>
        /// Need to be call from calling program while SqlConnection disposal
        /// </summary>
        public void CloseConnection()
        {
            // ConnObj is null until InitConnection is called, so both close paths tolerate an
            // uninitialised object.
            if (this.ConnObj != null)
            {
                this.ConnObj.Close();
            }
        }

        /// <summary>
        /// Takes care of Closing and Disposing SqlConnection... 
        /// But before that calling program has to use using/finally to ensure this called at the end.
        /// </summary>
        public void Dispose()
        {
            // Close before Dispose is harmless when CloseConnection already ran, since closing a
            // closed SqlConnection is allowed.
            if (this.ConnObj != null)
            {
                this.ConnObj.Close();
                this.ConnObj.Dispose();
            }
        }

        public void InitConnection()
        {
            // Throws NullReferenceException when the APSQueueConnStr entry is missing from the
            // config file.
            string connString = ConfigurationManager.ConnectionStrings["APSQueueConnStr"].ConnectionString;
            this.ConnObj = new SqlConnection(connString);
            // The connection is opened immediately, so callers get an open connection or an
            // exception.
            this.ConnObj.Open();
        }
    }
}
