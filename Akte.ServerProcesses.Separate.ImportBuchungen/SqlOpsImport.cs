/*
 * Reads all Bus_Id values of dbo.Buchungssatz for one fixed Wj_Id through a parameterized query
 * and returns them as a list. The connection, command and reader come from AkteDbBo, and each is
 * released by its own using block. An empty result gives an empty list.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace Akte.ServerProcesses.Separate.ImportBuchungen
{

    internal class SqlOpsImport : Helper.SqlOperations
    {
        internal List<int> Test()
        {
            var retval = new List<int>();

            using (SqlConnection conn = AkteDbBo.CreateSqlConnection())
            {
                using (SqlCommand cmd = AkteDbBo.CreateSqlCommand(conn))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = @"
                                        SELECT Bus_Id
                                        FROM dbo.Buchungssatz
                                        WHERE Wj_Id = @idWj
                    ";
                    cmd.Parameters.Add("@idWj", SqlDbType.Int).Value = 27;
                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            retval.Add(rd.GetInt32(0));
                        }
                    }
                }
                conn.Close();
            }
            return retval;
        }
    }
}
