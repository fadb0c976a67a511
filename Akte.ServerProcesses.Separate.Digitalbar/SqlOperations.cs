/*
 * Registers imported documents and Postbuch entries in the archive database through SqlClient
 * commands, and answers the lookups those inserts need: Zeitraum, folder rows, registers,
 * templates, staff and options. Record ids are not generated by the tables. GetNewId draws them in
 * advance from the stored procedure dbo.sp10it_get_id, so each insert knows its key before it
 * runs. InsertIntoDokumentInfo produces the document id and renamed file path that match the
 * idDokument and filePathDocId inputs of InsertIntoAktenstruktur, UpdateDokumentInfoEncryption and
 * CreatePostbucheintrag. CreatePostbucheintrag chains the Postbuch, term and term-step inserts on
 * one connection and transaction, while the lookups they call open connections of their own; the
 * static UserId, SachgebietId and KanzleiAkteId must be set first.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Xml;
using WAC.Common.KOrg.TransferableObjectSystem;
using WAC.Common.KOrg.TransferableObjectSystem.ObjectMapping;

namespace Akte.ServerProcesses.Separate.Digitalbar
{
    /// <summary>
    /// Static data-access methods for the import process. Most methods create, use and dispose
    /// their own connection per call through AkteDbBo. The Postbuch and term methods instead take
    /// the connection and transaction from their caller, so their rows commit or roll back
    /// together.
    /// </summary>
    internal class SqlOperations : Helper.SqlOperations
    {
        /// <summary>
        /// Id written as creator or modifier: DI_AngelegtDurch in DokumentInfo, flMitIdErf and
        /// flMitIdAend in tPostbuch, and flLastModifiedBy in tTerm. For a Kanzleiakte it is also
        /// the fallback responsible clerk. Being static, one value applies to every call in the
        /// process until it is reassigned.
        /// </summary>
        internal static int UserId
        {
            get;
            set;
        }

        /// <summary>
        /// Fallback flRegId for new tPostbuch rows, used when the chosen Dokumentvorlage has no
        /// register or cannot be found (regId 0 from getDokumentvorlage).
        /// </summary>
        internal static int SachgebietId
        {
            get;
            set;
        }

        /// <summary>
        /// When set, GetAktenstrukturId narrows a Kanzleiakte search to this Akt_Id.
        /// InsertIntotPostbuch uses it as the responsible office of a Mitarbeiterakte entry,
        /// falling back to 1 when it is null.
        /// </summary>
        internal static int? KanzleiAkteId
        {
            get;
            set;
        }

        internal static int Postbucheintrag
        {
            get;
            set;
        }

        /// <summary>
        /// Fügt einen neuen Datensatz in die Aktenstruktur ein.
        /// </summary>
        /// <param name="aktenId">Id des übergeordneten Ordners (Aktenstruktur.Akt_Id)</param>
        /// <param name="idDokument">Id des Dokuments</param>
        /// <param name="dokumentName">Dokumentenname (als Kommentar)</param>
        /// <param name="ztId">ZeitraumId</param>
        /// <param name="asParentId">Id des übergeordneten Datensatzes</param>
        /// <param name="regId">Id des Registers des Vorgangs</param>
        /// <returns>Id des hinzugefügten Datensatzes</returns>
        internal static int InsertIntoAktenstruktur(int aktenId, int idDokument, string dokumentName, int? ztId, int asParentId, int? regId = (int)RegisterType.ExterneAkte)
        {
            // Stays 0 unless the INSERT reports at least one affected row, so 0 means nothing was
            // written.
            int aktenstrukturId = 0;
            // Columns with no parameter get fixed values: DokV_Id, dmProperties, FilterGroupId and
            // ReleaseId are NULL; AS_Link, AS_System and ReleaseType are 0. The statement always
            // references @AktenId, @DokumentName and @AS_ParentId, but those parameters are added
            // only for a non-zero aktenId, a non-empty dokumentName and a non-zero asParentId. Any
            // other input makes SqlClient fail with an undeclared or unsupplied parameter, so
            // callers must pass all three.
            string StrSql = $@"INSERT INTO [dbo].[Aktenstruktur]
                                        ([AS_Id]
                                        ,[Akt_Id]
                                        ,[DI_Id]
                                        ,[Zt_Id]
                                        ,[DokV_Id]
                                        ,[Reg_Id]
                                        ,[App_Id]
                                        ,[AS_Text]
                                        ,[AS_Link]
                                        ,[AS_ParentId]
                                        ,[AS_SortNr]
                                        ,[AS_System]
                                        ,[dmProperties]
                                        ,[flRegTree]
                                        ,[FilterGroupId]
                                        ,[ReleaseType]
                                        ,[ReleaseId])
                                    VALUES
                                        (@AS_Id
                                        ,@AktenId
                                        ,@DokumentId
                                        ,@Zt_Id                     --<Zt_Id, int,>
                                        ,NULL                       --<DokV_Id, int,>
                                        ,@Reg_Id                    --<Reg_Id, int,>        -- externe Dokumente
                                        ,@App_Id                    --<App_Id, int,>
                                        ,@DokumentName              --<AS_Text, varchar(50),>
                                        ,0                          --<AS_Link, smallint,>
                                        ,@AS_ParentId               --<AS_ParentId, int,>
                                        ,@SortNr                    --<AS_SortNr, int,>
                                        ,0                          --<AS_System, smallint,>
                                        ,NULL                       --<dmProperties, text,>
                                        ,@flRegTree                 --<flRegTree, int,>
                                        ,NULL                       --<FilterGroupId, uniqueidentifier,>
                                        ,0                          --<ReleaseType, int,>
                                        ,NULL)                      --<ReleaseId, uniqueidentifier,>";
            // The connection and command live only for this call and are disposed when the using
            // blocks end, also on an exception.
            using (SqlConnection Connection = AkteDbBo.CreateSqlConnection())
            {
                using (SqlCommand cmd = AkteDbBo.CreateSqlCommand(StrSql, Connection))
                {
                    cmd.CommandType = CommandType.Text;
                    // The key is drawn before the INSERT from the id procedure on a separate
                    // connection. The returned id is therefore known without reading the row back.
                    // The drawn number is used up even if the INSERT later fails.
                    int id = GetNewId("Aktenstruktur");
                    cmd.Parameters.Add("@AS_Id", SqlDbType.Int).Value = id;
                    // Precondition: a zero aktenId leaves @AktenId undeclared and the INSERT
                    // throws; see the statement comment above.
                    if (aktenId != 0)
                        cmd.Parameters.Add("@AktenId", SqlDbType.Int).Value = aktenId;
                    // DI_Id is linked only when the register is the ExterneAkte default; App_Id at
                    // the next steps follows the same test. With the default regId the row gets
                    // DI_Id = idDokument and App_Id 1000. With any other regId, including null,
                    // both are NULL and the row refers to no document.
                    cmd.Parameters.Add("@DokumentId", SqlDbType.Int).Value = regId == (int)RegisterType.ExterneAkte ? (object)idDokument : DBNull.Value;
                    if (!string.IsNullOrEmpty(dokumentName))
                        cmd.Parameters.Add("@DokumentName", SqlDbType.VarChar, 50).Value = dokumentName;
                    // A null ztId writes Zt_Id NULL. GetSortNummer and GetAktenstrukturId then
                    // group the row with the other Zt_Id-less rows of the Akte.
                    cmd.Parameters.Add("@Zt_Id", SqlDbType.Int).Value = ztId ?? (object)DBNull.Value;
                    if (asParentId != 0)
                        cmd.Parameters.Add("@AS_ParentId", SqlDbType.Int).Value = asParentId;
                    // An explicitly passed null regId gives Reg_Id NULL, and GetRegTreeId then
                    // returns null, so flRegTree is NULL as well.
                    cmd.Parameters.Add("@Reg_Id", SqlDbType.Int).Value = regId ?? (object)DBNull.Value;
                    // 1000 is the same App_Id that GetDokVId filters on. GetAktenstrukturId only
                    // searches rows with App_Id IS NULL, so rows written here for ExterneAkte are
                    // never returned there.
                    cmd.Parameters.Add("@App_Id", SqlDbType.Int).Value = regId == (int)RegisterType.ExterneAkte ? 1000 : (object)DBNull.Value;
                    // flRegTree is the idRegTree row of tRegisterTree whose flRegister equals this
                    // register. With no such row the column stays NULL.
                    int? regTreeId = GetRegTreeId(regId);
                    cmd.Parameters.Add("@flRegTree", SqlDbType.Int).Value = regTreeId ?? (object)DBNull.Value;
                    // Next sort number within the same Akt_Id and Zt_Id. For existing numbers 1, 2
                    // and 7 it is 8. When the Akte has no rows yet, GetSortNummer yields 0.
                    cmd.Parameters.Add("@SortNr", SqlDbType.Int).Value = GetSortNummer(aktenId, ztId);
                    // ExecuteNonQuery returns the affected row count; only a positive count
                    // publishes the drawn id.
                    if (cmd.ExecuteNonQuery() > 0)
                        aktenstrukturId = id;
                }
            }
            return aktenstrukturId;
        }

        /// <summary>
        /// Fügt einen neuen Datensatz in die Dokumentinfo ein.
        /// </summary>
        /// <param name="psId">Id der Person/des Mitarbeiters</param>
        /// <param name="filePath">Dateipfad zum Dokument</param>
        /// <param name="ztId">ZeitraumId</param>
        /// <param name="idDokument">Id des Dokuments</param>
        /// <param name="filePathDocId">Dateipfad des Dokuments mit umbenannter Datei</param>
        /// <returns>bool</returns>
        internal static bool InsertIntoDokumentInfo(int psId, string filePath, int? ztId, out int idDokument, out string filePathDocId)
        {
            // Result flag; true only when the INSERT affects a row.
            bool resultDokInfo = false;
            // Local clock time for DI_AngelegtAm, read once so the stored creation time is fixed
            // before the queries run.
            DateTime dt = DateTime.Now;
            // The id is drawn first because it becomes part of the new file name and of the
            // DI_DocInfo XML. The out value is set even when the INSERT later fails, so callers
            // must check the return value before using it.
            idDokument = GetNewId("DokumentInfo");
            string fileNameNoExt = Path.GetFileNameWithoutExtension(filePath);
            string fileExt = Path.GetExtension(filePath);
            // Only builds the name; no file is renamed or moved here. Example: C:\in\scan.pdf with
            // id 4711 gives C:\in\scan_4711.pdf. A path without a directory, such as scan.pdf,
            // yields scan_4711.pdf, because GetDirectoryName returns an empty string.
            filePathDocId = Path.Combine(Path.GetDirectoryName(filePath), $"{fileNameNoExt}_{idDokument}{fileExt}");
            // UserId and GetDokVId() are interpolated into the SQL text rather than passed as
            // parameters. GetDokVId therefore runs its own query while this string is built,
            // before the insert connection exists. If no template matches, DokV_ID is written as
            // 0. Most other columns are fixed: no editor, opener or printer, status 0, empty print
            // texts, icon 3 and dlEncryption 0. UpdateDokumentInfoEncryption may change
            // dlEncryption afterwards.
            string StrSqlDokInfo = $@"INSERT INTO [dbo].[DokumentInfo]
                                        ([DI_Id]
                                        ,[Zt_Id]
                                        ,[Ps_Id]
                                        ,[DI_DocInfo]
                                        ,[DI_AngelegtDurch]
                                        ,[DI_AngelegtAm]
                                        ,[DI_BearbeitetDurch]
                                        ,[DI_BearbeitetAm]
                                        ,[DI_GeoeffnetDurch]
                                        ,[DI_GeoeffnetAm]
                                        ,[DI_GedrucktDurch]
                                        ,[DI_GedrucktAm]
                                        ,[DI_Status]
                                        ,[DI_PrntOptText]
                                        ,[DI_PrntOptGenText]
                                        ,[DI_PropShowOnStart]
                                        ,[DI_NichtLoeschbar]
                                        ,[DI_NichtVortragbar]
                                        ,[DI_AktBuchMonat]
                                        ,[dlIconNr]
                                        ,[dlParentDocID]
                                        ,[dcZustand]
                                        ,[DokV_ID]
                                        ,[flZustKanzlei]
                                        ,[dcDummyInfo]
                                        ,[dcFilePath]
                                        ,[dlFeatures]
                                        ,[dcDMSKey]
                                        ,[dlEncryption])
                                    VALUES
                                        (@DI_Id
                                        ,@Zt_Id                         --<Zt_Id, int,>
                                        ,@Ps_Id                         --<Ps_Id, int,>
                                        ,@DI_DocInfo                    --<DI_DocInfo, text,>
                                        ,{UserId}                       --<DI_AngelegtDurch, int,>
                                        ,@DI_AngelegtAm              --<DI_AngelegtAm, datetime,>
                                        ,NULL                           --<DI_BearbeitetDurch, int,>
                                        ,NULL                           --<DI_BearbeitetAm, datetime,>
                                        ,NULL                           --<DI_GeoeffnetDurch, int,>
                                        ,NULL                           --<DI_GeoeffnetAm, datetime,>
                                        ,NULL                           --<DI_GedrucktDurch, int,>
                                        ,NULL                           --<DI_GedrucktAm, datetime,>
                                        ,0                              --<DI_Status, smallint,>
                                        ,''                             --<DI_PrntOptText, text,>
                                        ,''                             --<DI_PrntOptGenText, text,>
                                        ,0                              --<DI_PropShowOnStart, smallint,>
                                        ,0                              --<DI_NichtLoeschbar, smallint,>
                                        ,0                              --<DI_NichtVortragbar, smallint,>
                                        ,0                              --<DI_AktBuchMonat, int,>
                                        ,3                              --<dlIconNr, int,>
                                        ,NULL                           --<dlParentDocID, int,>
                                        ,''                             --<dcZustand, varchar(10),>
                                        ,{GetDokVId()}                  --<DokV_ID, int,>
                                        ,NULL                           --<flZustKanzlei, int,>
                                        ,NULL                           --<dcDummyInfo, varchar(255),>
                                        ,@FilePath
                                        ,0                              --<dlFeatures, int,>
                                        ,''                             --<dcDMSKey, varchar(100),>
                                        ,0)                             --<dlEncryption, int,>";
            using (SqlConnection Connection = AkteDbBo.CreateSqlConnection())
            {
                using (SqlCommand cmd = AkteDbBo.CreateSqlCommand(StrSqlDokInfo, Connection))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.Add("@DI_Id", SqlDbType.Int).Value = idDokument;
                    cmd.Parameters.Add("@DI_AngelegtAm", SqlDbType.DateTime).Value = dt;
                    // The stored XML points at the renamed path, not at the original filePath.
                    // GetDocInfoXmlProperties escapes it for the attribute.
                    cmd.Parameters.Add("@DI_DocInfo", SqlDbType.Text).Value = GetDocInfoXmlProperties(filePathDocId);
                    // A psId of 0 means no person and is stored as NULL rather than as 0.
                    if (psId == 0)
                        cmd.Parameters.Add("@Ps_Id", SqlDbType.Int).Value = DBNull.Value;
                    else
                        cmd.Parameters.Add("@Ps_Id", SqlDbType.Int).Value = psId;
                    // filePathDocId always contains at least the appended _id part, so this test
                    // always passes and @FilePath is always supplied.
                    if (!string.IsNullOrEmpty(filePathDocId))
                        cmd.Parameters.Add("@FilePath", SqlDbType.VarChar, 300).Value = filePathDocId;
                    cmd.Parameters.Add("@Zt_Id", SqlDbType.Int).Value = ztId ?? (object)DBNull.Value;
                    // true when the row was written; exceptions from SqlClient are not caught and
                    // reach the caller.
                    if (cmd.ExecuteNonQuery() > 0)
                        resultDokInfo = true;
                }
            }
            return resultDokInfo;
        }

        /// <summary>
        /// Ermittelt eine neue Id.
        /// </summary>
        /// <param name="tableName">Tabellenname</param>
        /// <returns>Id für einen neuen Datensatz</returns>
        internal static int GetNewId(string tableName)
        {
            // Used by every insert in this class and called once per new row, including inside the
            // Postbuch transaction.
            Static.Log.Debug("Neue Id ermitteln...");
            int newId = 0;
            // The procedure receives the table name and hands back the next key in an output
            // parameter. Its return value signals errors.
            string cmdText = "dbo.sp10it_get_id";
            using (SqlConnection Connection = AkteDbBo.CreateSqlConnection())
            {
                using (SqlCommand cmd = AkteDbBo.CreateSqlCommand(cmdText, Connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@tablename", SqlDbType.VarChar, 50).Value = tableName;
                    // The output parameter needs an initial value and the Output direction before
                    // execution, or its value cannot be read afterwards.
                    cmd.Parameters.Add("@newid", SqlDbType.Int).Value = 0;
                    cmd.Parameters["@newid"].Direction = ParameterDirection.Output;
                    cmd.Parameters.Add("@ReturnValue", SqlDbType.Int).Value = 0;
                    cmd.Parameters["@ReturnValue"].Direction = ParameterDirection.ReturnValue;
                    cmd.ExecuteNonQuery();
                    // A non-zero procedure return code becomes an ApplicationException carrying
                    // that code. If the return value is missing and cannot be parsed, the check is
                    // skipped.
                    if (int.TryParse(cmd.Parameters["@ReturnValue"].Value.ToString(), out int returnValue))
                    {
                        if (returnValue != 0)
                            throw new ApplicationException($"Fehlercode dbo.sp10it_get_id: {returnValue}");
                    }
                    // An unreadable @newid leaves newId at 0, since TryParse assigns 0 on failure.
                    // CreatePostbucheintrag and InsertTermStep test for 0; the DokumentInfo and
                    // Aktenstruktur inserts use whatever comes back.
                    int.TryParse(cmd.Parameters["@newid"].Value.ToString(), out newId);
                }
            }
            Static.Log.Debug($"Neue Id: {newId}");
            return newId;
        }

        /// <summary>
        /// Get Zeitraum Id using the supplied criteria.
        /// </summary>
        internal static int? GetZeitraumId(int aktenTyp, int aktenNr, int aktenJahr)
        {
            // A year of 0 means no Zeitraum and returns null without touching the database. This
            // is the only path that yields null.
            if (aktenJahr == 0)
                return null;
            // When the query finds nothing, the method returns 0 rather than null, so callers see
            // null for "no year" and 0 for "not found".
            int ztId = 0;
            // The Zeitraum must end on 31 December of the given year; for 2023 the filter is
            // Zt_Bis = 2023-12-31. Rows qualify only when an Aktenstruktur row links an Akte of
            // the given Aktentyp to that Zeitraum. The inner joins also require a matching
            // template name and person. DISTINCT removes duplicates, but with several different
            // Zt_Id the scalar read takes whichever row comes first.
            string cmdText = @"SELECT DISTINCT Zeitraum.Zt_Id 
                              FROM Akten 
                              INNER JOIN dbo.Aktenstruktur ON Akten.Akt_Id = Aktenstruktur.Akt_Id 
                              INNER JOIN dbo.Aktenvorlagen_Namen ON (Aktenvorlagen_Namen.AVN_Id = Akten.AVN_Id)
                              INNER JOIN dbo.Person_v4 p ON (p.Ps_Id = Akten.Ps_Id)
                              INNER JOIN dbo.Zeitraum ON Aktenstruktur.Zt_Id = Zeitraum.Zt_Id 
                              WHERE Zeitraum.Zt_Bis = DATEFROMPARTS(@AktenJahr, 12, 31)
                              AND Aktenvorlagen_Namen.AVN_Aktentyp = @AktenTyp ";
            // Mandantenakte and Mitarbeiterakte are not filtered by person number; every other
            // type must match Ps_Nr = aktenNr. This text switch and the parameter switch below
            // must stay in step. A clause without its parameter makes the query fail.
            switch (aktenTyp)
            {
                case (int)AktenTyp.Mandantenakte:
                case (int)AktenTyp.Mitarbeiterakte:
                    break;
                default:
                    cmdText += "AND p.Ps_Nr = @AktenNr";
                    break;
            }
            using (SqlConnection Connection = AkteDbBo.CreateSqlConnection())
            {
                using (SqlCommand cmd = AkteDbBo.CreateSqlCommand(cmdText, Connection))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.Add("@AktenJahr", SqlDbType.Int).Value = aktenJahr;
                    cmd.Parameters.Add("@AktenTyp", SqlDbType.Int).Value = aktenTyp;
                    switch (aktenTyp)
                    {
                        case (int)AktenTyp.Mandantenakte:
                        case (int)AktenTyp.Mitarbeiterakte:
                            break;
                        default:
                            cmd.Parameters.Add("@AktenNr", SqlDbType.Int).Value = aktenNr;
                            break;
                    }
                    // ExecuteScalar returns null when no row matches. The ?. and TryParse then
                    // turn that into 0 instead of throwing.
                    int.TryParse(cmd.ExecuteScalar()?.ToString(), out ztId);
                }
            }
            return ztId;
        }

        /// <summary>
        /// Determines the ID for Aktenstruktur, Akt_Id and Ps_Id of the newest file import folder.
        /// </summary>
        /// <param name="aktenTyp">Akten typ</param>
        /// <param name="aktenNr">Akten numer</param>
        /// <param name="ztId">Zeitraum ID</param>
        /// <param name="regId">Register Id</param>
        /// <param name="idMitarbeiter">Mitarbeiter Ergebnis Id</param>
        /// <param name="asId">AS ID / out parameter</param>
        /// <param name="psId">Ps ID / out parameter</param>
        /// <param name="akteId">Akte ID / out parameter</param>
        internal static void GetAktenstrukturId(int aktenTyp, int aktenNr, int? ztId, int? regId, int? idMitarbeiter, out int asId, out int psId, out int akteId, bool searchRegWithoutSubject = false)
        {
            // All three outs start at 0 and keep that value when no row matches or a column is
            // NULL.
            asId = 0;
            psId = 0;
            akteId = 0;
            // App_Id IS NULL excludes rows that carry an application id, such as the ExterneAkte
            // rows InsertIntoAktenstruktur writes with App_Id 1000. The remaining filters are
            // appended below, each ending with a space so the next clause can follow.
            string cmdText = @"SELECT ast.AS_Id, a.Ps_Id, a.Akt_Id
                              FROM dbo.Aktenstruktur ast
                              INNER JOIN dbo.Akten a ON (a.Akt_Id = ast.Akt_Id)
                              INNER JOIN dbo.Aktenvorlagen_Namen an ON (an.AVN_Id = a.AVN_Id)
                              INNER JOIN dbo.Person_v4 p ON (p.Ps_Id = a.Ps_Id)
                              WHERE an.AVN_Aktentyp = @AktenTyp 
                              AND App_Id IS NULL ";
            // Same rule as in GetZeitraumId: only types other than Mandantenakte and
            // Mitarbeiterakte filter on the person number.
            switch (aktenTyp)
            {
                case (int)AktenTyp.Mandantenakte:
                case (int)AktenTyp.Mitarbeiterakte:
                    break;
                default:
                    cmdText += "AND p.Ps_Nr = @AktenNr ";
                    break;
            }
            // A null ztId searches rows without a Zeitraum rather than ignoring the Zeitraum.
            if (ztId != null)
                cmdText += "AND Zt_Id = @Zt_Id ";
            else
                cmdText += "AND Zt_Id IS NULL ";
            // With a register id the row must belong to that register. Without one,
            // searchRegWithoutSubject picks the parent filter. False gives AS_ParentId IS NULL,
            // which finds top-level rows. True gives AS_ParentId IS NOT NULL, which finds child
            // rows.
            if (regId != null)
                cmdText += "AND ast.Reg_Id = @RegId ";
            else
                cmdText += "AND ast.AS_ParentId IS " + (searchRegWithoutSubject ? "NOT" : "") + " NULL ";
            // The extra search also demands no flRegTree and an AS_Text containing the literal
            // text 'Dateiimport Aktenmanager'. Renaming such a folder makes it invisible to this
            // search.
            if (searchRegWithoutSubject)
            {
                cmdText += "AND ast.flRegTree IS NULL ";
                cmdText += "AND ast.AS_Text LIKE '%Dateiimport Aktenmanager%' ";
            }
            // A given staff id must match flIDMit. A Mitarbeiterakte searched without one only
            // matches Akten whose flIDMit is NULL.
            if (idMitarbeiter != null)
                cmdText += "AND a.flIDMit = @MitarbeiterId ";
            else if (aktenTyp == (int)AktenTyp.Mitarbeiterakte)
                cmdText += "AND a.flIDMit IS NULL ";
            // Only a Kanzleiakte is narrowed to the configured KanzleiAkteId, and only when that
            // property is set.
            if (aktenTyp == (int)AktenTyp.Kanzleiakte)
            {
                if (KanzleiAkteId != null)
                    cmdText += "AND a.Akt_Id = @KanzleiAkteId ";
            }
            using (SqlConnection Connection = AkteDbBo.CreateSqlConnection())
            {
                using (SqlCommand cmd = AkteDbBo.CreateSqlCommand(cmdText, Connection))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.Add("@AktenTyp", SqlDbType.Int).Value = aktenTyp;
                    if (ztId != null)
                        cmd.Parameters.Add("@Zt_Id", SqlDbType.Int).Value = ztId;
                    switch (aktenTyp)
                    {
                        case (int)AktenTyp.Mandantenakte:
                        case (int)AktenTyp.Mitarbeiterakte:
                            break;
                        default:
                            cmd.Parameters.Add("@AktenNr", SqlDbType.Int).Value = aktenNr;
                            break;
                    }
                    if (regId != null)
                        cmd.Parameters.Add("@RegId", SqlDbType.Int).Value = regId;
                    if (idMitarbeiter != null)
                        cmd.Parameters.Add("@MitarbeiterId", SqlDbType.Int).Value = idMitarbeiter;
                    // The parameter is added whenever KanzleiAkteId is set, also for other
                    // Aktentypen. In that case the text does not reference it and it has no effect
                    // on the result.
                    if (KanzleiAkteId != null)
                        cmd.Parameters.Add("@KanzleiAkteId", SqlDbType.Int).Value = KanzleiAkteId;
                    // The query has no ORDER BY. When several rows match, the values taken are
                    // those of the first row the server returns.
                    SqlDataReader dataReader = cmd.ExecuteReader();
                    if (dataReader.Read())
                    {
                        if (!dataReader.IsDBNull(0))
                            asId = dataReader.GetInt32(0);
                        if (!dataReader.IsDBNull(1))
                            psId = dataReader.GetInt32(1);
                        if (!dataReader.IsDBNull(2))
                            akteId = dataReader.GetInt32(2);
                    }
                }
            }
        }

        /// <summary>
        /// Ermittelt DokV_Id, die dem DokV_Key 100 entspricht.
        /// In AG/Aktenmanager ist das die Datei-Importvorlage: 'gedrucktes Dokument'
        /// </summary>
        /// <returns>Id des gesuchten Datensatzes</returns>
        internal static int GetDokVId()
        {
            // Returns 0 when no template has App_Id 1000 and DokV_Key 100; both filter values are
            // fixed in the query. The result feeds DokV_ID in InsertIntoDokumentInfo and the
            // dlDokV fallback in InsertIntotPostbuch.
            int dokVId = 0;
            string cmdText = @"SELECT DokV_Id 
                              FROM dbo.Dokumentvorlagen 
                              WHERE App_Id = 1000
                              AND DokV_Key = 100";
            using (SqlConnection Connection = AkteDbBo.CreateSqlConnection())
            {
                using (SqlCommand cmd = AkteDbBo.CreateSqlCommand(cmdText, Connection))
                {
                    cmd.CommandType = CommandType.Text;
                    // With several matching templates the first returned row wins; no row gives
                    // null, which TryParse turns into 0.
                    int.TryParse(cmd.ExecuteScalar()?.ToString(), out dokVId);
                }
            }
            Static.Log.Debug($"Dokument-Vorlagen-Id '{dokVId}' ermittelt");
            return dokVId;
        }

        /// <summary>
        /// Erstellt den Inhalt von DocInfoXmlProperties
        /// </summary>
        /// <param name="filePath">Dateipfad</param>
        /// <returns>DocInfoXmlProperties</returns>
        private static string GetDocInfoXmlProperties(string filePath)
        {
            // The file path is escaped for the XML attribute, so quotes and ampersands are kept.
            return string.Concat(
                    @"<?xml version=""1.0""?>" + Environment.NewLine,
                    @"<PROPCOL VERSIONOFFORMAT=""103"" VERSIONOFDATA=""0"">" +
                    @"<ELEMENT NAME=""sURL"" VBTYPE=""8"" VALUE=""", System.Security.SecurityElement.Escape(filePath), @""" DEFAULT=""""/>" +
                    @"<ELEMENT NAME=""bStandardbrowser"" VBTYPE=""11"" VALUE=""0"" DEFAULT=""0""/>" +
                    @"<ELEMENT NAME=""bInheritProperties"" VBTYPE=""11"" VALUE=""-1"" DEFAULT=""-1""/>" +
                    @"<ELEMENT NAME=""bIsLink"" VBTYPE=""11"" VALUE=""0"" DEFAULT=""-1""/>" +
                    @"<ELEMENT NAME=""sDWSearch"" VBTYPE=""8"" VALUE="""" DEFAULT=""""/>" +
                    @"<ELEMENT NAME=""lPostausgangBeimDrucken"" VBTYPE=""3"" VALUE=""0"" DEFAULT=""0""/>" +
                    @"</PROPCOL>");
        }

        /// <summary>
        /// Prüft, ob die SachgebietId zu einem installierten Produkt gehört (Lizenz > 0).
        /// </summary>
        /// <param name="regId">Id des zu prüfenden Registers</param>
        /// <returns>Register-Id des installierten Produkts</returns>
        internal static int[] GetAndCheckSachgebiet(int regId)
        {
            // Stays null, not an empty array, when no qualifying register exists, so callers must
            // test for null before reading Length.
            int[] regIdQualified = null;
            // Looks up every register that shares its Reg_Bezeichnung with the given register and
            // belongs through tIARegister to a tInstArt row whose dbIALizenz is not 0. Example:
            // registers 5 and 17 are both named X and only 17's install type has a licence; regId
            // 5 then yields {17}. The given register itself is included only if it qualifies.
            string cmdText = @"SELECT Reg_Id
                              FROM Register 
                              --INNER JOIN tRegisterTree ON Register.Reg_Id = tRegisterTree.flRegister 
                              INNER JOIN tIARegister ON Register.Reg_Id = tIARegister.fiReg 
                              INNER JOIN tInstArt ON tIARegister.fiIA = tInstArt.idIA
                              WHERE Reg_Bezeichnung = (SELECT Reg_Bezeichnung FROM Register WHERE Reg_Id = @RegId)
                              AND tInstArt.dbIALizenz <> 0 -- installiertes Produkt";
            using (SqlConnection Connection = AkteDbBo.CreateSqlConnection())
            {
                using (SqlCommand cmd = AkteDbBo.CreateSqlCommand(cmdText, Connection))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.Add("@RegId", SqlDbType.Int).Value = regId;
                    // The reader is consumed row by row inside the using of its command and
                    // connection.
                    SqlDataReader dataReader = cmd.ExecuteReader();
                    int idx = 0;
                    while (dataReader.Read())
                    {
                        // Array.Resize creates the array on the first row and grows it by one
                        // element per row. A result of n rows costs n allocations and copies.
                        Array.Resize(ref regIdQualified, idx + 1);
                        // A NULL Reg_Id would leave the slot at its default 0, keeping the array
                        // aligned with the row count.
                        if (!dataReader.IsDBNull(0))
                            regIdQualified[idx] = dataReader.GetInt32(0);
                        idx++;
                    }
                }
            }
            Static.Log.Debug($"Sachgebiets-Id '{regIdQualified}' ermittelt");
            return regIdQualified;
        }

        /// <summary>
        /// Liefert die Bezeichnung zur Register-Id
        /// </summary>
        /// <param name="regId">Id des gesuchten Registers</param>
        /// <returns>Bezeichnung</returns>
        internal static string GetRegisterName(int regId)
        {
            // The initial empty string is overwritten by the query result, so an unknown regId
            // returns null, not an empty string.
            string regBezeichnung = string.Empty;
            string cmdText = @"SELECT Reg_Bezeichnung
                              FROM Register 
                              WHERE Reg_Id = @Reg_Id";
            using (SqlConnection Connection = AkteDbBo.CreateSqlConnection())
            {
                using (SqlCommand cmd = AkteDbBo.CreateSqlCommand(cmdText, Connection))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.Add("@Reg_Id", SqlDbType.Int).Value = regId;
                    // ExecuteScalar returns null for no row, and ?. passes that null through
                    // instead of calling ToString on it.
                    regBezeichnung = cmd.ExecuteScalar()?.ToString();
                }
            }
            Static.Log.Debug($"Register-Bezeichnung '{regBezeichnung}' ermittelt");
            return regBezeichnung;
        }

        /// <summary>
        /// Liefert die flRegTree-Id mittels flRegister-Id.
        /// Wird für den Registereintrag als externem Dokument benötigt,
        /// sofern er VOR der Akte in der Akte abgespeichert werden soll (z.B. Vorlaufakte);
        /// ansonsten kein  Eintrag in das Feld 
        /// wie bei dateibasierten Dokumenten (ReqId = 12)
        /// </summary>
        /// <param name="regId">Register-Id</param>
        /// <returns>flRegTree-Id</returns>
        internal static int? GetRegTreeId(int? regId)
        {
            // Null means no tRegisterTree entry; callers such as InsertIntoAktenstruktur then
            // write NULL into flRegTree.
            int? idRegTree = null;
            // A null register skips the query entirely.
            if (regId == null)
                return null;
            string cmdText = @"SELECT idRegTree
                              FROM dbo.tRegisterTree 
                              WHERE flRegister = @Reg_Id";
            using (SqlConnection Connection = AkteDbBo.CreateSqlConnection())
            {
                using (SqlCommand cmd = AkteDbBo.CreateSqlCommand(cmdText, Connection))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.Add("@Reg_Id", SqlDbType.Int).Value = regId;
                    // When several tree rows reference the register, the first returned idRegTree
                    // is used; a missing row or non-numeric value leaves the result null.
                    if (int.TryParse(cmd.ExecuteScalar()?.ToString(), out int regTreeId))
                        idRegTree = regTreeId;
                }
            }
            Static.Log.Debug($"flRegTree-Id '{idRegTree}' ermittelt");
            return idRegTree;
        }

        /// <summary>
        /// Prüft, ob in Registertree(Aktentypen), ob das Register
        /// für den jeweilgen Aktentyp eingefügt werden kann.
        /// </summary>
        /// <param name="regId">Id des Registers</param>
        /// <param name="aktenTyp">Aktentyp</param>
        /// <param name="ztId">Zeitraum Id</param>
        /// <returns>true, false</returns>
        internal static bool IsRegisterAddable(int? regId, int aktenTyp, int? ztId)
        {
            // Default answer; stays false when the register has no tree row for the chosen
            // Aktenbereich.
            bool registerAddable = false;
            // No register means nothing can be added, so no query runs.
            if (regId == null)
                return false;
            string cmdText = @"SELECT dlAktentyp
                              FROM dbo.tRegisterTree 
                              WHERE flRegister = @Reg_Id
                              AND dlAktenbereich = @dlAktenbereich";
            using (SqlConnection Connection = AkteDbBo.CreateSqlConnection())
            {
                using (SqlCommand cmd = AkteDbBo.CreateSqlCommand(cmdText, Connection))
                {
                    cmd.CommandType = CommandType.Text;
                    // The tree row is selected by register and Aktenbereich; ztId decides the
                    // Aktenbereich below.
                    cmd.Parameters.Add("@Reg_Id", SqlDbType.Int).Value = regId;
                    // dlAktenbereich:
                    // 1 = Dauerakte, 2 = Vorgang
                    cmd.Parameters.Add("@dlAktenbereich", SqlDbType.Int).Value = ztId == null ? 1 : 2;
                    // dlAktentyp is treated as a bit set and matched against aktenTyp with a
                    // bitwise AND. Example: dlAktentyp 6 (binary 110) with aktenTyp 2 gives 2, so
                    // the register is addable; with aktenTyp 1 it gives 0, so it is not. Only the
                    // first tree row found is checked.
                    if (int.TryParse(cmd.ExecuteScalar()?.ToString(), out int regTreeTyp)
                        && (regTreeTyp & aktenTyp) != 0)
                    {
                        registerAddable = true;
                    }
                }
            }
            Static.Log.Debug($"Register kann für '{regId}' {(registerAddable ? "" : "nicht ")}hinzugefügt werden");
            return registerAddable;
        }

        /// <summary>
        /// Ermittelt die nächste Sortiernummer für dir mitgegebene Akt_Id bzw. Zt_Id .
        /// </summary>
        /// <param name="aktenId">AkteId</param>
        /// <param name="ztId">VorgangsId</param>
        /// <returns>nächste Sortiernummer</returns>
        internal static int? GetSortNummer(int aktenId, int? ztId)
        {
            // The return type is nullable, but the method always returns a number; 0 means no
            // earlier row.
            int resultId = 0;
            // MAX + 1 over the rows of one Akte. With no rows MAX is NULL, NULL + 1 stays NULL,
            // ExecuteScalar yields DBNull whose text is empty, and TryParse fails, so the result
            // is 0. Example: numbers 1, 2 and 7 give 8.
            string cmdText = @"SELECT MAX(AS_SortNr) + 1 
                              FROM dbo.Aktenstruktur 
                              WHERE Akt_Id = @AktenId ";
            // Rows with and without a Zeitraum are numbered separately, matching the Zt_Id
            // grouping used when the new row is inserted.
            if (ztId != null)
                cmdText += "AND Zt_Id = @Zt_Id";
            else
                cmdText += "AND Zt_Id IS NULL";
            using (SqlConnection Connection = AkteDbBo.CreateSqlConnection())
            {
                using (SqlCommand cmd = AkteDbBo.CreateSqlCommand(cmdText, Connection))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.Add("@AktenId", SqlDbType.Int).Value = aktenId;
                    if (ztId != null)
                        cmd.Parameters.Add("@Zt_Id", SqlDbType.Int).Value = ztId;
                    if (int.TryParse(cmd.ExecuteScalar()?.ToString(), out int result))
                        resultId = result;
                }
            }
            Static.Log.Debug($"AS_SortNr '{resultId}' ermittelt");
            return resultId;
        }

        /// <summary>
        /// Liefert die Id zum Mitarbeiterkurznamen
        /// </summary>
        /// <param name="mitarbeiterKurzname">notwendiger Mitarbeiterkurzname</param>
        /// <returns>Mitarbeiterid</returns>
        internal static int? GetMitarbeiterId(string mitarbeiterKurzname)
        {
            // Stays null when no person with this short name has a qualifying Mitarbeiter_Zeit
            // row.
            int? mitarbeiterId = null;
            // The short name must belong to a person that has a Personalie and at least one
            // Mitarbeiter_Zeit_v4 row whose dlType is not 8. Several matching rows return the
            // Ps_Id of the first.
            string cmdText = @"SELECT Person_v4.Ps_Id
                              FROM dbo.Person_v4
                              INNER JOIN dbo.Personalie ON Personalie.Ps_Id = Person_v4.Ps_Id
                              INNER JOIN dbo.Mitarbeiter_Zeit_v4 ON Mitarbeiter_Zeit_v4.Pl_Id = Personalie.Pl_Id
                              WHERE Person_v4.Ps_KurzName = @MitarbeiterKurzname 
                              AND Mitarbeiter_Zeit_v4.dlType <> 8";
            using (SqlConnection Connection = AkteDbBo.CreateSqlConnection())
            {
                using (SqlCommand cmd = AkteDbBo.CreateSqlCommand(cmdText, Connection))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.Add("@MitarbeiterKurzname", SqlDbType.VarChar, 50).Value = mitarbeiterKurzname;
                    if (int.TryParse(cmd.ExecuteScalar()?.ToString(), out int result))
                        mitarbeiterId = result;
                }
            }
            Static.Log.Debug($"MitarbeiterId '{mitarbeiterId}' ermittelt");
            return mitarbeiterId;
        }

        /// <summary>
        /// Schreibt dlEncryption = 2 - in die DokumentInfo.
        /// Sonst liegt das Ergebnis nicht direkt im Vorgang vor und man muss auf verschlüsseltes Register klicken.
        /// </summary>
        internal static bool UpdateDokumentInfoEncryption(int idDokument)
        {
            // true only when a DokumentInfo row with this DI_Id exists and was updated.
            bool result = false;
            // Runs as its own statement after InsertIntoDokumentInfo, which writes dlEncryption 0,
            // so the row carries 0 until this call succeeds.
            string cmdText = @"UPDATE [dbo].[DokumentInfo]
                                     SET [dlEncryption] = 2
                                     WHERE [DI_Id] = @DI_Id";
            using (SqlConnection Connection = AkteDbBo.CreateSqlConnection())
            {
                using (SqlCommand cmd = AkteDbBo.CreateSqlCommand(cmdText, Connection))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.Add("@DI_Id", SqlDbType.Int).Value = idDokument;
                    if (cmd.ExecuteNonQuery() > 0)
                        result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Liefert den cDefaultValue aus tOptions
        /// </summary>
        /// <param name="optionName">Parametername</param>
        /// <returns>cDefaultValue</returns>
        internal static string GetAktenOptionValue(string optionName)
        {
            // Returned unchanged when no tOptions row has the key.
            string result = string.Empty;
            // The LEFT JOIN keeps the option even without a user setting. The join matches
            // tUserSettings by sub key only. When several settings rows match, only the first row
            // read is used.
            string cmdText = @"SELECT opt.dcDefaultValue, usrSet.dmValue
                                     FROM dbo.tOptions AS opt
                                     LEFT JOIN dbo.tUserSettings AS usrSet
                                     ON opt.dcKey = usrSet.dcSubKey
                                     WHERE opt.dcKey = @dcKey";
            using (SqlConnection Connection = AkteDbBo.CreateSqlConnection())
            {
                using (SqlCommand cmd = AkteDbBo.CreateSqlCommand(cmdText, Connection))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.Add("@dcKey", SqlDbType.VarChar, 100).Value = optionName;
                    SqlDataReader dataReader = cmd.ExecuteReader();
                    if (dataReader.Read())
                    {
                        // Wert in der UserSettings (dmValue) hat Vorrang
                        result = !dataReader.IsDBNull(1) ? dataReader.GetString(1) : dataReader.GetString(0);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Legt im Postbuch einen Eintrag an.
        /// </summary>
        /// <param name="aktenTyp">Aktenyp</param>
        /// <param name="psId">Id des Mitarbeiters/der Person</param>
        /// <param name="aktenJahr">Akten-Jahr gemäß Aktenstruktur</param>
        /// <param name="extFileName">Ergebnisname</param>
        /// <param name="dokumentName">Dokumentenname</param>
        /// <param name="dokumentvorlageId">Dokumentvorlagen-Id</param>
        /// <param name="filePathDocId">Pfad zum Dokument mit idDokument als Postfix</param>
        /// <param name="postbuchVorlaeufig">vorläufiger Eintrag</param>
        /// <param name="postbuchEinAus">Eingang (E)/Ausgang (A)</param>
        /// <returns>bool</returns>
        internal static bool CreatePostbucheintrag(int aktenTyp, int psId, int aktenJahr, string extFileName, string dokumentName, int dokumentvorlageId, string filePathDocId, bool postbuchVorlaeufig, string postbuchEinAus)
        {
            // Filled by InsertIntotPostbuch: newPbId is the new tPostbuch key and lFristtyp the
            // deadline type that InsertTermStep calculates with.
            int newPbId, lFristtyp;
            // One connection and one transaction cover the tPostbuch insert, the tTerm insert, the
            // flFrist update and all tTermStep inserts.
            using (SqlConnection Connection = AkteDbBo.CreateSqlConnection())
            {
                using (SqlTransaction sqlTransaction = Connection.BeginTransaction())
                {
                    try
                    {
                        // The conditions are evaluated left to right and stop at the first false.
                        // A zero newPbId skips the term work. Leaving the using block without
                        // Commit disposes the transaction, and disposing an uncommitted
                        // SqlTransaction rolls back what was written. The method then returns
                        // false.
                        if (InsertIntotPostbuch(Connection, sqlTransaction,
                                aktenTyp,
                                psId,
                                aktenJahr,
                                extFileName,
                                dokumentName,
                                dokumentvorlageId,
                                filePathDocId,
                                postbuchVorlaeufig,
                                postbuchEinAus,
                                out newPbId,
                                out lFristtyp)
                            && newPbId != 0
                            && InsertTermStep(Connection, sqlTransaction, newPbId, lFristtyp, aktenJahr))
                        {
                            // Commit happens only after the Postbuch row and its term data are
                            // written, so both become visible together.
                            sqlTransaction.Commit();
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions are not rethrown. Only the message is logged, the transaction
                        // is rolled back and the method falls through to return false.
                        Static.Log.Error("Fehler beim Erstellen des Postbucheintrags: " + ex.Message);
                        sqlTransaction.Rollback();
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Inserts data into tPostbuch.
        /// </summary>
        /// <param name="con">Ambient connection to utilize.</param>
        /// <param name="sqlTransaction">Ambient transaction to utilize.</param>
        /// <param name="aktenTyp">Akten Typ</param>
        /// <param name="psId">Akten Mitarbeiter</param>
        /// <param name="aktenJahr">Akten Jahr</param>
        /// <param name="extFileName">Erzeugtes Dokument (Dokumententyp, für den ein Postbuchelement eigelegt werden soll)</param>
        /// <param name="dokumentName">Dokumentennane</param>
        /// <param name="dokumentvorlageId">Dokumentvorlagen-Id</param>
        /// <param name="filePathDocId">Vollständiger Dateipfad der Datei</param>
        /// <param name="postbuchVorlaeufig">vorläufiges Postbuch</param>
        /// <param name="postbuchEinAus">Postbuch Eingang/Ausgang</param>
        /// <param name="newPbId">Ergebnis-Id</param>
        /// <param name="lFristtyp">Fristtyp</param>
        internal static bool InsertIntotPostbuch(SqlConnection con, SqlTransaction sqlTransaction, int aktenTyp, int psId, int aktenJahr, string extFileName,
                                                 string dokumentName, int dokumentvorlageId, string filePathDocId, bool postbuchVorlaeufig, string postbuchEinAus, out int newPbId, out int lFristtyp)
        {
            // Set to true once the INSERT has run without throwing; the affected row count is not
            // checked.
            bool resultPostbuch = false;
            // The three dates, ddAendDatum and so on come from GETDATE() on the server. dlPBJahr,
            // however, is the year of the local clock. dlFlags and dlLfdNr take their column
            // defaults, and diPruefTyp is fixed at 0.
            string StrSqlPostbuch = @"INSERT INTO [dbo].[tPostbuch]
                                        (
                                        idPostbuch,
                                        flKanzId,
                                        flManId,
                                        flMitIdErf,
                                        flDokArtId,
                                        flVersArtId,
                                        dlPBJahr,
                                        dlPBNr,
                                        dcEinAus,
                                        ddEinAusDatum,
                                        ddDokDatum,
                                        ddErfDatum,
                                        diAdrKenner,
                                        dlAdrNr,
                                        dcAdrBez,
                                        dcNotiz,
                                        flMitIdZust,
                                        dbVorlaeufig,
                                        dlDokV,
                                        flRegId,
                                        diDokTyp,
                                        diPruefTyp,
                                        diAktenTyp,
                                        dcDokName,
                                        diErstellerTyp,
                                        dlErstellerNr,
                                        dcErstellerBez,
                                        dcErstellerRefNr,
                                        flMitIdAend,
                                        ddAendDatum,
                                        dlVAJahr,
                                        diVAMonat,
                                        dcAdrRefNr,
                                        dlFlags,
                                        dlLfdNr,
                                        dcFilePath
                                    )
                                    VALUES
                                    (   @idPostbuch,        -- idPostbuch - int
                                        @KanzId,            -- flKanzId - int
                                        @ManId,             -- flManId - int
                                        @MitIdErf,          -- flMitIdErf - int
                                        @DokArtId,          -- flDokArtId - int
                                        @VersArtId,         -- flVersArtId - int
                                        @PBJahr,            -- dlPBJahr - int
                                        @PBNr,              -- dlPBNr - int
                                        @EinAus,            -- dcEinAus - nvarchar(1)
                                        GETDATE(),          -- ddEinAusDatum - datetime
                                        GETDATE(),          -- ddDokDatum - datetime
                                        GETDATE(),          -- ddErfDatum - datetime
                                        @AdrKenner,         -- diAdrKenner - smallint
                                        @AdrNr,             -- dlAdrNr - int
                                        @AdrBez,            -- dcAdrBez - nvarchar(64)
                                        @Notiz,             -- dcNotiz - nvarchar(255)
                                        @MitIdZust,         -- flMitIdZust - int
                                        @Vorlaeufig,        -- dbVorlaeufig - smallint
                                        @DokV,              -- dlDokV - int
                                        @RegId,             -- flRegId - int
                                        @DokTyp,            -- diDokTyp - smallint
                                        0,                  -- diPruefTyp - smallint
                                        @AktenTyp,          -- diAktenTyp - smallint
                                        @DokName,           -- dcDokName - varchar(255)
                                        @ErstellerTyp,      -- diErstellerTyp - smallint
                                        @ErstellerNr,       -- dlErstellerNr - int
                                        @ErstellerBez,      -- dcErstellerBez - nvarchar(64)
                                        @ErstellerRefNr,    -- dcErstellerRefNr - nvarchar(32)
                                        @MitIdAend,         -- flMitIdAend - int
                                        GETDATE(),          -- ddAendDatum - datetime
                                        @VAJahr,            -- dlVAJahr - int
                                        @VAMonat,           -- diVAMonat - smallint
                                        @AdrRefNr,          -- dcAdrRefNr - varchar(32)
                                        DEFAULT,            -- dlFlags - int
                                        DEFAULT,             -- dlLfdNr - int
                                        @FilePath           -- dcFilePath - varchar(300
                                        )";

            // Runs on the caller's connection, and assigning cmd.Transaction enlists the insert in
            // the caller's transaction. SqlClient requires this when the connection has an open
            // transaction.
            using (SqlCommand cmd = AkteDbBo.CreateSqlCommand(StrSqlPostbuch, con))
            {
                cmd.CommandType = CommandType.Text;
                cmd.Transaction = sqlTransaction;
                // The key is drawn before the insert and returned through the out parameter. The
                // caller treats 0 as failure.
                newPbId = GetNewId("tPostbuch");
                cmd.Parameters.Add("@idPostbuch", SqlDbType.Int).Value = newPbId;
                int responsibleClerk = 0;
                int responsibleOffice = 0;
                int responsiblePartner = 0;
                // The stored procedure provides the responsibles for psId, with 0 standing for
                // NULL. For Aktentypen other than the two below these values are used unchanged.
                getResponsiblesForClient(psId, ref responsibleClerk, ref responsibleOffice, ref responsiblePartner);
                // For a Kanzleiakte the person is the office itself, and a missing clerk falls
                // back to the current UserId. Example: psId 12 with no clerk found gives office 12
                // and clerk UserId.
                if (aktenTyp == (int)AktenTyp.Kanzleiakte)
                {
                    responsibleOffice = psId;
                    if (responsibleClerk == 0)
                        responsibleClerk = UserId;
                }
                // For a Mitarbeiterakte the procedure's values are overridden. The employee is the
                // clerk, and the office is KanzleiAkteId or 1 when that is unset.
                if (aktenTyp == (int)AktenTyp.Mitarbeiterakte)
                {
                    responsibleClerk = psId;
                    responsibleOffice = KanzleiAkteId ?? 1;
                }
                int dokumentTyp, regId;
                // An unknown template yields regId, dokumentTyp and lFristtyp of 0. The first two
                // are replaced by fallbacks below; lFristtyp 0 is passed on to InsertTermStep as
                // is.
                getDokumentvorlage(dokumentvorlageId, postbuchEinAus, out regId, out dokumentTyp, out lFristtyp);
                cmd.Parameters.Add("@KanzId", SqlDbType.Int).Value = responsibleOffice;
                cmd.Parameters.Add("@ManId", SqlDbType.Int).Value = psId;
                cmd.Parameters.Add("@MitIdErf", SqlDbType.Int).Value = UserId;
                cmd.Parameters.Add("@DokArtId", SqlDbType.Int).Value = -1;
                cmd.Parameters.Add("@VersArtId", SqlDbType.Int).Value = 11;
                cmd.Parameters.Add("@PBJahr", SqlDbType.Int).Value = DateTime.Now.Year;
                // A provisional entry gets number 0 and dbVorlaeufig -1. A final entry gets the
                // next number for its office and the current year, read on a separate connection
                // by getNewPostbuchNr.
                cmd.Parameters.Add("@PBNr", SqlDbType.Int).Value = postbuchVorlaeufig ? 0 : getNewPostbuchNr(responsibleOffice);
                cmd.Parameters.Add("@EinAus", SqlDbType.NVarChar, 1).Value = postbuchEinAus;
                cmd.Parameters.Add("@AdrKenner", SqlDbType.SmallInt).Value = 6;
                cmd.Parameters.Add("@AdrNr", SqlDbType.Int).Value = 0;
                cmd.Parameters.Add("@AdrBez", SqlDbType.NVarChar, 64).Value = "Digitalbar";
                cmd.Parameters.Add("@Notiz", SqlDbType.NVarChar, 255).Value = extFileName;
                cmd.Parameters.Add("@MitIdZust", SqlDbType.Int).Value = responsibleClerk;
                cmd.Parameters.Add("@Vorlaeufig", SqlDbType.SmallInt).Value = postbuchVorlaeufig ? -1 : 0;
                // Each of these three uses its fallback when the template supplied nothing: dlDokV
                // falls back to the GetDokVId template, flRegId to SachgebietId, and diDokTyp to
                // DiDokTyp.Eingang.
                cmd.Parameters.Add("@DokV", SqlDbType.Int).Value = dokumentvorlageId != 0 ? dokumentvorlageId : GetDokVId();
                cmd.Parameters.Add("@RegId", SqlDbType.Int).Value = regId != 0 ? regId : SachgebietId;
                cmd.Parameters.Add("@DokTyp", SqlDbType.SmallInt).Value = dokumentTyp != 0 ? dokumentTyp : (int)DiDokTyp.Eingang;
                cmd.Parameters.Add("@AktenTyp", SqlDbType.SmallInt).Value = aktenTyp;
                // dokumentName, extFileName, postbuchEinAus and filePathDocId are assigned
                // directly. A null value counts as an unsupplied parameter for SqlClient, and the
                // INSERT then fails, so callers must pass strings.
                cmd.Parameters.Add("@DokName", SqlDbType.VarChar, 255).Value = dokumentName;
                cmd.Parameters.Add("@ErstellerTyp", SqlDbType.SmallInt).Value = 6; // 6 - Erstellertyp Digitalbar
                cmd.Parameters.Add("@ErstellerNr", SqlDbType.Int).Value = 0;
                cmd.Parameters.Add("@ErstellerBez", SqlDbType.NVarChar, 64).Value = "Digitalbar";
                cmd.Parameters.Add("@ErstellerRefNr", SqlDbType.VarChar, 32).Value = string.Empty;
                cmd.Parameters.Add("@MitIdAend", SqlDbType.Int).Value = UserId;
                // The Akte year supplied by the caller is stored as dlVAJahr; the month is fixed
                // at 0.
                cmd.Parameters.Add("@VAJahr", SqlDbType.Int).Value = aktenJahr;
                cmd.Parameters.Add("@VAMonat", SqlDbType.SmallInt).Value = 0;
                cmd.Parameters.Add("@AdrRefNr", SqlDbType.VarChar, 32).Value = string.Empty;
                cmd.Parameters.Add("@FilePath", SqlDbType.NVarChar, 300).Value = filePathDocId;
                cmd.ExecuteNonQuery();
                resultPostbuch = true;
            }
            return resultPostbuch;
        }

        /// <summary>
        /// Inserts data into tTerm.
        /// </summary>
        /// <param name="con">Ambient connection to utilize.</param>
        /// <param name="sqlTransaction">Ambient transaction to utilize.</param>
        /// <param name="idPostbuch">Id of Postbucheintrag.</param>
        /// <param name="basedOnTermType">Base on Term type.</param>
        /// <param name="idTerm">Ergebnis-Id</param>
        internal static bool InsertIntotTerm(SqlConnection con, SqlTransaction sqlTransaction, int idPostbuch, int basedOnTermType, out int idTerm)
        {
            string StrSqlTerm = @"INSERT INTO [dbo].[tTerm]
                                  (
                                     idTerm,
                                     flBasedOnTermType,
                                     flLastModifiedBy,
                                     ddLastModified,
                                     ddBaseDate,
                                     ddDeclarationDate,
                                     dlFederalState,
                                     flCompletionState,
                                     ddCompletionDate,
                                     flCompletionBy
                                 )
                                 VALUES
                                 (   @IdTerm,            -- idTerm - int
                                     @BasedOnTermType,   -- flBasedOnTermType - int
                                     @LastModifiedBy,    -- flLastModifiedBy - int
                                     GETDATE(),          -- ddLastModified - datetime
                                     GETDATE(),          -- ddBaseDate - datetime
                                     GETDATE(),          -- ddDeclarationDate - datetime
                                     0,                  -- dlFederalState - int
                                     1,                  -- flCompletionState - int
                                     GETDATE(),          -- ddCompletionDate - datetime
                                     NULL                -- flCompletionBy - int
                                 )";

            // The second statement links the Postbuch row to its new term through flFrist. The
            // Postbuch row must already exist in this transaction. Otherwise the UPDATE matches
            // nothing and raises no error.
            string StrSqlUpdatePostbuch = @"UPDATE dbo.tPostbuch 
                                  SET flFrist = @Frist 
                                  WHERE idPostbuch = @IdPostbuch";
            // Drawn before the insert and returned through the out parameter. InsertTermStep only
            // writes steps when it is non-zero.
            idTerm = GetNewId("tTerm");
            // The term is stored as already completed: state 1 and completion date now. All dates
            // use server time and dlFederalState is fixed at 0.
            using (SqlCommand cmd = AkteDbBo.CreateSqlCommand(StrSqlTerm, con))
            {
                cmd.CommandType = CommandType.Text;
                cmd.Transaction = sqlTransaction;
                cmd.Parameters.Add("@IdTerm", SqlDbType.Int).Value = idTerm;
                cmd.Parameters.Add("@LastModifiedBy", SqlDbType.Int).Value = UserId;
                cmd.Parameters.Add("@BasedOnTermType", SqlDbType.Int).Value = basedOnTermType;
                cmd.ExecuteNonQuery();
            }
            // Both commands carry the caller's transaction, so term and link roll back with the
            // Postbuch row.
            using (SqlCommand cmd = AkteDbBo.CreateSqlCommand(StrSqlUpdatePostbuch, con))
            {
                cmd.CommandType = CommandType.Text;
                cmd.Transaction = sqlTransaction;
                cmd.Parameters.Add("@Frist", SqlDbType.Int).Value = idTerm;
                cmd.Parameters.Add("@IdPostbuch", SqlDbType.Int).Value = idPostbuch;
                cmd.ExecuteNonQuery();
            }

            // Always true when no exception occurs. Failures surface only as exceptions, which
            // CreatePostbucheintrag catches.
            return true;
        }

        /// <summary>
        /// Inserts data into tTermStep.
        /// </summary>
        /// <param name="con">Ambient connection to utilize.</param>
        /// <param name="sqlTransaction">Ambient transaction to utilize.</param>
        /// <param name="newPbId">Id of Postbucheintrag.</param>
        /// <param name="lFristtyp">Fristtyp.</param>
        /// <param name="aktenJahr">Prüfungs-/Veranlagungsjahr.</param>
        internal static bool InsertTermStep(SqlConnection con, SqlTransaction sqlTransaction, int newPbId, int lFristtyp, int aktenJahr)
        {
            // One local timestamp serves as both base and declaration date, so the calculated
            // steps start from the moment of import.
            DateTime dt = DateTime.Now;
            // The assessment year comes from the Akte year and the term type from the template;
            // the federal state is fixed at 0.
            var term = new WAC_Term
            {
                BasedOnTermType = lFristtyp,
                BaseDate = dt,
                DeclarationDate = dt,
                FederalState = 0,
                AssessmentYear = aktenJahr
            };
            var calc = new TermCalculator();
            // TermCalculator works on the term by reference. A failed calculation is only logged,
            // and returning true lets CreatePostbucheintrag commit the Postbuch row without any
            // tTerm row or flFrist link.
            if (!calc.ReinitializeAndCalculate(ref term))
            {
                Static.Log.Warn("Fristberechnung fehlgeschlagen.");
                return true; // dennoch einen Eintrag erstellen!
            }
            // The term type is read from the term after calculation. Steps are written only when
            // the term row got a non-zero id.
            if (InsertIntotTerm(con, sqlTransaction, newPbId, term.BasedOnTermType, out int idTerm) && idTerm != 0)
            {
                var steps = term.StepsTyped;
                // The steps are sorted with TermStepComparer before insertion, so tTermStep rows
                // are written in the comparer's order.
                steps.Sort(new TermStepComparer());
                foreach (WAC_TermStep step in steps)
                {
                    // Each step is inserted in the same transaction. Its boolean result is not
                    // examined, and a failing step surfaces only as an exception.
                    InsertIntotTermStep(con, sqlTransaction, idTerm, step.StepType, step.BasedOnStepType,
                                        step.Increment, step.IncrementType, step.Date, step.DateModifier,
                                        step.DateModifiedBy, step.DateModifiedBecause);
                }
            }
            // Always true; CreatePostbucheintrag therefore commits whenever no exception occurred
            // here.
            return true;
        }

        internal static bool calcFrist(int idTerm)
        {
            return true;
        }

        /// <summary>
        /// Inserts data into tTermstep.
        /// </summary>
        /// <param name="con">Ambient connection to utilize.</param>
        /// <param name="sqlTransaction">Ambient transaction to utilize.</param>
        /// <param name="idTerm">Frist-Id</param>
        /// <param name="stepType">Step-Typ</param>
        /// <param name="basedOnStepType">Based-on-Step-Typ</param>
        /// <param name="increment">Zählungsweite</param>
        /// <param name="incrementType">Inkrement-Typ</param>
        /// <param name="ddDate">BasisDatum</param>
        /// <param name="dateModifier">Änderungstyp</param>
        /// <param name="dateModifiedBy">Mitarbeiter-Id, der die Änderung vornimmt</param>
        /// <param name="dateModifiedBecause">Kommentar der Änderung</param>
        /// <returns>true - Ergebnis positiv, false - Ergebnis negativ</returns>
        internal static bool InsertIntotTermStep(SqlConnection con, SqlTransaction sqlTransaction, int idTerm, int stepType, int basedOnStepType, int increment,
                                                 int incrementType, DateTime ddDate, int dateModifier, int dateModifiedBy, string dateModifiedBecause)
        {
            // No key column is supplied; each step row is tied to its term only through flTermID.
            string StrSqlTermStep = @"INSERT INTO [dbo].[tTermStep]
                                            (
                                                flTermID,
                                                dlStepType,
                                                dlBasedOnStepType,
                                                dlIncrement,
                                                dlIncrementType,
                                                ddDate,
                                                dlDateModifier,
                                                dlDateModifiedBy,
                                                dcDateModifiedBecause                                                
                                            )
                                            VALUES
                                            (   @TermId,            -- flTermID - int
                                                @StepType,          -- dlStepType - int
                                                @BasedOnStepType,   -- dlBasedOnStepType - int
                                                @Increment,         -- dlIncrement - int
                                                @IncrementType,     -- dlIncrementType - int
                                                @dddDate,           -- ddDate - datetime
                                                @DateModifier,      -- dlDateModifier - int
                                                @dateModifiedBy,    -- dlDateModifiedBy - int
                                                @dateModifiedBecause-- dcDateModifiedBecause - varchar(512)
                                            )";
            // Uses the caller's connection and transaction, so the steps are committed or rolled
            // back with the Postbuch entry.
            using (SqlCommand cmd = AkteDbBo.CreateSqlCommand(StrSqlTermStep, con))
            {
                cmd.CommandType = CommandType.Text;
                cmd.Transaction = sqlTransaction;
                cmd.Parameters.Add("@TermId", SqlDbType.Int).Value = idTerm;
                cmd.Parameters.Add("@StepType", SqlDbType.Int).Value = stepType;
                cmd.Parameters.Add("@BasedOnStepType", SqlDbType.Int).Value = basedOnStepType;
                cmd.Parameters.Add("@Increment", SqlDbType.Int).Value = increment;
                cmd.Parameters.Add("@IncrementType", SqlDbType.Int).Value = incrementType;
                cmd.Parameters.Add("@dddDate", SqlDbType.DateTime).Value = ddDate;
                cmd.Parameters.Add("@DateModifier", SqlDbType.Int).Value = dateModifier;
                cmd.Parameters.Add("@dateModifiedBy", SqlDbType.Int).Value = dateModifiedBy;
                // dateModifiedBecause must not be null. A null Value counts as an unsupplied
                // parameter in SqlClient, and the INSERT then fails.
                cmd.Parameters.Add("@dateModifiedBecause", SqlDbType.VarChar, 512).Value = dateModifiedBecause;
                cmd.ExecuteNonQuery();
            }
            // Always true when no exception occurs.
            return true;
        }

        /// <summary>
        /// Get Responsible Person from tPerson_v4, tPersonalie, tMitarbeiter_Zeit,tMitarbeiter_Rolle, tRollen_Oeffnungsrechte
        /// </summary>
        /// <param name="clientID">the client to get the responsible Persons for</param>
        internal static bool getResponsiblesForClient(int clientID, ref int responsibleClerk, ref int responsibleOffice, ref int responsiblePartner)
        {
            // Runs on its own connection, outside any transaction the caller holds.
            using (SqlConnection Connection = AkteDbBo.CreateSqlConnection())
            {
                using (SqlCommand cmd = AkteDbBo.CreateSqlCommand(Connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    // The procedure fills the three output parameters; the incoming ref values are
                    // ignored.
                    cmd.CommandText = "S_WAC_Common_KOrg_TransferableObjectSystem_GetResponsiblesForClient";
                    // AddWithValue infers SqlDbType.Int from the int argument.
                    cmd.Parameters.AddWithValue("@ps_id", clientID);
                    cmd.Parameters.Add("@responsible_clerk", SqlDbType.Int).Direction = ParameterDirection.Output;
                    cmd.Parameters.Add("@responsible_office", SqlDbType.Int).Direction = ParameterDirection.Output;
                    cmd.Parameters.Add("@responsible_partner", SqlDbType.Int).Direction = ParameterDirection.Output;
                    cmd.ExecuteNonQuery();
                    // A NULL output becomes 0. Every ref argument is overwritten, so callers
                    // cannot pass defaults through.
                    responsibleClerk = cmd.Parameters["@responsible_clerk"].Value != DBNull.Value ? (int)cmd.Parameters["@responsible_clerk"].Value : 0;
                    responsibleOffice = cmd.Parameters["@responsible_office"].Value != DBNull.Value ? (int)cmd.Parameters["@responsible_office"].Value : 0;
                    responsiblePartner = cmd.Parameters["@responsible_partner"].Value != DBNull.Value ? (int)cmd.Parameters["@responsible_partner"].Value : 0;
                }
            }
            // Always true; a failing procedure surfaces only as an exception.
            return true;
        }

        /// <summary>
        /// Get new postbuch serial number
        /// </summary>
        /// <param name="kanzId">office to get postbuchnumber for</param>
        /// <returns>new postbuch serial number</returns>
        internal static int getNewPostbuchNr(int kanzId)
        {
            int newPostbuchNr;
            // Separate connection, so the number is read outside the Postbuch transaction.
            using (SqlConnection Connection = AkteDbBo.CreateSqlConnection())
            {
                using (SqlCommand cmd = AkteDbBo.CreateSqlCommand(Connection))
                {
                    cmd.CommandType = CommandType.Text;
                    // Next number per office and current year. For a highest number of 41 it
                    // returns 42, and ISNULL makes the first entry of a year 1.
                    cmd.CommandText = "SELECT ISNULL(MAX(dlPBNr) + 1, 1) FROM tPostbuch WHERE dlPBJahr = @year AND flKanzId = @responsibleOffice";
                    cmd.Parameters.AddWithValue("@year", DateTime.Now.Year);
                    cmd.Parameters.AddWithValue("@responsibleOffice", kanzId);
                    object o = cmd.ExecuteScalar();
                    // Because of ISNULL the aggregate always yields a value; the DBNull test falls
                    // back to the same 1 as the query.
                    newPostbuchNr = o != DBNull.Value ? (int)o : 1;
                }
            }
            return newPostbuchNr;
        }

        /// <summary>
        /// Get dokumentenvorlage
        /// </summary>
        /// <param name="dokVId">vorlage to look for</param>
        /// <param name="postbuchEinAus">isEingang</param>
        /// <param name="regId">out parameter regId</param>
        /// <param name="dokumentTyp">out parameter diDokumentTyp</param>
        /// <param name="lFristtyp">out parameter fristTyp</param>
        /// <returns>success</returns>
        internal static bool getDokumentvorlage(int dokVId, string postbuchEinAus, out int regId, out int dokumentTyp, out int lFristtyp)
        {
            // true only when the template id exists.
            bool found = false;
            string propString = string.Empty;

            using (SqlConnection Connection = AkteDbBo.CreateSqlConnection())
            {
                using (SqlCommand cmd = AkteDbBo.CreateSqlCommand(Connection))
                {
                    cmd.CommandType = CommandType.Text;
                    // One template row is read: its register, document type and property XML
                    // string.
                    cmd.CommandText = "SELECT Reg_Id, diDokTyp, DokV_PropString FROM  dbo.Dokumentvorlagen WHERE DokV_Id = @DokVId";
                    cmd.Parameters.AddWithValue("@DokVId", dokVId);

                    SqlDataReader reader = cmd.ExecuteReader();
                    // A NULL Reg_Id, diDokTyp or DokV_PropString makes the typed getters throw
                    // SqlNullValueException. The exception propagates into the Postbuch
                    // transaction, which then rolls back. diDokTyp is read as a 16-bit value.
                    if (reader != null && reader.Read())
                    {
                        regId = reader.GetInt32(0);
                        dokumentTyp = reader.GetInt16(1);
                        propString = reader.GetString(2);
                        // The deadline type depends on the direction; see
                        // getFristtypFromPropString.
                        lFristtyp = getFristtypFromPropString(propString, postbuchEinAus);

                        found = true;
                    }
                    else
                    {
                        // Out parameters must be assigned on every path. Zeros tell
                        // InsertIntotPostbuch to use its fallbacks.
                        regId = 0;
                        dokumentTyp = 0;
                        lFristtyp = 0;
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// extract fristtyp from propString
        /// </summary>
        /// <param name="propString">the propstring</param>
        /// <param name="postbuchEinAus">isEinagn</param>
        /// <returns>the fristtyp</returns>
        internal static int getFristtypFromPropString(string propString, string postbuchEinAus)
        {
            // 1 is the result when the XML cannot be parsed or has no matching element.
            int fristtyp = 1;
            // Only an exact "E" selects the incoming tag. "A", a lowercase "e", null or anything
            // else selects the outgoing tag.
            string tag = postbuchEinAus == "E" ? "lFristtypEingang" : "lFristtypAusgang";
            try
            {
                XmlDocument doc = new XmlDocument();
                // Without a resolver, LoadXml does not fetch external DTDs or entities referenced
                // by the string.
                doc.XmlResolver = null;
                // Null, empty or malformed XML throws here; the catch below logs it and the
                // default 1 is returned.
                doc.LoadXml(propString);
                XmlNodeList list = doc.GetElementsByTagName("ELEMENT");
                //search all ELEMENT tags for the Fristtyp tag
                foreach (XmlNode item in list)
                {
                    // An element counts only if it has a NAME attribute equal to the tag and a
                    // VALUE attribute. The first such element ends the search.
                    if (item.Attributes != null && item.Attributes["NAME"] != null && item.Attributes["NAME"].Value == tag && item.Attributes["VALUE"] != null)
                    {
                        // Tag found!
                        int.TryParse(item.Attributes["VALUE"].Value, out fristtyp);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Parse errors are logged and swallowed, so the caller always receives a number.
                Static.Log.Error($"Fehler beim Auslesen des Fristtyps aus PropString: {ex.Message}");
            }
            return fristtyp;
        }
    }
}
