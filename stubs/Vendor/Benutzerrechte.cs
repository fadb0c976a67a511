// Stand-in for the maker's class WAC.Applications.Global.Portal.Benutzerrechte: an employee's function rights
// (e.g. 30 = "Mitarbeiterakte individuell pflegen"), read from the rights table dbo.BRRecht (db/schema.sql).
using System;
using System.Data.SqlClient;

namespace WAC.Applications.Global.Portal
{
    public class Benutzerrechte
    {
        /// <summary>
        /// Whether the employee holds the function right: the BRRecht entries of the right (Re_RfId) that hold for all
        /// clients (no Re_PsIdMaKa, no Re_MgId) and name the employee (Re_PsIdMa), one of the employee's teams
        /// (TeamMitarbeiter) or all employees (Re_TmId 1). A denying entry (Re_Zugriff 2) wins; without any entry the
        /// installation's default dbo.SYS_RightDefault_Get() decides.
        /// </summary>
        public bool HasRight(int idMitarbeiter, int rightId)
        {
            using (var conn = new WAC.Data.AkteDbBo().CreateSqlConnection())
            using (var cmd = new SqlCommand(
                "SELECT MIN(CASE WHEN br.Re_Zugriff = 2 THEN 0 ELSE 1 END) FROM dbo.BRRecht br " +
                "WHERE br.Re_RfId = @right AND ISNULL(br.Re_PsIdMaKa, 0) = 0 AND br.Re_MgId IS NULL " +
                "AND (br.Re_PsIdMa = @mit OR br.Re_TmId = 1 OR br.Re_TmId IN (SELECT tm.TmMit_TmId FROM dbo.TeamMitarbeiter tm WHERE tm.TmMit_PsId = @mit))", conn))
            {
                cmd.Parameters.AddWithValue("@right", rightId);
                cmd.Parameters.AddWithValue("@mit", idMitarbeiter);
                var granted = cmd.ExecuteScalar();
                if (granted != null && granted != DBNull.Value)
                    return Convert.ToInt32(granted) == 1;
                cmd.CommandText = "SELECT dbo.SYS_RightDefault_Get()";
                cmd.Parameters.Clear();
                return Convert.ToBoolean(cmd.ExecuteScalar());
            }
        }
    }
}
