namespace VigiaencriptaInstanciaWfpEndpoins.Models
{
    /// <summary>
    /// One user and company pair of an instance, read by CargarDatos to grant the contract's
    /// modules in admin.
    /// </summary>
    public class EmpresaUsuario
    {
        public int RutCliente { get; set; }
        public int Rut { get; set; }
        public string Usuario { get; set; }
        public int IdUsuario { get; set; }
        public int IdEmpresa { get; set; }
        public string NombreFantasia { get; set; }
    }
}
