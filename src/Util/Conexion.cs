/*
 * Static helpers that run a SQL statement against SQL Server and return a scalar, a DataTable or a
 * success flag. Each call opens its own SqlConnection and closes it before returning. Some
 * overloads build the connection string from instance, database, user and password, and others
 * take a complete string from the caller. A SqlException is caught and returned as message text,
 * either through an out msj or as the second item of a tuple, while any other exception type
 * reaches the caller. No state is shared, so no call order is required.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Threading.Tasks;

namespace VigiaencriptaInstanciaWfpEndpoins.Util
{
    static class Conexion
    {
        /// <summary>
        /// Returns the first column of the first row as text, with a 45-second connect timeout.
        /// Convert.ToString turns no rows or a NULL value into "", so "" can mean no value, an
        /// empty bd or a failed query; only msj tells a SQL error apart.
        /// </summary>
        internal static string ObtenerValor(string sql, string contraseña, string instancia, string bd, string usuario, out string msj)
        {
            string valor = string.Empty;
            msj = string.Empty;
            // Only the exact empty string skips the call; a null bd still goes on to build a
            // connection string.
            if (bd == "")
            {
                return valor;
            }
            string connectionString = $"Data Source={instancia};Initial Catalog={bd};Persist Security Info=True;User ID={usuario};Password={contraseña};Connect Timeout=45";
            using SqlConnection cnn = new(connectionString);
            try
            {
                cnn.Open();
                SqlCommand comando = new SqlCommand(sql, cnn);
                valor = Convert.ToString(comando.ExecuteScalar());
            }
            catch (SqlException ex)
            {
                cnn.Close();
                msj = (ex.Message);
                // Callers get only ex.Message; the debug output carries the full exception with
                // its stack trace.
                Debug.WriteLine($"Conexiones: {ex}");
            }
            finally
            {
                if (cnn != null && cnn.State != ConnectionState.Closed) cnn.Close();

            }
            return valor;
        }
        /// <summary>
        /// Gives the same text result as the overload above, but the caller supplies the whole
        /// connection string and nothing is checked first; an empty string makes Open throw
        /// InvalidOperationException, which this catch does not handle.
        /// </summary>
        internal static string ObtenerValor(string sql, string conexion, out string msj)
        {
            string valor = string.Empty;
            msj = string.Empty;
            using SqlConnection cnn = new(conexion);
            try
            {
                cnn.Open();
                SqlCommand comando = new SqlCommand(sql, cnn);
                valor = Convert.ToString(comando.ExecuteScalar());
            }
            catch (SqlException ex)
            {
                cnn.Close();
                msj = (ex.Message);
                Debug.WriteLine($"Conexiones: {ex}");
            }
            finally
            {
                if (cnn != null && cnn.State != ConnectionState.Closed) cnn.Close();

            }
            return valor;
        }

        /// <summary>
        /// Fills a DataTable with a 15-second connect timeout. An empty bd returns null, unlike the
        /// other table methods here, while a SQL error still returns the table object with the
        /// message in msj.
        /// </summary>
        internal static DataTable ObtenerDatos(string sql, string contraseña, string instancia, string bd, string usuario, out string msj)
        {

            DataTable dt = new DataTable();
            msj = string.Empty;
            if (bd == "")
            {
                return null;
            }

            string connectionString = $"Data Source={instancia};Initial Catalog={bd};Persist Security Info=True;User ID={usuario};Password={contraseña};Connect Timeout=15";
            // The using block closes the connection on every path, so no finally is needed.
            using (SqlConnection cnn = new SqlConnection(connectionString))
            {
                try
                {
                    cnn.Open();
                    SqlDataAdapter sqlDataAdapter = new SqlDataAdapter(sql, cnn);
                    sqlDataAdapter.Fill(dt);
                }
                catch (SqlException ex)
                {
                    msj = (ex.Message);
                    Debug.WriteLine($"Conexiones: {ex}");
                }
            }
            return dt;
        }

        /// <summary>
        /// Same as the overload above with a caller-built connection string; with no empty check it
        /// never returns null, and its debug line holds only the message.
        /// </summary>
        internal static DataTable ObtenerDatos(string sql, string conexion, out string msj)
        {

            DataTable dt = new DataTable();
            msj = string.Empty;

            using (SqlConnection cnn = new SqlConnection(conexion))
            {
                try
                {
                    cnn.Open();
                    SqlDataAdapter sqlDataAdapter = new SqlDataAdapter(sql, cnn);
                    sqlDataAdapter.Fill(dt);
                }
                catch (SqlException ex)
                {
                    msj = (ex.Message);
                    Debug.WriteLine("Conexiones: " + ex.Message);
                }
            }
            return dt;
        }


        /// <summary>
        /// Runs a statement that returns no rows, with a 35-second connect timeout. true means
        /// ExecuteNonQuery finished without a SqlException; the affected-row count is discarded, so
        /// an UPDATE matching 0 rows still returns true. false with an empty msj means bd was empty
        /// and nothing ran.
        /// </summary>
        internal static bool EjecutarQuery(string sql, string contraseña, string instancia, string bd, string usuario, out string msj)
        {
            bool resp = false;
            msj = string.Empty;
            if (bd == "")
            {
                return false;
            }
            string connectionString = $"Data Source={instancia};Initial Catalog={bd};Persist Security Info=True;User ID={usuario};Password={contraseña};Connect Timeout=35";

            using SqlConnection cnn = new(connectionString);
            try
            {
                cnn.Open();
                SqlCommand comando = new SqlCommand(sql, cnn);
                comando.ExecuteNonQuery();
                resp = true;
            }
            catch (SqlException ex)
            {
                msj = (ex.Message);
                Debug.WriteLine($"Conexiones: {ex}");
            }
            finally
            {
                if (cnn != null && cnn.State != ConnectionState.Closed) cnn.Close();

            }
            return resp;
        }

        internal static bool EjecutarQuery(string sql, string conexion, out string msj)
        {
            bool resp = false;
            msj = string.Empty;
            // An empty conexion, or one that is exactly the literal "...", returns false without
            // connecting; | evaluates both comparisons, which changes nothing for these string
            // checks.
            if (conexion == "" | conexion == "...")
            {
                return false;
            }
            SqlConnection cnn = null;
            try
            {
                // A malformed string throws ArgumentException from this constructor, which the
                // SqlException catch lets through.
                cnn = new SqlConnection(conexion);
                cnn.Open();
                SqlCommand comando = new SqlCommand(sql, cnn);
                comando.ExecuteNonQuery();
                resp = true;
            }
            catch (SqlException ex)
            {
                msj = (ex.Message);
                Debug.WriteLine("Conexiones: " + ex.Message);
            }
            finally
            {
                if (cnn != null && cnn.State != ConnectionState.Closed) cnn.Close();
            }
            return resp;
        }

        /// <summary>
        /// Runs the statement exactly as EjecutarQuery does, so a data-changing statement is
        /// applied, not merely checked; the only difference is that a failure writes nothing to
        /// debug output.
        /// </summary>
        internal static bool ValidarQuery(string sql, string conexion, out string msj)
        {
            bool resp = false;
            msj = string.Empty;
            if (conexion == "" | conexion == "...")
            {
                return false;
            }
            SqlConnection cnn = null;
            try
            {
                cnn = new SqlConnection(conexion);
                cnn.Open();
                SqlCommand comando = new SqlCommand(sql, cnn);
                comando.ExecuteNonQuery();
                resp = true;
            }
            catch (SqlException ex)
            {
                msj = (ex.Message);

            }
            finally
            {
                if (cnn != null && cnn.State != ConnectionState.Closed) cnn.Close();

            }
            return resp;
        }

        /// <summary>
        /// Returns the raw ExecuteScalar object: null when there are no rows, DBNull.Value for a
        /// NULL column. msj stays null on success rather than empty. With
        /// CommandType.StoredProcedure, sql is the procedure name. parametros must be a non-null
        /// list, and each SqlParameter is attached to this command, so the same instances cannot be
        /// reused in another call.
        /// </summary>
        public static object ObtenerValor(string sql, string conexion, List<SqlParameter> parametros, CommandType tipo, out string msj)
        {
            msj = null;
            object valor = null;
            if (conexion == "" | conexion == "...")
            {
                return false;
            }
            SqlConnection cnn = null;
            try
            {
                cnn = new SqlConnection(conexion);
                cnn.Open();
                SqlCommand cmd = new SqlCommand(sql, cnn);
                cmd.CommandType = tipo;
                foreach (SqlParameter parametro in parametros)
                {
                    cmd.Parameters.Add(parametro);
                }
                valor = cmd.ExecuteScalar();

            }
            catch (SqlException ex)
            {
                msj = (ex.Message);

            }
            finally
            {
                if (cnn != null && cnn.State != ConnectionState.Closed) cnn.Close();

            }
            return valor;

        }
        /// <summary>
        /// Returns the same raw scalar as the overload above, with the connection string built from
        /// parts and a 35-second connect timeout; here a null parametros simply adds no parameters.
        /// </summary>
        public static object ObtenerValor(string sql, string contraseña, string instancia, string bd, string usuario, List<SqlParameter> parametros, CommandType tipo, out string msj)
        {
            msj = null;
            object valor = null;
            if (bd == "")
            {
                return false;
            }
            string connectionString = $"Data Source={instancia};Initial Catalog={bd};Persist Security Info=True;User ID={usuario};Password={contraseña};Connect Timeout=35";

            using SqlConnection cnn = new(connectionString);
            try
            {
                cnn.Open();
                SqlCommand cmd = new SqlCommand(sql, cnn);
                cmd.CommandType = tipo;
                if (parametros != null)
                {
                    foreach (SqlParameter parametro in parametros)
                    {
                        cmd.Parameters.Add(parametro);
                    }
                        
                }                    
                valor = cmd.ExecuteScalar();

            }
            catch (SqlException ex)
            {
                msj = (ex.Message);

            }
            finally
            {
                if (cnn != null && cnn.State != ConnectionState.Closed) cnn.Close();

            }
            return valor;

        }

        /// <summary>
        /// Reads every row through ExecuteReader into a DataTable; OverwriteChanges leaves the
        /// loaded rows Unchanged. An empty bd and a SQL error both give a table, told apart by msj,
        /// which stays null in the first case and holds the message in the second. parametros must
        /// not be null.
        /// </summary>
        public static DataTable ObtenerDataTable(string sql, string contraseña, string instancia, string bd, string usuario, List<SqlParameter> parametros, CommandType tipo, out string msj)
        {
            msj = null;
            DataTable valor = new DataTable();
            if (bd == "")
            {
                return valor;
            }
            string connectionString = $"Data Source={instancia};Initial Catalog={bd};Persist Security Info=True;User ID={usuario};Password={contraseña};Connect Timeout=35";

            using SqlConnection cnn = new(connectionString);
            try
            {
                cnn.Open();
                SqlCommand cmd = new SqlCommand(sql, cnn);
                cmd.CommandType = tipo;
                foreach (SqlParameter parametro in parametros)
                {
                    cmd.Parameters.Add(parametro);
                }
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    valor.Load(dr, LoadOption.OverwriteChanges);
                }
                cmd.Dispose();

            }
            catch (SqlException ex)
            {
                msj = (ex.Message);

            }
            finally
            {
                if (cnn != null && cnn.State != ConnectionState.Closed) cnn.Close();
            }
            return valor;

        }

        /// <summary>
        /// Does the same load on a thread-pool task, so an awaiting UI thread stays free while the
        /// synchronous database calls run. The result is (table, message): the message is "" on
        /// success and for an empty bd, and holds ex.Message on a SQL error. Only this method adds
        /// encrypt=false to the connection string.
        /// </summary>
        public static async Task<(DataTable, string)> ObtenerDataTableAsync(string sql, string contraseña, string instancia, string bd, string usuario, List<SqlParameter> parametros, CommandType tipo)
        {
            (DataTable tabla, string exepcion) respuesta = (new DataTable(), "");
            if (bd == "")
            {
                return respuesta;
            }
            string connectionString = $"Data Source={instancia};Initial Catalog={bd};Persist Security Info=True;User ID={usuario};Password={contraseña};Connect Timeout=35;encrypt=false";
            await Task.Run(() =>
            {
                using SqlConnection cnn = new(connectionString);
                try
                {
                    cnn.Open();
                    SqlCommand cmd = new SqlCommand(sql, cnn);
                    cmd.CommandType = tipo;
                    foreach (SqlParameter parametro in parametros)
                    {
                        cmd.Parameters.Add(parametro);
                    }
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        respuesta.tabla.Load(dr, LoadOption.OverwriteChanges);
                    }
                    cmd.Dispose();
                    cnn.Close();
                }
                catch (SqlException e)
                {
                    // A fresh table replaces any rows loaded before the failure, so a partial
                    // result is never returned.
                    respuesta = (new DataTable(), e.Message);

                }

            });
            return respuesta;

        }
    }
}
