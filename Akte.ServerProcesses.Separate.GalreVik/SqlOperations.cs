/*
 * Static data access for the sync job, built on Helper.SqlOperations. Each query runs on its own
 * connection from AkteDbBo.CreateSqlConnection. Every command except the GUID update in
 * CreateMandantGuid uses the shared AkteDbBo.CommandTimeout, which the two timeout helpers change
 * in place and return the previous value of, so a caller can restore it afterwards. The reads
 * cover staff with portal login, clients, licensed subject areas, the default access flag and
 * individual rights. The writes store hash strings and newly created client GUIDs. GetMandanten
 * also rebuilds Static.MandantenGuids as a side effect.
 */
using Akte.ServerProcesses.Separate.Helper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using WAC.Configuration;

namespace Akte.ServerProcesses.Separate.GalreVik
{
	internal class SqlOperations : Helper.SqlOperations
	{

		/// <summary>
		/// Same FROM/WHERE text as the query inlined in GetMitarbeiterMitPortalLogin: time rows
		/// without delete flag, portal LoginFlags with bit value 2 set, and dlNetworkMemberType
		/// equal to 5.
		/// </summary>
		internal const string SQL_MitarbeiterMitPortalLogin_FROM_WHERE = @"
                    FROM dbo.Person_v4 ps
                               INNER JOIN dbo.Personalie          pl ON pl.Ps_Id = ps.Ps_Id
                               INNER JOIN dbo.Mitarbeiter_Zeit_v4 mz ON mz.Pl_Id = pl.Pl_Id
                               INNER JOIN dbo.Person_Portal       pp ON pp.Ps_Id = ps.Ps_Id
                           WHERE mz.diDeleteFlag = 0                 -- keine Mitarbeiter mit Löschflag
                                   AND ((pp.LoginFlags & 2) > 0)     -- nur Mitarbeiter mit aktivem Portal-Login
                                   AND pp.dlNetworkMemberType = 5";

		/// <summary>
		/// Multiplies the shared timeout and returns the old value. For example, 30 s with factor 4
		/// becomes 120 s and 30 is returned. A factor of 0 sets it to 0, which SqlCommand treats as
		/// no time limit.
		/// </summary>
		internal static int IncreaseCommandTimeoutByFactor(int factor)
		{
			int oldSecs = AkteDbBo.CommandTimeout;

			Static.Log.Debug(String.Format("CommandTimeout Original: {0} Sekunden", AkteDbBo.CommandTimeout));

			AkteDbBo.CommandTimeout = AkteDbBo.CommandTimeout * factor;

			Static.Log.Debug(String.Format("CommandTimeout neu: {0} Sekunden", AkteDbBo.CommandTimeout));

			return oldSecs;
		}

		/// <summary>
		/// Same swap as above but with an absolute value; pass the returned seconds back here to
		/// restore the earlier timeout.
		/// </summary>
		internal static int SetCommandTimeout(int value)
		{
			int oldSecs = AkteDbBo.CommandTimeout;

			Static.Log.Debug(String.Format("CommandTimeout Original: {0} Sekunden", AkteDbBo.CommandTimeout));

			AkteDbBo.CommandTimeout = value;

			Static.Log.Debug(String.Format("CommandTimeout neu: {0} Sekunden", AkteDbBo.CommandTimeout));

			return oldSecs;
		}

		/// <summary>
		/// KStGewSt is replaced by its licensed subset, and the return value is the licensed subset
		/// of sachgebietIdsToCheck. Intersect keeps the ascending order of licensedIds and drops
		/// duplicates. For example, licensed {3,5,7} and check [7,2,3] give [3,7].
		/// </summary>
		internal static List<int> GetSachgebieteForCurrentLicence(List<int> sachgebietIdsToCheck, ref List<int> KStGewSt)
		{
			List<int> licensedIds = new List<int>();

			using (SqlConnection conn = AkteDbBo.CreateSqlConnection())
			{
				// A register linked to several licensed install types comes back more than once;
				// the Intersect calls below collapse those repeats.
				using (SqlCommand cmd = new SqlCommand(@"SELECT reg.Reg_Id 
                                  FROM Register reg INNER JOIN tIARegister ON tIARegister.fiReg = reg.Reg_Id 
                                                    INNER JOIN tInstArt    ON tInstArt.idIA = tIARegister.fiIA 
                                 WHERE tInstArt.dbIALizenz <> 0 ORDER BY reg.Reg_Id", conn))
				{
					cmd.CommandType = CommandType.Text;
					cmd.CommandTimeout = AkteDbBo.CommandTimeout;

					using (SqlDataReader reader = cmd.ExecuteReader())
					{
						while (reader.Read())
							licensedIds.Add(reader.GetInt32(0));
					}
				}
			}

			// Nur die Sachgebiete liefern, fuer die eine Lizenz vorhanden ist
			// ...und bereits in KStGewSt vorhanden sind
			KStGewSt = licensedIds.Intersect(KStGewSt).ToList();

			return licensedIds.Intersect(sachgebietIdsToCheck).ToList();
		}

		/// <summary>
		/// Builds one Mitarbeiter per distinct row, ordered by staff number. Pl_Id and AODomainHash
		/// are part of the DISTINCT, so a person with several Personalie or time rows can appear
		/// more than once. The reader below depends on this column order, indexes 0 to 5.
		/// </summary>
		internal static List<Mitarbeiter> GetMitarbeiterMitPortalLogin()
		{
			List<Mitarbeiter> mitarbeiter = new List<Mitarbeiter>();

			string sql = @"SELECT DISTINCT
                                   ps.Ps_Id AS MitarbeiterId,
                                   ps.Ps_Nr AS MitarbeiterNr,
                                   ps.Ps_Kurzname AS MitarbeiterKurzname,
                                   pl.Pl_Id,
                                   mz.AODomainHash,
                                   IsNull(pp.Ps_GUID, '') AS NetworkMemberId
                           
                    FROM dbo.Person_v4 ps
                               INNER JOIN dbo.Personalie          pl ON pl.Ps_Id = ps.Ps_Id
                               INNER JOIN dbo.Mitarbeiter_Zeit_v4 mz ON mz.Pl_Id = pl.Pl_Id
                               INNER JOIN dbo.Person_Portal       pp ON pp.Ps_Id = ps.Ps_Id
                           WHERE mz.diDeleteFlag = 0                 -- keine Mitarbeiter mit Löschflag
                                   AND ((pp.LoginFlags & 2) > 0)     -- nur Mitarbeiter mit aktivem Portal-Login
                                   AND pp.dlNetworkMemberType = 5
                           ORDER BY ps.Ps_Nr;";

			using (SqlConnection conn = AkteDbBo.CreateSqlConnection())
			{
				using (SqlCommand cmd = new SqlCommand(sql, conn))
				{
					cmd.CommandType = CommandType.Text;
					cmd.CommandTimeout = AkteDbBo.CommandTimeout;


					using (SqlDataReader reader = cmd.ExecuteReader())
					{
						while (reader.Read())
						{
							// A NULL AODomainHash becomes an empty string, and MemberId is made
							// non-NULL by IsNull in the SQL. Kurzname is read without a NULL
							// check.
							string hashPsString = "";
							if (!reader.IsDBNull(4))
								hashPsString = reader.GetString(4);
							mitarbeiter.Add(new Mitarbeiter()
							{
								IdPerson = reader.GetInt32(0),
								Nummer = reader.GetInt32(1),
								Kurzname = reader.GetString(2),
								IdPersonalie = reader.GetInt32(3),
								Hashstring = hashPsString,
								MemberId = reader.GetString(5),
							});
						}
					}
				}
			}

			return mitarbeiter;
		}

		/// <summary>
		/// Erstellt eine neue GUID für den Mandanten.
		/// </summary>
		/// <param name="idMandant">Ps_Id des Mandanten.</param>
		/// <returns>Neue GUID als String.</returns>
		private static string CreateMandantGuid(int idMandant)
		{
			// Neue GUID als String erzeugen
			string guidMandant = Guid.NewGuid().ToString();

			// Storing the GUID in dcGuidSDN lets the next GetMandanten run take it from column 2
			// instead of generating another one. This update runs on a second connection while the
			// caller's reader is still open.
			string sql = "UPDATE Person_v4 SET dcGuidSDN = @guidMandant WHERE Ps_Id = @idMandant";

			using (SqlConnection conn = AkteDbBo.CreateSqlConnection())
			{
				using (SqlCommand cmd = new SqlCommand(sql, conn))
				{
					cmd.CommandType = CommandType.Text;
					cmd.Parameters.AddWithValue("@guidMandant", guidMandant);
					cmd.Parameters.AddWithValue("@idMandant", idMandant);

					// Sql ausfuehren
					cmd.ExecuteNonQuery();
				}
			}

			return guidMandant;
		}

		/// <summary>
		/// Counts licensed install types linked to this register; true as soon as at least one
		/// exists, false otherwise.
		/// </summary>
		internal static bool SachgebietIsLicensed(int idSachgebiet)
		{
			using (SqlConnection conn = AkteDbBo.CreateSqlConnection())
			{
				string sql = @"SELECT COUNT(* ) FROM tIARegister INNER JOIN tInstArt    ON tInstArt.idIA = tIARegister.fiIA 
                                WHERE tInstArt.dbIALizenz <> 0 AND tIARegister.fiReg = @idSachgebiet";

				using (SqlCommand cmd = new SqlCommand(sql, conn))
				{
					cmd.CommandType = CommandType.Text;
					cmd.CommandTimeout = AkteDbBo.CommandTimeout;
					cmd.Parameters.AddWithValue("@idSachgebiet", idSachgebiet);

					using (SqlDataReader reader = cmd.ExecuteReader())
					{
						if (reader.Read())
							return reader.GetInt32(0) > 0;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Updates every Mitarbeiter_Zeit_v4 row of the Personalie, so all time rows of one
		/// Personalie receive the same hash.
		/// </summary>
		internal static void SaveHashString(Mitarbeiter mitarbeiter)
		{
			string sql = "UPDATE dbo.Mitarbeiter_Zeit_v4 SET AODomainHash = @hashstring WHERE Pl_Id = @idPersonalie";

			using (SqlConnection conn = AkteDbBo.CreateSqlConnection())
			{
				// The command is created outside the using so its type and timeout can be set
				// first; using(cmd) below still disposes it.
				SqlCommand cmd = new SqlCommand(sql, conn);
				cmd.CommandType = CommandType.Text;
				cmd.CommandTimeout = AkteDbBo.CommandTimeout;

				using (cmd)
				{
					cmd.Parameters.AddWithValue("@hashstring", mitarbeiter.Hashstring);
					cmd.Parameters.AddWithValue("@idPersonalie", mitarbeiter.IdPersonalie);
					cmd.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Liest alle Mandanten aus der Datenbank.
		/// </summary>
		internal static List<Mandant> GetMandanten()
		{
			List<Mandant> lstMandanten = new List<Mandant>();

			// Replaced on every call, so the dictionary holds only the clients of this read.
			Static.MandantenGuids = new Dictionary<int, Guid>();

			string orgIdMandant;
			int idMandant;

			using (SqlConnection conn = AkteDbBo.CreateSqlConnection())
			{
				// Clients are persons owning at least one file not in the recycle bin whose
				// template type is 1 or 2. Several Portal_Organization rows for one person produce
				// several rows here.
				string sql = @"
                    SELECT   DISTINCT 
                                p.Ps_Id AS IdMandant,
                                po.I_Organization AS OrgIdMandant,
                                p.dcGuidSDN AS GuidMandant,                        
                                p.Ps_Nr AS MandantNr
                    FROM     dbo.Akten a
                                INNER JOIN dbo.Person_v4           p   ON p.Ps_Id    = a.Ps_Id
                                INNER JOIN dbo.Aktenvorlagen_Namen avn ON avn.AVN_Id = a.AVN_Id
                                LEFT  JOIN dbo.Portal_Organization po  ON po.Ps_Id   = p.Ps_Id
                    WHERE    avn.AVN_Aktentyp IN (1, 2) AND a.Akt_Papierkorb = 0
                    ORDER BY p.Ps_Nr";

				using (SqlCommand cmd = new SqlCommand(sql, conn) { CommandType = CommandType.Text, CommandTimeout = AkteDbBo.CommandTimeout })
				using (SqlDataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						idMandant = reader.GetInt32(0);

						// Precedence is organisation id, then the stored dcGuidSDN, else a new
						// GUID written back by CreateMandantGuid. For example, a NULL org id with
						// dcGuidSDN set uses dcGuidSDN.
						if (!reader.IsDBNull(1))
							orgIdMandant = reader.GetString(1);
						else if (!reader.IsDBNull(2))
							orgIdMandant = reader.GetString(2);
						else
							orgIdMandant = CreateMandantGuid(idMandant);

						lstMandanten.Add(new Mandant() { MandantId = idMandant, OrgIdMandant = orgIdMandant, MandantNr = reader.GetInt32(3) });
						// Add throws on a repeated Ps_Id, and new Guid throws FormatException on a
						// non-GUID string; either aborts the whole read.
						Static.MandantenGuids.Add(idMandant, new Guid(orgIdMandant));
					}
				}
			}

			return lstMandanten;
		}

		internal static bool GetRightDefault()
		{
			if (AkteProdukt.InstalledProdukt == AkteProdukt.SBS) return true; // Bei SBS gab es das Default-Recht nicht. Die Rechte waren immer alle zulässig.

			string sql = "SELECT  [dbo].[SYS_RightDefault_Get]() AS ZugriffDefault";

			using (SqlConnection conn = AkteDbBo.CreateSqlConnection())
			{
				using (SqlCommand cmd = new SqlCommand(sql, conn))
				{
					cmd.CommandType = CommandType.Text;
					cmd.CommandTimeout = AkteDbBo.CommandTimeout;

					// The unboxing cast throws if the scalar function returns NULL.
					return (bool)cmd.ExecuteScalar();
				}
			}
		}

		/// <summary>
		/// ids is passed as a single varchar(max) parameter; an empty generated SQL gives an empty
		/// list.
		/// </summary>
		internal static List<SyncZugriffRecht> GetIndivUserRights(IUserRightsReader userRightsReader, int typ, string ids, Static.Rechtearten rechteart)
		{
			// The reader supplies SQL per typ and rechteart. Its result must return the access
			// bit, staff id, client id and right id in that order, and it must use @Ids.
			// RechteArtId comes from the argument, not from the row.
			string sql = userRightsReader.GenerateSQL(typ, rechteart);
			List<SyncZugriffRecht> userRights = new List<SyncZugriffRecht>();

			try
			{
				if (!string.IsNullOrEmpty(sql))
				{
					using (SqlConnection conn = AkteDbBo.CreateSqlConnection())
					{
						using (SqlCommand cmd = new SqlCommand(sql, conn))
						{
							cmd.CommandType = CommandType.Text;
							cmd.CommandTimeout = AkteDbBo.CommandTimeout;
							cmd.Parameters.Add("@Ids", SqlDbType.VarChar, -1).Value = ids;

							using (SqlDataReader reader = cmd.ExecuteReader())
							{
								while (reader.Read())
								{
									userRights.Add(new SyncZugriffRecht()
									{
										Zugriff = reader.GetBoolean(0),
										MitarbeiterId = reader.GetInt32(1),
										MandantId = reader.GetInt32(2),
										RechteId = reader.GetInt32(3),
										RechteArtId = (int)rechteart
									});
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				// The typ and full SQL text are logged for diagnosis, and throw; keeps the
				// original stack trace for the caller.
				Static.DoLogging(Enums.LogLevel.Error, $"exception: {ex}\r\nTyp={typ}, sql=\r\n{sql}");
				throw;
			}

			return userRights;
		}
	}
}
