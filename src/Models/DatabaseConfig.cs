/*
 * Fixed, get-only connection settings for an administration database: data source, initial
 * catalog, login name and password.
 */
namespace VigiaencriptaInstanciaWfpEndpoins.Models
{
    public static class DatabaseConfig
    {
        public static string AdminDataSource { get; } = "admin.vendor.example,57209";
        public static string AdminInitialCatalog { get; } = "AutoServicio";
        public static string AdminUser { get; } = "sa";
        public static string AdminPassword { get; } = "YOUR_DB_PASSWORD";
    }
}
