/*
 * Renders each parameter as one T-SQL DECLARE line, so a parameterized call can be read as plain
 * script; an empty list gives an empty string.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;

namespace VigiaencriptaInstanciaWfpEndpoins.Util
{
    public class SqlParameterUtil
    {
        public static string ToSqlString(List<SqlParameter> list)
        {
            StringBuilder sql = new StringBuilder();
            foreach (var val in list)
            {
                sql.Append("DECLARE ");
                sql.Append($"{val.ParameterName} ");
                sql.Append($"{val.SqlDbType} ");
                sql.Append(" = ");
                sql.Append($"{val.Value}");
                sql.Append(";");
                sql.AppendLine();
            }
            return sql.ToString();
        }
    }
}
