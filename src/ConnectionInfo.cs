using Microsoft.Extensions.Configuration;
using System.Data.SqlClient;

namespace ServiceAPI
{
    /// <summary>
    /// The ConnectionInfo section of appsettings.json: this service's HTTP port and the SQL Server
    /// that holds the terminals and invoices.
    /// </summary>
    public static class ConnectionInfo
    {
        public static IConfiguration Configuration { get; set; }

        public static int port => Configuration.GetValue<int>("ConnectionInfo:Port");

        public static string BuildConnectionString()
        {
            return new SqlConnectionStringBuilder
            {
                DataSource = Configuration["ConnectionInfo:Server"],
                InitialCatalog = Configuration["ConnectionInfo:Database"],
                UserID = Configuration["ConnectionInfo:UserId"],
                Password = Configuration["ConnectionInfo:Password"],
                ConnectTimeout = Configuration.GetValue("ConnectionInfo:ConnectTimeout", 15),
                Encrypt = false
            }.ConnectionString;
        }
    }
}
