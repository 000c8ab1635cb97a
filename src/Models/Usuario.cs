/*
 * Data holder for a user account under a contract: login and two Clave strings, personal and
 * contact details, location ids, role and type ids, and an ActivoContrato flag. Only
 * TipoIdentificacionNacionalUsuario is nullable, so every other numeric field reads as zero when
 * it is not set.
 */
namespace VigiaencriptaInstanciaWfpEndpoins.Models
{
    public class Usuario
    {
        #region Propiedades Base
        public int IdTipoUsuario { get; set; }
        public string LoginUsuario { get; set; }
        public string ClaveUsuario { get; set; }
        public string ClaveGoogle { get; set; }
        public string NombreUsuario { get; set; }
        public string ApellidoUsuario { get; set; }
        public string DireccionUsuario { get; set; }
        public int IdPais { get; set; }
        public string FonoUsuario { get; set; }
        public string CorreoAlternativoUsuario { get; set; }
        public int GrupoIndexador { get; set; }
        public string IdentificacionNacionalUsuario { get; set; }
        public int? TipoIdentificacionNacionalUsuario { get; set; }
        public int IdComuna { get; set; }
        public int IdRegion { get; set; }
        public int IdContrato { get; set; }
        public int IdRol { get; set; }
        public bool ActivoContrato { get; set; }
        #endregion  
    }
}
