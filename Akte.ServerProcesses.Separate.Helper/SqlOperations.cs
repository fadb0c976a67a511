/*
 * Reads a staff member's stored password value and short name from the database through a shared
 * AkteDbBo instance. Each new instance points ConnectionBuilder at Static.DataPath and replaces
 * the shared static AkteDbBo, so the data path must be set before construction.
 */
using System;
using Akte.ServerProcesses.Separate.Helper;
using System.Data.SqlClient;
using System.Data;
using WAC.Data;

namespace Akte.ServerProcesses.Separate.Helper
{
    public class SqlOperations
    {
        /// <summary>
        /// Static, so all instances share one; the property creates it lazily when none exists.
        /// </summary>
        static IAkteDbBo _akteDbBo;
        protected static IAkteDbBo AkteDbBo
        {
            get
            {
                if (_akteDbBo == null)
                {
                    _akteDbBo = new AkteDbBo();
                }
                return _akteDbBo;
            }
            private set { }
        }
        public SqlOperations()
        {
            try
            {
                ConnectionBuilder.DataPath = Static.DataPath;
                Static.Log.Info("SqlOperations dataPath = " + ConnectionBuilder.DataPath);
                // Errors are logged and rethrown, so a failed setup reaches the caller, such as
                // Login.
                _akteDbBo = new AkteDbBo();
            }
            catch (Exception ex)
            {
                Static.Log.Error(ex);
                throw;
            }
        }

        internal bool GetUserParams(int idMitarbeiter, out string crypted, out string kurzname)
        {
            crypted = null;
            kurzname = null;
            var found = false;

            using (SqlConnection connection = AkteDbBo.CreateSqlConnection())
            {
                using (SqlCommand command = AkteDbBo.CreateSqlCommand(connection))
                {
                    command.CommandType = CommandType.Text;
                    // Parameterized query that joins password and person rows by id; only the
                    // first row is read, and GetString throws if either column is NULL.
                    command.CommandText = @"
                        SELECT sp.Passwort, ps.Ps_KurzName 
                        FROM SYS_Passwort sp 
                        INNER JOIN Person_v4 ps ON sp.Ps_Id = ps.Ps_Id
                        WHERE sp.Ps_Id = @idMitarbeiter
                    ";

                    SqlParameter par;

                    par = command.Parameters.Add("@idMitarbeiter", SqlDbType.Int);
                    par.Value = idMitarbeiter;

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        // With no row, both out values stay null and false is returned.
                        if (reader.Read())
                        {
                            crypted = reader.GetString(0);
                            kurzname = reader.GetString(1);
                            found = true;
                        }
                    }
                }
                connection.Close();
                return found;
            }

        }
    }
}
