namespace VigiaencriptaInstanciaWfpEndpoins.Models
{
    /// <summary>
    /// Login stores the bearer token here after sign-in; Main sends it on every upload.
    /// </summary>
    public static class VariablesGlobales
    {
        public static string Token { get; set; }
    }
}
