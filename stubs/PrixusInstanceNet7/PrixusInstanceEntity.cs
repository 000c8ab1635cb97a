// Stand-in for the vendor's instance library: the entity holds only the members CargarDatos reads.
namespace PrixusInstanceNet7
{
    public class PrixusInstanceEntity
    {
        public string DataSource { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
    }
}
