// Stand-in for the maker's library WAC.Applications.Global.Portal: the employee signed in for the portal
// (PortalRequest.SetAngemeldeterMitarbeiterSimple, GetAngemeldeterMitarbeiterEx), read from Person_v4.
using System.Data.SqlClient;

namespace WAC.Applications.Global.Portal
{
    public static partial class PortalRequest
    {
        private static int _idAngemeldeterMitarbeiter;

        /// <summary>Signs the employee (Person_v4.Ps_Id) in for this process.</summary>
        public static void SetAngemeldeterMitarbeiterSimple(int idMitarbeiter, bool isAspMandant)
        {
            _idAngemeldeterMitarbeiter = idMitarbeiter;
        }

        /// <summary>The signed-in employee's number and short name from Person_v4; null when there is no such row.</summary>
        public static PersonInfo GetAngemeldeterMitarbeiterEx()
        {
            using (var conn = new WAC.Data.AkteDbBo().CreateSqlConnection())
            using (var cmd = new SqlCommand("SELECT Ps_Nr, Ps_KurzName FROM dbo.Person_v4 WHERE Ps_Id = @id", conn))
            {
                cmd.Parameters.AddWithValue("@id", _idAngemeldeterMitarbeiter);
                using (var reader = cmd.ExecuteReader())
                {
                    if (!reader.Read()) return null;
                    return new PersonInfo { Ps_Nr = reader.GetInt32(0), Kurzname = reader.IsDBNull(1) ? "" : reader.GetString(1) };
                }
            }
        }
    }
}
