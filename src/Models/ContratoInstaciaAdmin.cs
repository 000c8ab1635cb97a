/*
 * One contract's database instance, with every field marked Required for data-annotation
 * validation; Main fills these from spreadsheet rows and posts each one as JSON.
 */
using System.ComponentModel.DataAnnotations;

namespace VigiaencriptaInstanciaWfpEndpoins.Models
{
    public class ContratoInstaciaAdmin
    {
        [Required]
        public string Contrato { get; set; }

        [Required]
        public string DataSource { get; set; }

        [Required]
        public string InitialCatalog { get; set; }

        [Required]
        public string Password { get; set; }

        [Required]
        public string User { get; set; }

        [Required]
        public string Descripcion { get; set; }
    }
}
