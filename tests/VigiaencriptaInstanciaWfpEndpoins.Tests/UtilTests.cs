/*
 * Checks the Util helpers without a database server. Both connection string generators must
 * produce strings that parse back to the same server, catalog, user and password. ToSqlString must
 * give one DECLARE line per parameter. Each Conexion method must report failures through its
 * return value and msj instead of throwing. The failures tried are an empty database name, a
 * connection string of "" or "...", and a server that refuses the connection.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using VigiaencriptaInstanciaWfpEndpoins.Util;
using Xunit;

namespace VigiaencriptaInstanciaWfpEndpoins.Tests
{
    public class UtilTests
    {
        // Port 1 on loopback is closed, so the connection is refused without a server.
        private const string SinServidor = "Data Source=127.0.0.1,1;Initial Catalog=bd;User ID=u;Password=p;Connect Timeout=1";

        [Fact]
        public void StringConnectionGenerator_GivesBackServerDatabaseUserAndPassword()
        {
            StringConnectionGenerator generator = new StringConnectionGenerator();
            // Both generators go through the same assertions, so they must agree on all four
            // fields.
            foreach (string cadena in new[]
            {
                generator.GetMsSqlConnectionString("srv,1433", "CATALOGO", "usr", "clave"),
                generator.GetEntityConnectionString("srv,1433", "CATALOGO", "usr", "clave")
            })
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(cadena);
                Assert.Equal("srv,1433", builder.DataSource);
                Assert.Equal("CATALOGO", builder.InitialCatalog);
                Assert.Equal("usr", builder.UserID);
                Assert.Equal("clave", builder.Password);
                // An absent TrustServerCertificate keyword also reads as false, so this fails only
                // if a string turns it on.
                Assert.False(builder.TrustServerCertificate);
            }
        }

        [Fact]
        public void SqlParameterUtil_ToSqlString_DeclaresEachParameter()
        {
            List<SqlParameter> parametros = new List<SqlParameter>
            {
                new SqlParameter("@contrato", SqlDbType.Int) { Value = 15 },
                new SqlParameter("@rut", SqlDbType.VarChar) { Value = "7654321" }
            };

            // TrimEnd drops any trailing newline, so two parameters split into exactly two entries
            // and not three.
            string[] lineas = SqlParameterUtil.ToSqlString(parametros).TrimEnd().Split('\n');

            Assert.Equal(2, lineas.Length);
            Assert.StartsWith("DECLARE @contrato Int", lineas[0]);
            // Only the value followed by a semicolon is checked, so how the value is quoted or
            // typed is left open.
            Assert.Contains("15;", lineas[0]);
            Assert.StartsWith("DECLARE @rut VarChar", lineas[1]);
            Assert.Contains("7654321;", lineas[1]);
        }

        [Fact]
        public async Task Conexion_ErrorPaths_ReturnWithoutThrowing()
        {
            string msj;
            List<SqlParameter> parametros = new List<SqlParameter>();

            // An empty database name returns at once, without a server.
            Assert.Equal("", Conexion.ObtenerValor("select 1", "p", "127.0.0.1,1", "", "u", out msj));
            Assert.Null(Conexion.ObtenerDatos("select 1", "p", "127.0.0.1,1", "", "u", out msj));
            Assert.False(Conexion.EjecutarQuery("select 1", "p", "127.0.0.1,1", "", "u", out msj));
            // This overload takes parameters and a command type, and returns the boolean false
            // here where the short overload returns "".
            Assert.Equal(false, Conexion.ObtenerValor("select 1", "p", "127.0.0.1,1", "", "u", null, CommandType.Text, out msj));
            // An empty DataTable comes back rather than null, so callers can read Columns without
            // a null check.
            Assert.Empty(Conexion.ObtenerDataTable("select 1", "p", "127.0.0.1,1", "", "u", parametros, CommandType.Text, out msj).Columns);
            (DataTable tabla, string error) = await Conexion.ObtenerDataTableAsync("select 1", "p", "127.0.0.1,1", "", "u", parametros, CommandType.Text);
            Assert.Empty(tabla.Columns);
            // The async variant returns no error text for the empty database name.
            Assert.Equal("", error);

            // "" and "..." count as no connection.
            foreach (string vacia in new[] { "", "..." })
            {
                Assert.False(Conexion.EjecutarQuery("select 1", vacia, out msj));
                Assert.False(Conexion.ValidarQuery("select 1", vacia, out msj));
                Assert.Equal(false, Conexion.ObtenerValor("select 1", vacia, parametros, CommandType.Text, out msj));
            }

            // A server that cannot be reached comes back through msj.
            Assert.Equal("", Conexion.ObtenerValor("select 1", SinServidor, out msj));
            Assert.NotEmpty(msj);
            Assert.Empty(Conexion.ObtenerDatos("select 1", SinServidor, out msj).Rows);
            Assert.NotEmpty(msj);
            Assert.False(Conexion.EjecutarQuery("select 1", SinServidor, out msj));
            Assert.NotEmpty(msj);
            Assert.False(Conexion.ValidarQuery("select 1", SinServidor, out msj));
            Assert.NotEmpty(msj);
            // For an unreachable server this overload returns null, not the false it gives for an
            // empty connection string.
            Assert.Null(Conexion.ObtenerValor("select 1", SinServidor, parametros, CommandType.Text, out msj));
            Assert.NotEmpty(msj);
        }
    }
}
