/*
 * Opens a SQL Server connection with a SQL login and returns the server's "Databases" schema
 * table, one row per database.
 */
using System.Data;
using System.Data.SqlClient;

namespace DataIntegratorShared
{
    public class DataHelper
    {
        public DataHelper()
        {
        }
        public DataTable GetCatalogs(string dbHost, string dbUsername, string dbPassword)
        {
            DataTable databaseTable = new DataTable();
            // Null arguments become empty strings, because the builder does not accept null.
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = dbHost ?? string.Empty,
                UserID = dbUsername ?? string.Empty,
                Password = dbPassword ?? string.Empty,
                ConnectTimeout = 5
            };
            string connectionString = builder.ConnectionString;
            try
            {
                using SqlConnection myconnection = new SqlConnection(connectionString);
                myconnection.Open();
                databaseTable = myconnection.GetSchema("Databases");
                myconnection.Close();
            }
            catch (System.Exception ex)
            {
                throw ex;
            }

            return databaseTable;
        }
    }
}
