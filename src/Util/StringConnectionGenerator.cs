/*
 * Builds SQL Server login connection strings from server, database, user and password, inserting
 * each value verbatim.
 */
namespace VigiaencriptaInstanciaWfpEndpoins.Util
{
    public class StringConnectionGenerator
    {
        /// <summary>
        /// Uses a SQL login rather than Windows authentication, and validates the server certificate.
        /// </summary>
        public string GetEntityConnectionString(string server, string database, string user, string password)
        {
            return $"Server={server};Database={database};user={user};password={password};Trusted_Connection=False;TrustServerCertificate=False";
        }
        /// <summary>
        /// Pooling runs from 0 to 10024 connections with a 40-second connect timeout, and Persist
        /// Security Info=False keeps the password out of the opened connection's ConnectionString.
        /// </summary>
        public string GetMsSqlConnectionString(string dataSource, string initialCatalog, string user, string password) =>
            $"Data Source= {dataSource};Min Pool Size=0;Max Pool Size=10024;Pooling=true;Initial Catalog={initialCatalog};Persist Security Info=False;User ID={user};Password={password};Connect Timeout=40";
    }
}
