/*
 * Data holder for a company under a contract: a numeric Rut with a text Dv, names, address,
 * contact text and location ids. The four location ids are nullable, and Activo is an int rather
 * than a bool.
 */
namespace VigiaencriptaInstanciaWfpEndpoins.Models
{
    public class Empresa
    {
        public int IdContrato { get; set; }
        public int Rut { get; set; }
        public string Dv { get; set; }
        public string RazonSocial { get; set; }
        public string Direccion { get; set; }

        public int? IdComuna { get; set; }
        public int? IdCiudad { get; set; }
        public int? IdRegion { get; set; }
        public int? IdPais { get; set; }
        public string NombreFantasiaEmpresa { get; set; }
        public string GiroEmpresa { get; set; }
        public string EmailEmpresa { get; set; }
        public string FonoEmpresa { get; set; }
        public int Activo { get; set; }
    }
}
