/*
 * Carries an integer contract id alongside text Rut and Dv values.
 */
namespace VigiaencriptaInstanciaWfpEndpoins.Models
{
    class ContratoFacturacion
    {
      public int IdContrato { get; set; }
      public string Rut { get; set; }
      public string Dv { get; set; }
    }
}
