/*
 * Migrates each billing contract whose contract row has no client RUT from the admin database into
 * its tenant instance and back, all from one button click. The constructor builds the admin
 * connection string once and keeps the generator for the per-instance connection strings. For each
 * contract the handler finds the instance, checks that its empresas table has the id_contrato and
 * id_empresa columns, stamps the contract id on the client's companies, and creates admin users
 * and companies through stored procedures, writing the returned ids back into the instance. It
 * then reads the users and companies that now carry those ids, inserts one user-company row per
 * contract module, and sets the contract's rutCliente. Outcomes go to a success list and an error
 * list shown in the rich text box at the end, and each contract that throws gets its own message
 * box.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Input;
using VigiaencriptaInstanciaWfpEndpoins.Models;
using VigiaencriptaInstanciaWfpEndpoins.Util;

namespace VigiaencriptaInstanciaWfpEndpoins.Vistas
{
    public partial class CargarDatos : Window
    {
        /// <summary>
        /// Kept after construction so that a connection string can be built for each contract's
        /// instance from the credentials the instance handler returns.
        /// </summary>
        private readonly StringConnectionGenerator generator;
        /// <summary>
        /// Admin connection string, built once in the constructor. It is reused for the contract
        /// query, the instance lookup and every admin stored procedure.
        /// </summary>
        private readonly string stringConnectionAdmin;

        /// <summary>
        /// Needs a generator; the admin server, catalog, user and password all come from the
        /// DatabaseConfig constants.
        /// </summary>
        public CargarDatos(StringConnectionGenerator generator)
        {
            this.InitializeComponent();
            this.generator = generator;
            // Calling this before the click handler lets every admin connection share one string
            // instead of rebuilding it per contract.
            this.stringConnectionAdmin = generator.GetMsSqlConnectionString(DatabaseConfig.AdminDataSource, DatabaseConfig.AdminInitialCatalog, DatabaseConfig.AdminUser, DatabaseConfig.AdminPassword);
        }

        /// <summary>
        /// Runs every step one after another for each contract. A failure inside a contract's try
        /// block ends the work for that contract only. Writes are not grouped in a transaction, so
        /// each statement commits on its own.
        /// </summary>
        private void Button_Iniciar_Click(object sender, RoutedEventArgs e)
        {
            // The work runs on the UI thread, so the window does not respond until every contract
            // is done; the cursor is reset at the end of the method, or when the admin database
            // cannot be reached.
            Mouse.OverrideCursor = Cursors.Wait;// Cambiar el cursor del mouse a "espera"

            // Obtener todos los datos necesarios de la tabla "ContratosFacturacion".
            List<ContratoFacturacion> datos = new List<ContratoFacturacion>();
            // The admin connection is opened only to load the contract list, and it is disposed
            // before any instance is contacted.
            using (SqlConnection repositoryConnection = new(this.stringConnectionAdmin))
            {
                // The join keeps only contracts whose Contratos.RutCliente is still NULL. The
                // final step of a successful migration fills that column, so a contract that got
                // that far is left out on later runs. One that failed earlier is picked up again.
                string sqlQuery = "SELECT ContratosFacturacion.idContrato, ContratosFacturacion.rut, ContratosFacturacion.dv FROM ContratosFacturacion INNER JOIN Contratos ON ContratosFacturacion.idContrato = Contratos.idContrato WHERE Contratos.RutCliente IS NULL";
                try
                {
                    // Only the open is guarded here. A failure in the query itself is not caught
                    // in this block.
                    repositoryConnection.Open();
                }
                catch (SqlException ex)
                {
                    // An admin database that cannot be reached is reported, and nothing is migrated.
                    MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    // The cursor must be reset on this early exit, because the reset at the end of
                    // the method is skipped.
                    Mouse.OverrideCursor = null;
                    return;
                }
                // Reads all matching rows into memory before the loop, so no admin reader is still
                // open while the per-contract work runs.
                using (SqlCommand command = new SqlCommand(sqlQuery, repositoryConnection))
                {
                    SqlDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        // Rut and dv are read as strings here. The company rows read later take
                        // rut as an int.
                        ContratoFacturacion contratoFacturacion = new ContratoFacturacion
                        {
                            IdContrato = reader.GetInt32(reader.GetOrdinal("idContrato")),
                            Rut = reader.GetString(reader.GetOrdinal("rut")),
                            Dv = reader.GetString(reader.GetOrdinal("dv")),

                        };
                        // Duplicate rows from the join would each be added and migrated again.
                        datos.Add(contratoFacturacion);
                    }
                }
            }

            // Recorrer los contratos obtenidos.
            List<string> errores = new List<string>();
            // Success messages collected across all contracts; the list is printed before the
            // errors once the loop ends.
            List<string> sucess = new List<string>();
            // Declared outside the loop but reset before each sp_empresaCrear call, so its value
            // never carries from one company to the next.
            int idEmpresa = 0;
            // Contracts are processed one at a time. An exception inside the try below only stops
            // the remaining steps for the current contract.
            foreach (var contratoFacturacion in datos)
            {
                // Declared inside the loop, so every contract starts with both values null. The
                // checks further down rely on that to tell "not found" from a real value.
                string rutCliente = null;
                // Holds the value read from the usuarios table, as text. It is only tested for
                // being non-empty, as proof that at least one user row exists for the client.
                string idUsuario = null;

                (PrixusInstanceNet7.PrixusInstanceEntity instanceEntity, string exitError) = PrixusInstanceNet7.PrixusInstanceHandler.Read(this.stringConnectionAdmin, contratoFacturacion.IdContrato.ToString());

                // A non-empty error string from the instance handler means no instance could be
                // resolved for the contract id. The contract is logged as an error and skipped
                // without opening any connection.
                if (!string.IsNullOrEmpty(exitError))
                {
                    // The message names only the contract id; the handler's own error text is not
                    // kept.
                    errores.Add("Contato sin instancia:" + contratoFacturacion.IdContrato.ToString());
                    continue;
                }

                //obtener cadena conexion a instancia
                string stringconnectionIntancia = this.generator.GetMsSqlConnectionString(instanceEntity.DataSource, "PRIXUS", instanceEntity.User, instanceEntity.Password);
                // Everything from here to the end of the contract runs inside this try. A thrown
                // exception shows a message box and moves on to the next contract. Work already
                // committed for it stays in place.
                try
                {
                    // Consultar la tabla "empresas" en la instancia correspondiente para obtener rut_cliente.

                    using (SqlConnection instanceConnection = new SqlConnection(stringconnectionIntancia))
                    {
                        // Filters on the contract's own Rut, so a found value normally equals it.
                        // SQL Server equality ignores trailing spaces, though: an instance value
                        // of '123 ' matches '123' here but fails the exact C# comparison further
                        // down.
                        string sqlQuery = "select rut_cliente from empresas where rut_cliente = @rutcliente";

                        using (SqlCommand command = new SqlCommand(sqlQuery, instanceConnection))
                        {
                            // The Rut goes in as a parameter, not concatenated into the SQL text.
                            command.Parameters.AddWithValue("@rutcliente", contratoFacturacion.Rut);
                            instanceConnection.Open();
                            using (SqlDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    // When several rows match, the last one read wins. When none
                                    // match, rutCliente stays null, which leads to the error
                                    // branch near the end.
                                    rutCliente = reader.GetString(0);
                                }
                            }
                        }

                    }

                    // A fresh connection is used for the schema check and everything that follows.
                    // The connection for the first query was already disposed when its using block
                    // ended.
                    using (SqlConnection instanceConnection = new SqlConnection(stringconnectionIntancia))
                    {
                        instanceConnection.Open();

                        //***Comprobar que existan las columnas id_contrato y id_empresa
                        SqlCommand checkCommand = new SqlCommand(@"SELECT 
                                                        CASE 
                                                            WHEN EXISTS (
                                                                SELECT * 
                                                                FROM INFORMATION_SCHEMA.COLUMNS 
                                                                WHERE TABLE_NAME = 'empresas' AND COLUMN_NAME = 'id_contrato'
                                                            ) AND EXISTS (
                                                                SELECT * 
                                                                FROM INFORMATION_SCHEMA.COLUMNS 
                                                                WHERE TABLE_NAME = 'empresas' AND COLUMN_NAME = 'id_empresa'
                                                            )
                                                            THEN 1 
                                                            ELSE 0 
                                                        END", instanceConnection);

                        // The CASE expression yields an int, so the direct cast of the scalar is
                        // valid. The value is 1 only when empresas has both columns.
                        int existe = (int)checkCommand.ExecuteScalar();
                        // Without both columns, the id updates below would fail. Instead, the else
                        // branch throws and the contract is reported through a message box.
                        if (existe == 1)
                        {
                            // Null or empty means the empresas table had no row for the contract's
                            // Rut. The else branch records an error and skips the contract.
                            if (rutCliente != null && rutCliente != "")
                            {
                                // An ordinal C# comparison, stricter than the SQL filter above. A
                                // mismatch lands in the else branch further down, which adds an
                                // error and moves on.
                                if (rutCliente == contratoFacturacion.Rut)
                                {
                                    //insertarIdContrato en instancias con idFinal
                                    int result = 0;
                                    // Updates every Empresas row of the client at once, since one
                                    // client RUT can own several company rows. For example, three
                                    // rows give a result of 3.
                                    string sqlUpdate = "UPDATE Empresas SET id_contrato = @idcontrato WHERE rut_cliente = @rutcliente";

                                    using (SqlConnection connection = new(stringconnectionIntancia))
                                    {
                                        using (SqlCommand command = new(sqlUpdate, connection))
                                        {
                                            command.Parameters.AddWithValue("@idcontrato", contratoFacturacion.IdContrato);
                                            command.Parameters.AddWithValue("@rutcliente", rutCliente);
                                            connection.Open();
                                            // Returns the number of rows changed. Zero means no
                                            // row matched the RUT at the moment of the update.
                                            result = command.ExecuteNonQuery();
                                            // Only records the outcome. A zero count does not stop
                                            // the contract, so the later steps still run.
                                            if (result > 0)
                                            {
                                                sucess.Add("id_contrato existoso insertado en el contrato: " + contratoFacturacion.IdContrato.ToString());

                                            }
                                            else
                                            {
                                                // The message carries no contract id, so it cannot
                                                // be traced back to a contract in the final list.
                                                errores.Add($"Id_contrato no se pudo insertar por un error de conexion o  se produjo un error desconocido");
                                            }
                                        }
                                    }

                                    //crear empresaAdmin
                                    string sqlQueryEmpresa = "SELECT * FROM Empresas WHERE rut_cliente = @rutcliente";
                                    // One entry per company row of the client. Each entry is sent
                                    // to sp_empresaCrear later, after the users are created.
                                    List<Empresa> empresaList = new List<Empresa>();
                                    // Read after the id_contrato update, on its own connection, so
                                    // the rows already carry the new contract id in the instance.
                                    using (SqlConnection instanceConnectionEmpresa = new SqlConnection(stringconnectionIntancia))
                                    {
                                        using (SqlCommand commandEmpresa = new SqlCommand(sqlQueryEmpresa, instanceConnectionEmpresa))
                                        {
                                            commandEmpresa.Parameters.AddWithValue("@rutcliente", rutCliente);
                                            instanceConnectionEmpresa.Open();
                                            using (SqlDataReader readerEmpresa = commandEmpresa.ExecuteReader())
                                            {
                                                while (readerEmpresa.Read())
                                                {
                                                    // Nullable text columns become empty strings. The
                                                    // location ids are fixed at 0 and Activo at 1. The
                                                    // company rut is read as an int, while the
                                                    // contract's Rut is a string.
                                                    Empresa empresaClient = new Empresa
                                                    {
                                                        IdContrato = contratoFacturacion.IdContrato,
                                                        Rut = readerEmpresa.GetInt32(readerEmpresa.GetOrdinal("rut")),
                                                        Dv = readerEmpresa.IsDBNull(readerEmpresa.GetOrdinal("dv")) ? "" : readerEmpresa.GetString(readerEmpresa.GetOrdinal("dv")),
                                                        RazonSocial = readerEmpresa.IsDBNull(readerEmpresa.GetOrdinal("empresa")) ? "" : readerEmpresa.GetString(readerEmpresa.GetOrdinal("empresa")),
                                                        Direccion = readerEmpresa.IsDBNull(readerEmpresa.GetOrdinal("direccion")) ? "" : readerEmpresa.GetString(readerEmpresa.GetOrdinal("direccion")),
                                                        IdComuna = 0,
                                                        IdCiudad = 0,
                                                        IdRegion = 0,
                                                        IdPais = 0,
                                                        NombreFantasiaEmpresa = readerEmpresa.IsDBNull(readerEmpresa.GetOrdinal("nombre_Fantasia")) ? "" : readerEmpresa.GetString(readerEmpresa.GetOrdinal("nombre_Fantasia")),
                                                        GiroEmpresa = readerEmpresa.IsDBNull(readerEmpresa.GetOrdinal("giro")) ? "" : readerEmpresa.GetString(readerEmpresa.GetOrdinal("giro")),
                                                        EmailEmpresa = readerEmpresa.IsDBNull(readerEmpresa.GetOrdinal("email")) ? "" : readerEmpresa.GetString(readerEmpresa.GetOrdinal("email")),
                                                        FonoEmpresa = readerEmpresa.IsDBNull(readerEmpresa.GetOrdinal("fono")) ? "" : readerEmpresa.GetString(readerEmpresa.GetOrdinal("fono")),
                                                        Activo = 1
                                                    };
                                                    // The list is filled even when no user exists for
                                                    // the client. It is only used inside the idUsuario
                                                    // branch, so in that case nothing is sent.
                                                    empresaList.Add(empresaClient);
                                                }
                                            }
                                        }
                                    }
                                    //Obtener el idUsuario

                                    using (SqlConnection instanceConnectionIdUsuario = new SqlConnection(stringconnectionIntancia))
                                    {
                                        // The column read is rutcliente, and the query has no
                                        // activo filter. An inactive-only client therefore passes
                                        // this check but yields no users in the next query.
                                        string sqlQueryIdUsuario = "select rutcliente from usuarios where rutCliente = @rutcliente";

                                        using (SqlCommand command = new SqlCommand(sqlQueryIdUsuario, instanceConnectionIdUsuario))
                                        {
                                            command.Parameters.AddWithValue("@rutcliente", rutCliente);
                                            instanceConnectionIdUsuario.Open();
                                            using (SqlDataReader reader = command.ExecuteReader())
                                            {
                                                while (reader.Read())
                                                {
                                                    // GetInt32 requires rutcliente to be an int column.
                                                    // The number is kept only as text, to mark that a
                                                    // row exists.
                                                    idUsuario = reader.GetInt32(0).ToString();
                                                }
                                            }
                                        }
                                    }

                                    // Reached only with a non-empty rutCliente. When no usuarios
                                    // row matched, the else branch throws with the contract id.
                                    if (idUsuario != null && idUsuario != "")
                                    {

                                        //Crear usuarioAdmin
                                        string sqlQueryUser = "SELECT rutcliente, login, nombre, apellido, clave, perfil, rut, dv, idUsuario, idContrato FROM usuarios WHERE rutcliente = @rutcliente AND activo = 1";
                                        // Only active users are loaded. An empty list, for
                                        // instance when every user of the client is inactive,
                                        // makes the next statement throw, which aborts the
                                        // contract after the id_contrato update has already
                                        // committed.
                                        List<Usuario> usuarioList = new List<Usuario>();
                                        // Read on its own connection; the loop that creates the
                                        // users opens a fresh admin connection for each one.
                                        using (SqlConnection instanceConnectionUser = new SqlConnection(stringconnectionIntancia))
                                        {
                                            using (SqlCommand commandUser = new SqlCommand(sqlQueryUser, instanceConnectionUser))
                                            {
                                                commandUser.Parameters.AddWithValue("@rutcliente", rutCliente);
                                                instanceConnectionUser.Open();
                                                using (SqlDataReader readerUser = commandUser.ExecuteReader())
                                                {
                                                    // Each active user gets a new login and a new
                                                    // password. The login is the instance login plus
                                                    // "@", a fixed middle part, the first 8 characters
                                                    // of a fresh Guid in upper case, and ".cl", so
                                                    // "user1" might become "user1@…1A2B3C4D.cl". The
                                                    // password is 12 random bytes as hex, which is 24
                                                    // upper-case characters.
                                                    while (readerUser.Read())
                                                    {
                                                        /* Adaptar los datos Usuario a Adashboard */
                                                        Usuario userClient = new Usuario
                                                        {
                                                            IdTipoUsuario = 2,
                                                            LoginUsuario = readerUser.GetString(readerUser.GetOrdinal("login")) + "@prixus.prixus." + Guid.NewGuid().ToString().Split('-')[0].ToUpper() + ".cl",
                                                            ClaveUsuario = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)),
                                                            ClaveGoogle = "",
                                                            NombreUsuario = readerUser.GetString(readerUser.GetOrdinal("nombre")),
                                                            ApellidoUsuario = readerUser.GetString(readerUser.GetOrdinal("apellido")),
                                                            DireccionUsuario = "",
                                                            IdPais = 0,
                                                            FonoUsuario = "",
                                                            CorreoAlternativoUsuario = "",
                                                            GrupoIndexador = 0,
                                                            IdentificacionNacionalUsuario = readerUser.GetInt32(readerUser.GetOrdinal("rut")).ToString(),
                                                            TipoIdentificacionNacionalUsuario = 2,
                                                            IdRegion = 0,
                                                            IdContrato = contratoFacturacion.IdContrato,
                                                            IdRol = 2,
                                                            ActivoContrato = true
                                                        };
                                                        // The generated login and password exist only in
                                                        // this object until the stored procedure receives
                                                        // them. Nothing else in this method keeps them.
                                                        usuarioList.Add(userClient);
                                                    }
                                                }
                                            }
                                        }

                                        // Validar formato de datos y consumir SP Usuario listado
                                        if (usuarioList.Count == 0) { throw new Exception("no se pudieron obtener los usuarios con el rut cliente=" + rutCliente); }
                                        // Users are created before companies. The empresasusr
                                        // query further down needs both the idUsuario and the
                                        // id_empresa values written back by these two loops.
                                        foreach (var user in usuarioList)
                                        {
                                            // A new admin connection for each user, opened just
                                            // before the procedure runs.
                                            using (SqlConnection connection = new(this.stringConnectionAdmin))
                                            {
                                                string sql = "sp_userAuthCreate";
                                                using (SqlCommand command = new(sql, connection))
                                                {
                                                    // The procedure name is sent as the command text
                                                    // with the StoredProcedure type, so each parameter
                                                    // binds by its name.
                                                    command.CommandType = System.Data.CommandType.StoredProcedure;
                                                    command.Parameters.AddWithValue("@idTipousuario", user.IdTipoUsuario);
                                                    command.Parameters.AddWithValue("@loginUsuario", user.LoginUsuario);
                                                    command.Parameters.AddWithValue("@claveUsuario", user.ClaveUsuario);
                                                    command.Parameters.AddWithValue("@claveGoogle", user.ClaveGoogle);
                                                    command.Parameters.AddWithValue("@nombreUsuario", user.NombreUsuario);
                                                    command.Parameters.AddWithValue("@apellidoUsuario", user.ApellidoUsuario);
                                                    command.Parameters.AddWithValue("@direccionUsuario", user.DireccionUsuario);
                                                    command.Parameters.AddWithValue("@idPais", user.IdPais);
                                                    command.Parameters.AddWithValue("@fonoUsuario", user.FonoUsuario);
                                                    command.Parameters.AddWithValue("@correoAlternativoUsuario", user.CorreoAlternativoUsuario);
                                                    command.Parameters.AddWithValue("@grupoIndexador", user.GrupoIndexador);
                                                    command.Parameters.AddWithValue("@identificacionNacionalUsuario", user.IdentificacionNacionalUsuario);
                                                    command.Parameters.AddWithValue("@tipoIdentificacionNacionalUsuario", user.TipoIdentificacionNacionalUsuario);
                                                    // IdComuna is never set in the initializer, so it
                                                    // goes out with its default value.
                                                    command.Parameters.AddWithValue("@idcomuna", user.IdComuna);
                                                    command.Parameters.AddWithValue("@idregion", user.IdRegion);
                                                    command.Parameters.AddWithValue("@idContrato", user.IdContrato);
                                                    command.Parameters.AddWithValue("@idRol", user.IdRol);
                                                    // The bool is passed as-is and sent as a bit
                                                    // parameter.
                                                    command.Parameters.AddWithValue("@activoContrato", user.ActivoContrato);

                                                    connection.Open();

                                                    // Each row returned carries the new admin user id in
                                                    // the "resultado" column. No row means no write-back
                                                    // happens and no error is raised for that user.
                                                    SqlDataReader reader = command.ExecuteReader();
                                                    int idUsuarioAdmin = 0;
                                                    //Actualizar id usuario en contrato
                                                    while (reader.Read())
                                                    {

                                                        // The id must be written back into the instance
                                                        // before the empresasusr query, which joins usuarios
                                                        // and reads idUsuario.
                                                        idUsuarioAdmin = reader.GetInt32(reader.GetOrdinal("resultado"));

                                                        using (SqlConnection instanceConnectionUsuario = new SqlConnection(stringconnectionIntancia))
                                                        {
                                                            // Also sets idcontrato on the user row. The match is
                                                            // on the instance login and the client RUT.
                                                            string sqlUpdateUsuario = $"UPDATE Usuarios SET idUsuario = @idUsuario,idcontrato=@idcontrato WHERE login = @loginUsuario AND rutcliente = @rutcliente";

                                                            using (SqlCommand command2 = new SqlCommand(sqlUpdateUsuario, instanceConnectionUsuario))
                                                            {
                                                                // Takes the part before the first "@", which
                                                                // recovers the instance login from the generated
                                                                // one: "user1@…1A2B3C4D.cl" gives "user1".
                                                                string[] loginU = user.LoginUsuario.Split("@");
                                                                command2.Parameters.AddWithValue("@idUsuario", idUsuarioAdmin);
                                                                command2.Parameters.AddWithValue("@loginUsuario", loginU[0]);
                                                                command2.Parameters.AddWithValue("@rutcliente", rutCliente);
                                                                command2.Parameters.AddWithValue("@idcontrato", contratoFacturacion.IdContrato);

                                                                instanceConnectionUsuario.Open();


                                                                // The instance connection is opened only for this
                                                                // update and closed when its using block ends.
                                                                int rowsAffected = command2.ExecuteNonQuery();

                                                                // A zero count means no instance user matched the
                                                                // login and RUT.
                                                                if (rowsAffected > 0)
                                                                {
                                                                    sucess.Add("idUsuario actualizado con éxito para el usuario: " + user.LoginUsuario);
                                                                }
                                                                else
                                                                {

                                                                    // Aborts the rest of the contract. Admin users
                                                                    // created before this one, and the id_contrato
                                                                    // update, stay committed.
                                                                    throw new Exception("No se pudo actualizar idUsuario para el usuario: " + user.LoginUsuario);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                        // Validar formato de datos y consumir SP Empresa
                                        foreach (var empresa in empresaList)
                                        {
                                            // A new admin connection for each company.
                                            // sp_empresaCrear is expected to return the new
                                            // company id in the first column.
                                            using (SqlConnection connection = new(this.stringConnectionAdmin))
                                            {
                                                string sql = "sp_empresaCrear";

                                                using (SqlCommand command = new(sql, connection))
                                                {
                                                    command.CommandType = System.Data.CommandType.StoredProcedure;
                                                    command.Parameters.AddWithValue("@idContrato", empresa.IdContrato);
                                                    // The company rut goes to the procedure as its legal
                                                    // number, as an int.
                                                    command.Parameters.AddWithValue("@numeroLegal", empresa.Rut);
                                                    command.Parameters.AddWithValue("@dv", empresa.Dv);
                                                    command.Parameters.AddWithValue("@razonSocial", empresa.RazonSocial);
                                                    command.Parameters.AddWithValue("@direccion", empresa.Direccion);
                                                    command.Parameters.AddWithValue("@idComuna", empresa.IdComuna);
                                                    command.Parameters.AddWithValue("@idCiudad", empresa.IdCiudad);
                                                    command.Parameters.AddWithValue("@idRegion", empresa.IdRegion);
                                                    command.Parameters.AddWithValue("@idPais", empresa.IdPais);
                                                    command.Parameters.AddWithValue("@nombreFantasiaEmpresa", empresa.NombreFantasiaEmpresa);
                                                    command.Parameters.AddWithValue("@giroEmpresa", empresa.GiroEmpresa);
                                                    command.Parameters.AddWithValue("@emailEmpresa", empresa.EmailEmpresa);
                                                    command.Parameters.AddWithValue("@fonoEmpresa", empresa.FonoEmpresa);
                                                    command.Parameters.AddWithValue("@activo", empresa.Activo);

                                                    // Opened only after every parameter is added, and
                                                    // disposed with the using block once the id is read.
                                                    connection.Open();

                                                    // Reset for each company: when sp_empresaCrear returns
                                                    // no row, 0 is written, not an earlier company's id.
                                                    idEmpresa = 0;
                                                    // If several rows come back, the last one's value is
                                                    // kept. If none come back, idEmpresa stays 0 and 0
                                                    // is written to the instance.
                                                    using (SqlDataReader reader = command.ExecuteReader())
                                                    {
                                                        while (reader.Read())
                                                        {
                                                            // Reads column 0 by position, not by name.
                                                            idEmpresa = reader.GetInt32(0);
                                                        }
                                                    }
                                                }
                                            }

                                            //actualizar datos de id empresa en el cliente

                                            // Consulta para actualizar id empresa en la segunda tabla
                                            using (SqlConnection instanceConnectionEmpresa = new SqlConnection(stringconnectionIntancia))
                                            {
                                                // Matches on both client RUT and company rut, so
                                                // each company row gets its own id. Two companies
                                                // with the same rut under one client would both
                                                // receive the id of whichever was created last.
                                                string sqlUpdateEmpresa = $"UPDATE Empresas SET id_empresa = @idEmpresa WHERE rut_cliente = @rutcliente AND rut = @rut";

                                                using (SqlCommand command2 = new SqlCommand(sqlUpdateEmpresa, instanceConnectionEmpresa))
                                                {
                                                    // Must come after the procedure call above, because
                                                    // the value written is the id just returned.
                                                    command2.Parameters.AddWithValue("@idEmpresa", idEmpresa);
                                                    command2.Parameters.AddWithValue("@rutcliente", rutCliente);
                                                    command2.Parameters.AddWithValue("@rut", empresa.Rut);

                                                    instanceConnectionEmpresa.Open();


                                                    // The count is checked right away; zero rows aborts
                                                    // the contract through the exception below.
                                                    int rowsAffected = command2.ExecuteNonQuery();

                                                    if (rowsAffected > 0)
                                                    {
                                                        sucess.Add($"id_empresa actualizado con éxito en el contrato: {contratoFacturacion.IdContrato}");
                                                    }
                                                    else
                                                    {

                                                        // Aborts the rest of the contract. Companies already
                                                        // created in the admin database stay there.
                                                        throw new Exception($"No se pudo actualizar id_empresa para el contrato: {contratoFacturacion.IdContrato}");
                                                    }
                                                }
                                            }
                                        }

                                        // Obtener usuarios generados
                                        string sqlQueryUserAdmin = @"
                                                            SELECT EU.rutCliente, EU.rut, EU.usuario, US.idUsuario, EM.id_empresa, EM.nombre_fantasia,EM.id_contrato
                                                            FROM empresasusr AS EU 
                                                            INNER JOIN usuarios AS US ON US.rutcliente = EU.rutCliente and US.login = EU.usuario
                                                            INNER JOIN EMPRESAS AS EM ON EM.rut_cliente = EU.rutCliente and EM.rut = EU.rut
                                                            WHERE EU.rutCliente = @rutcliente AND US.activo = 1
                                                           ";
                                        // One entry per assignment row. An empty list means no
                                        // modules are inserted and the contract's rutCliente is
                                        // never set.
                                        List<EmpresaUsuario> empresaUsuarioList = new();
                                        // Run on a new instance connection, after all user and
                                        // company write-backs have been committed.
                                        using (SqlConnection instanceConnectionUserAdmin = new SqlConnection(stringconnectionIntancia))
                                        {
                                            using (SqlCommand commandAdmin = new SqlCommand(sqlQueryUserAdmin, instanceConnectionUserAdmin))
                                            {
                                                commandAdmin.Parameters.AddWithValue("@rutcliente", rutCliente);
                                                instanceConnectionUserAdmin.Open();
                                                using (SqlDataReader readerUserAdmin = commandAdmin.ExecuteReader())
                                                {
                                                    // GetString on nombre_fantasia throws when that
                                                    // column is NULL, unlike the company read above,
                                                    // which maps NULL to an empty string.
                                                    while (readerUserAdmin.Read())
                                                    {
                                                        /* Adaptar los datos EmpresaUsuario a Adashboard */
                                                        EmpresaUsuario userAdmin = new EmpresaUsuario
                                                        {
                                                            RutCliente = readerUserAdmin.GetInt32(readerUserAdmin.GetOrdinal("rutCliente")),
                                                            Rut = readerUserAdmin.GetInt32(readerUserAdmin.GetOrdinal("rut")),
                                                            Usuario = readerUserAdmin.GetString(readerUserAdmin.GetOrdinal("usuario")),
                                                            IdUsuario = readerUserAdmin.GetInt32(readerUserAdmin.GetOrdinal("idUsuario")),
                                                            IdEmpresa = readerUserAdmin.GetInt32(readerUserAdmin.GetOrdinal("id_empresa")),
                                                            NombreFantasia = readerUserAdmin.GetString(readerUserAdmin.GetOrdinal("nombre_fantasia"))
                                                        };
                                                        // Keeps admin ids only: the user id from
                                                        // sp_userAuthCreate and the company id from
                                                        // sp_empresaCrear.
                                                        empresaUsuarioList.Add(userAdmin);
                                                    }
                                                }
                                            }
                                        }

                                        // Insertar en Admin

                                        foreach (EmpresaUsuario empresaUsuario in empresaUsuarioList)
                                        {
                                            // For every assignment the contract's modules are read
                                            // again from the admin database, so 2 assignments with
                                            // 3 modules each give 6 inserts.
                                            using (SqlConnection connectionAdmin = new(this.stringConnectionAdmin))
                                            {
                                                // Returns the modules enabled for the contract.
                                                using (SqlCommand commandAdmin = new("sp_contratosModulosSel", connectionAdmin))
                                                {
                                                    commandAdmin.CommandType = System.Data.CommandType.StoredProcedure;
                                                    commandAdmin.Parameters.AddWithValue("@contrato", contratoFacturacion.IdContrato);
                                                    // The same open connection is used for the module
                                                    // reader and then for the inserts.
                                                    connectionAdmin.Open();

                                                    // Buffering the module codes lets the reader close
                                                    // before the inserts reuse the connection. A
                                                    // connection cannot run a second command while a
                                                    // reader is still open on it.
                                                    List<int> codModuloList = new List<int>();

                                                    using (SqlDataReader readerContratoModulo = commandAdmin.ExecuteReader())
                                                    {
                                                        while (readerContratoModulo.Read())
                                                        {
                                                            // codModulo is read with GetByte, so the column must
                                                            // be tinyint; each value widens to int for the
                                                            // insert.
                                                            codModuloList.Add(readerContratoModulo.GetByte(readerContratoModulo.GetOrdinal("codModulo")));
                                                        }
                                                    }

                                                    // Insertar usuario y modulo 
                                                    foreach (int codModulo in codModuloList)
                                                    {
                                                        // Runs on connectionAdmin once the module reader is
                                                        // disposed.
                                                        using (SqlCommand commandAdmin3 = new("sp_UsuarioEmpresa_Insert", connectionAdmin))
                                                        {
                                                            commandAdmin3.CommandType = System.Data.CommandType.StoredProcedure;
                                                            commandAdmin3.Parameters.AddWithValue("@idUsuario", empresaUsuario.IdUsuario);
                                                            commandAdmin3.Parameters.AddWithValue("@idEmpresa", empresaUsuario.IdEmpresa);
                                                            commandAdmin3.Parameters.AddWithValue("@idModulo", codModulo);
                                                            commandAdmin3.Parameters.AddWithValue("@idContrato", contratoFacturacion.IdContrato);
                                                            // Legal representative, active module and profile
                                                            // are all fixed at 1 for every inserted row.
                                                            commandAdmin3.Parameters.AddWithValue("@representanteLegalEmpresa", 1);
                                                            commandAdmin3.Parameters.AddWithValue("@activoModulo", 1);
                                                            commandAdmin3.Parameters.AddWithValue("@idPerfil", 1);
                                                            // The company rut and fantasy name come from the
                                                            // joined instance row, not from the company list
                                                            // built earlier.
                                                            commandAdmin3.Parameters.AddWithValue("@numeroLegalEmpresa", empresaUsuario.Rut);
                                                            commandAdmin3.Parameters.AddWithValue("@nombreFantasiaEmpresa", empresaUsuario.NombreFantasia);
                                                            // The return value is ignored; a failure shows up
                                                            // only as an exception.
                                                            commandAdmin3.ExecuteNonQuery();
                                                        }
                                                    }

                                                    // Uses a second admin connection, so the contract
                                                    // update commits on its own whatever happens to the
                                                    // module inserts on connectionAdmin.
                                                    using (SqlConnection connectionAdminContrato = new SqlConnection(this.stringConnectionAdmin))
                                                    {
                                                        connectionAdminContrato.Open();

                                                        // Setting rutCliente takes the contract out of the
                                                        // query at the start of the method. It runs once per
                                                        // assignment row, and every run writes the same
                                                        // value.
                                                        using (SqlCommand command2 = new SqlCommand($"UPDATE contratos SET rutCliente = @rutcliente WHERE idContrato = @idcontrato", connectionAdminContrato))
                                                        {
                                                            // The Rut comes from ContratosFacturacion, not from
                                                            // the instance, so the contract gets the billing
                                                            // RUT.
                                                            command2.Parameters.AddWithValue("@rutcliente", contratoFacturacion.Rut);
                                                            command2.Parameters.AddWithValue("@idcontrato", contratoFacturacion.IdContrato);

                                                            // The affected-row count is not checked.
                                                            command2.ExecuteNonQuery();
                                                        }
                                                        // Closes the outer admin connection before its using
                                                        // block ends; each assignment creates a new one
                                                        // anyway.
                                                        connectionAdmin.Close();
                                                    }
                                                }
                                            }
                                        }

                                    }
                                    else
                                    {
                                        // rutCliente is non-empty here, since the branch above
                                        // checked it, so reaching this else always throws. That
                                        // happens when no usuarios row matched the client RUT.
                                        if (rutCliente != "") { throw new Exception("El RUT del contrato no coincide con el RUT del cliente registrado para la misma empresa en el numero de contrato: " + contratoFacturacion.IdContrato.ToString()); }
                                    }

                                }
                                else
                                {
                                    // Reached when the instance value differs from the contract's
                                    // Rut under exact comparison. Only an error is recorded;
                                    // id_contrato and the other instance data stay untouched.
                                    errores.Add("El rutCliente es vacio o nulo en el contrato: " + contratoFacturacion.IdContrato.ToString());
                                    // Skips to the next contract without a message box.
                                    continue;
                                }
                            }
                            else
                            {
                                // Reached when the empresas lookup returned nothing, so rutCliente
                                // is null or empty. The message prints both values, the second one
                                // being empty.
                                errores.Add("El CAMPO RUT DE CONTRATOSFACTURACION:" + contratoFacturacion.Rut + " NO ES IGUAL AL DE LA TABLA EMPRESAS:" + rutCliente);
                                // The contract keeps RutCliente NULL and is selected again on the
                                // next run.
                                continue;
                            }
                        }
                        else
                        {
                            // Thrown when empresas lacks id_contrato or id_empresa. The catch
                            // below shows it, and no data of this contract has been changed yet.
                            throw new Exception("El campo id_contrato o id_empresa no existe en la instancia con el Id de contrato: " + contratoFacturacion.IdContrato.ToString());
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A modal box for each failed contract; the loop resumes with the next one
                    // once it is dismissed. The message is not added to the error list.
                    MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            // Each message is shown once, one to a line: the successes, then the errors.
            richtbox.AppendText(string.Concat(sucess.ConvertAll(mensaje => mensaje + Environment.NewLine)));
            // Errors are appended after the successes, so the text box shows all successes first,
            // whatever order the contracts ran in.
            richtbox.AppendText(string.Concat(errores.ConvertAll(mensaje => mensaje + Environment.NewLine)));

            // Reached after every contract has run, successful or not, because each contract's
            // exceptions are caught inside the loop.
            Mouse.OverrideCursor = null;
        }
    }
}
