// Stand-in for the vendor's instance library: reads a contract's instance from the admin
// database's ContratoInstancia table.
using System.Data.SqlClient;

namespace PrixusInstanceNet7
{
    public static class PrixusInstanceHandler
    {
        /// <summary>
        /// Found: the entity and "". No row: null and a message naming the contract. A
        /// SqlException: null and its message.
        /// </summary>
        public static (PrixusInstanceEntity, string) Read(string adminConnectionString, string idContrato)
        {
            string sqlQuery = "SELECT DataSource, [User], Password FROM ContratoInstancia WHERE Contrato = @contrato";
            try
            {
                using (SqlConnection connection = new(adminConnectionString))
                {
                    using (SqlCommand command = new(sqlQuery, connection))
                    {
                        command.Parameters.AddWithValue("@contrato", idContrato);
                        connection.Open();
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            if (!reader.Read())
                            {
                                return (null, "No existe instancia para el contrato: " + idContrato);
                            }
                            PrixusInstanceEntity entity = new PrixusInstanceEntity
                            {
                                DataSource = reader.GetString(0),
                                User = reader.GetString(1),
                                Password = reader.GetString(2)
                            };
                            return (entity, "");
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                return (null, ex.Message);
            }
        }
    }
}
