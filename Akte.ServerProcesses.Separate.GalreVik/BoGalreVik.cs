/*
 * Computes, for each employee with a portal login, the access rights per organization as bitmasks,
 * compares them with the previous run's snapshot file and sends only the changes (or the full set)
 * as a DomainAccessAction. Process calls SendDomainAccessToSdn, which loads employees, Mandanten
 * and the rights IDs to check, then reads all individual rights records into the shared static
 * list that GetIsAccessGranted searches. For each employee, the AddToCurrentSnapshot* methods fill
 * a dictionary keyed by MandantId, GetDifferences builds the message, SendDomainAccessCommand
 * sends it, and SaveSnapshot stores the new baseline only after a successful send. Because the
 * snapshot is only replaced after a successful send, a failed send is compared against the same
 * older baseline on the next run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using RConnect.Definitions;
using WAC.Applications.Global.Portal;
using SET = WAC.Configuration.AkteProdukt;
using DomainAccessAction = Common.Business.Global.CPM2.Messages.DomainAccessAction;
using DomainAccessItem = Common.Business.Global.CPM2.Messages.DomainAccessAction.DomainAccessItem;
using OrganizationDomainAccessItem = Common.Business.Global.CPM2.Messages.DomainAccessAction.OrganizationDomainAccessItem;

namespace Akte.ServerProcesses.Separate.GalreVik
{
    internal class BoGalreVik : Helper.BoBase
    {
        /// <summary>
        /// Chosen by installed product in SendDomainAccessToSdn; its AnzahlRechtetypen sets how
        /// many rights-type queries ReadIndZugriffRechte runs.
        /// </summary>
        IUserRightsReader _userRightsReader;
        /// <summary>
        /// Employees with a portal login; each one that passes the test-mode filter gets its own
        /// snapshot, diff and message in the main loop.
        /// </summary>
        List<Mitarbeiter> _mitarbeiterListe;
        /// <summary>
        /// Every Mandant in this list is evaluated for every right, so the work per employee grows
        /// with Mandanten × rights.
        /// </summary>
        List<Mandant> _mandantenListe;
        /// <summary>
        /// Fallback returned by GetIsAccessGranted when no rights record matches at any of its four
        /// lookup levels.
        /// </summary>
        private bool _defaultRight;
        /// <summary>
        /// Static, so it lives beyond one instance; it is replaced with a new empty list before the
        /// rights are read, and it must be filled before any GetIsAccessGranted call.
        /// </summary>
        static List<SyncZugriffRecht> _SyncZugriffRechteList;
        #region Constructor + Destructor
        /// <summary>
        /// Passes the command-line arguments and the shared log to the base class.
        /// </summary>
        public BoGalreVik(string[] args) : base(args, Static.Log) { }
        #endregion
        #region Methods (public)
        /// <summary>
        /// Entry point: runs the base processing first, then sets the beta flag and MaxProjektPos
        /// that the rest of the run relies on. Any exception is logged as an error and not
        /// rethrown.
        /// </summary>
        public override void Process()
        {
            try
            {
                base.Process();
                // Global setting 178, read as a bool, decides beta mode. This controls whether an
                // extra function right is checked and whether the rights-version setting is raised
                // at the end.
                Static.BetaAODomainAccess = Helper.Static.GetGlobalValueBool(178);
                if (!Static.BetaAODomainAccess)
                {
                    // Outside beta mode, bit positions 0 to 18 are scanned in the diff loops, and
                    // 18 is stored under key 0 of each snapshot.
                    Static.MaxProjektPos = 18;
                }

                SendDomainAccessToSdn();
            }
            catch (Exception ex)
            {
                Static.DoLogging(Helper.Enums.LogLevel.Error, ex.ToString());
            }
        }
        public override void Dispose()
        {
            Static.Log.Info("BoGalreVik.Dispose");
            base.Dispose();
        }
        #endregion
        #region Functions
        /// <summary>
        /// Runs one full synchronization. It checks preconditions, loads all input data and
        /// individual rights once, then processes employees one by one. A failure for one employee
        /// inside the loop ends the loop and is logged by the catch below.
        /// </summary>
        void SendDomainAccessToSdn()
        {
            // Without a portal connection, an error is logged and nothing is read or sent.
            if (!new OneClickPortalHelper().IsOneClickPortal())
            {
                Static.DoLogging(Helper.Enums.LogLevel.Error, "Senden der Daten nicht möglich, da keine DORRINEX Online Anbindung besteht.");
                return;
            }

            string tenantId;
            // Without a tenant ID, the method returns before any data is loaded.
            if (!Static.GetTenantId(out tenantId))
            {
                return;
            }

            Static.DoLogging(Helper.Enums.LogLevel.Info, "Tenant-ID=" + tenantId);

            Stopwatch swOverall = new Stopwatch();
            swOverall.Start();

            // Raises the SQL command timeout fivefold for the bulk reads. The returned original
            // value is written back in the finally block after the main loop.
            int origCommandTimeout = SqlOperations.IncreaseCommandTimeoutByFactor(5);

            _mitarbeiterListe = SqlOperations.GetMitarbeiterMitPortalLogin();
            _mandantenListe = SqlOperations.GetMandanten();
            int anzMandanten = _mandantenListe.Count;
            List<int> sachgebieteIds;
            List<int> KStGewStIds;
            // Both lists are already reduced to what the current licence covers. KStGewStIds holds
            // the past/future pair that AddToCurrentSnapshotKStGewSt treats specially.
            sachgebieteIds = GetSachgebieteToCheck(out KStGewStIds);

            // The online-banking function right is always checked; the second function right is
            // checked only in beta mode.
            List<int> funktionsRechteIds = new List<int> { Static.FunctionRightOnlineBanking };
            if (Static.BetaAODomainAccess)
            {
                funktionsRechteIds.Add(Static.FunctionRightDorrinexOnline);
            }
            _defaultRight = SqlOperations.GetRightDefault();

            Static.Log.Info($"{_mitarbeiterListe.Count} Mitarbeiter");

            // A non-empty list from the test file switches on test mode, in which only the listed
            // employee numbers are processed.
            List<int> testNummern = GetMitarbeiterNummernForTest();
            bool isTestmodus = testNummern != null && testNummern.Count > 0;

            Static.Log.Info($"{sachgebieteIds.Count + KStGewStIds.Count} Sachgebiete");
            Static.Log.Info($"{funktionsRechteIds.Count} Funktionsrecht" + (funktionsRechteIds.Count == 1 ? "" : "e"));
            Static.Log.Info($"{anzMandanten} Mandanten/Kanzleien");

            //alle Sachgebiete von denen es einen Wert in AocDomainV2.SACHGEBIET gibt
            //und alle Funktionsrechte
            _SyncZugriffRechteList = new List<SyncZugriffRecht>();

            // Sachgebiet and KSt/GewSt IDs are queried together, because both are of the
            // Sachgebiet rights kind.
            List<int> rechteIds = sachgebieteIds.Concat(KStGewStIds).ToList();
            if (SET.InstalledProdukt == SET.SBS)
            {
                _userRightsReader = new UserRightsReaderDALTETEC();
            }
            else
            {
                _userRightsReader = new UserRightsReaderAkte();
            }

            // Both reads must succeed. If either fails, the run stops before any snapshot is built
            // or any message is sent.
            if (!ReadIndZugriffRechte(Static.Rechtearten.Sachgebiet, rechteIds))
            {
                swOverall.Stop();
                return;
            }

            if (!ReadIndZugriffRechte(Static.Rechtearten.Funktion, funktionsRechteIds))
            {
                swOverall.Stop();
                return;
            }

            string snapshotPath = "";

            try
            {
                // Snapshot files and the test file live in this folder. If creating it fails, the
                // error is logged and the loop still runs.
                snapshotPath = Path.Combine(DataPath, @"Protokolle\DorrinexOnline");

                if (!Directory.Exists(snapshotPath))
                {
                    Directory.CreateDirectory(snapshotPath);
                }
            }
            catch (Exception ex)
            {
                Static.DoLogging(Helper.Enums.LogLevel.Error, $"Problem beim Ermitteln des Snapshot-Verzeichnisses ({snapshotPath}):\r\n{ex}");
            }

            Static.Log.Info("Zeit für Initialisierungen (Ermitteln Mandanten, Mitarbeiter, Sachgebiete, Rechtetabelle): " + Static.GetTimespan(swOverall.Elapsed));
            Static.Log.Info("Benutzerrechte werden ermittelt...");

            //Main Loop
            {
                // Numbers only the employees actually processed. It is incremented after the
                // test-mode filter, so skipped employees are not counted.
                int i = 1;
                Dictionary<int, int> snapShotDictCurrent = null;
                Stopwatch swOneMitarbeiter = new Stopwatch();
                try
                {
                    Static.Log?.Info($"Lizenzart: {SET.InstalledProdukt}");

                    foreach (var mitarbeiter in _mitarbeiterListe)
                    {
                        if (isTestmodus && !testNummern.Contains(mitarbeiter.Nummer))
                        {
                            continue;
                        }

                        swOneMitarbeiter.Restart();
                        Static.Log.Info($"({i++}) Mitarbeiter-Nummer: {mitarbeiter.Nummer} (ID = {mitarbeiter.IdPerson}, memberID = {mitarbeiter.MemberId})");

                        // Key 0 does not hold a bitmask. It records this run's MaxProjektPos so
                        // the next run can detect newly added positions. Every other key is a
                        // MandantId whose value has one bit per project position.
                        snapShotDictCurrent = new Dictionary<int, int>
                        {
                            { 0, Static.MaxProjektPos }//Stammkanzlei
                        };

                        // Each call sets bits in the same dictionary. The KSt/GewSt step writes
                        // the home-position bit of its first ID, so its result sits alongside the
                        // ordinary Sachgebiet bits.
                        AddToCurrentSnapshotSachgebiete(mitarbeiter, sachgebieteIds, snapShotDictCurrent);
                        AddToCurrentSnapshotKStGewSt(mitarbeiter, KStGewStIds, snapShotDictCurrent);
                        AddToCurrentSnapshotFunctionRights(mitarbeiter, funktionsRechteIds, snapShotDictCurrent);

                        Static.Log.Info("Ermitteln der Rechte für den Mitarbeiter: " + Static.GetTimespan(swOneMitarbeiter.Elapsed));

                        string snapshotFilenameAndPath;
                        // Returns null when the hash is unchanged or no organization entries were
                        // produced. The out path is the file that SaveSnapshot writes.
                        List<DomainAccessItem> domainAccessListToSend = GetDifferences(snapshotPath, mitarbeiter, snapShotDictCurrent, out snapshotFilenameAndPath);

                        if (domainAccessListToSend != null && domainAccessListToSend.Count > 0)
                        {
                            string messageDescription = $"{mitarbeiter.Kurzname} ({mitarbeiter.Nummer})";
                            // The snapshot and hash are saved only when the send reports no
                            // errors. A failed employee is therefore diffed against the older
                            // snapshot next time.
                            if (SendDomainAccessCommand(tenantId, domainAccessListToSend, messageDescription))
                            {
                                SaveSnapshot(snapshotFilenameAndPath, mitarbeiter, snapShotDictCurrent);
                            }
                        }

                        // Drops the per-employee data and forces a collection after every
                        // employee, which keeps memory bounded over long employee lists.
                        snapShotDictCurrent = null;
                        domainAccessListToSend = null;
                        GC.Collect();
                    }

                    if (Static.BetaAODomainAccess)
                    {
                        // In beta mode, the rights-version setting is raised to 1 when it is
                        // missing or below 1. Values of 1 or more are left unchanged.
                        WAC.Applications.Global.Portal.SqlOperations.Einstellungen einstellungen = WAC.Applications.Global.Portal.SqlOperations.GetEinstellungen("AutoAufgAoOnlineRightsVersion");
                        if (!einstellungen.EinLong.HasValue || einstellungen.EinLong < 1)
                        {
                            einstellungen.EinLong = 1;
                            einstellungen.EinString = string.Empty;
                            WAC.Applications.Global.Portal.SqlOperations.SaveEinstellungen(einstellungen);
                        }
                    }

                    Static.Log.Info("Gesamtzeit incl. Senden aller Nachrichten: " + Static.GetTimespan(swOverall.Elapsed));
                }
                catch (Exception ex)
                {
                    Static.DoLogging(Helper.Enums.LogLevel.Error, ex.ToString());
                }
                finally
                {
                    // Runs whether or not the loop failed, so the command timeout returns to its
                    // original value after the main loop.
                    SqlOperations.SetCommandTimeout(origCommandTimeout);
                    swOneMitarbeiter.Stop();
                    swOverall.Stop();
                }
            };
        }

        /// <summary>
        /// For each function right that maps to a domain group, every Mandant gets the bit at the
        /// mapped position set from GetIsAccessGranted. Rights without a mapping add nothing.
        /// </summary>
        void AddToCurrentSnapshotFunctionRights(Mitarbeiter mitarbeiter, List<int> functionRightsList, Dictionary<int, int> snapShotCurrent)
        {
            //Bestimmen, welche Mandanten dem Mitarbeiter zugeordnet werden dürfen.
            //Dann jedes Recht prüfen, den Wert in den aktuellen SnapShot eintragen
            foreach (var fnRight in functionRightsList)
            {
                Static.ProjektPos projektPos;
                var domainGroupId = Static.MapFunctionRightToAocDomain(fnRight, out projektPos);
                if (domainGroupId.HasValue)
                {
                    foreach (var org in _mandantenListe)
                    {
                        bool isAccessGranted = GetIsAccessGranted(org, mitarbeiter, Static.Rechtearten.Funktion, fnRight);

                        Static.AddToSnapshot(snapShotCurrent, org.MandantId, projektPos, isAccessGranted);
                    }
                }
            }
        }

        /// <summary>
        /// For each Sachgebiet with a domain mapping, the same granted value is written for every
        /// Mandant at the home position and at each extra position in posList. Sachgebiete without
        /// a mapping are skipped.
        /// </summary>
        void AddToCurrentSnapshotSachgebiete(Mitarbeiter mitarbeiter, List<int> sachgebietIds, Dictionary<int, int> snapShotCurrent)
        {
            //Bestimmen, welche Mandanten dem Mitarbeiter zugeordnet werden dürfen.
            //Dann jedes Recht prüfen und den Wert in den aktuellen SnapShot eintragen.
            //Achtung: wenn ein Mandant auf der Stammkanzlei nicht online ist, kann das
            //Recht auf einer anderen Kanzlei trotzdem online angezeigt werden
            //(sieht verwirrend aus, ist im Sinne der funktionalen Vorgabe aber richtig)
            foreach (var sbId in sachgebietIds)
            {
                //relevantePositionen: wenn ein Sachgebiet für mehrere Positionen zuständig ist
                List<Static.ProjektPos> posList;
                Static.ProjektPos posStammkanzlei;
                var domainGroupId = Static.MapSachgebietToAocDomain(sbId, out posList, out posStammkanzlei);//Stammkanzlei
                if (domainGroupId.HasValue)
                {
                    foreach (var org in _mandantenListe)
                    {
                        bool isAccessGranted = GetIsAccessGranted(org, mitarbeiter, Static.Rechtearten.Sachgebiet, sbId);

                        Static.AddToSnapshot(snapShotCurrent, org.MandantId, posStammkanzlei, isAccessGranted);

                        if (posList != null && posList.Count > 0)
                        {
                            foreach (var item in posList)
                            {
                                Static.AddToSnapshot(snapShotCurrent, org.MandantId, item, isAccessGranted);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles the KSt/GewSt pair, whose first ID is treated as the past and whose second as
        /// the future. With one ID, it behaves like an ordinary Sachgebiet. With two, only the
        /// first ID's home-position bit is written, and it is granted only when both IDs grant it
        /// for that Mandant.
        /// </summary>
        internal void AddToCurrentSnapshotKStGewSt(Mitarbeiter mitarbeiter, List<int> KStGewSt, Dictionary<int, int> snapShot)
        {
            if (mitarbeiter == null)
            {
                return;
            }
            if (KStGewSt == null || KStGewSt.Count == 0)
            {
                return;
            }
            int kstGewStId1 = KStGewSt[0];
            List<Static.ProjektPos> posList;
            Static.ProjektPos posStammkanzlei;
            // The mapping of the first ID decides whether anything is written, and its home
            // position is used for both IDs below.
            var domainGroupId = Static.MapSachgebietToAocDomain(kstGewStId1, out posList, out posStammkanzlei);//Stammkanzlei
            if (!domainGroupId.HasValue)
            {
                Static.Log?.Warn($"Die DomainGroupId für die KSt/GewSt wurde nicht gefunden. Die Benutzerrechte für die Sachgebiets-ID: {kstGewStId1} werden nicht übertragen.");
                return;
            }

            if (KStGewSt.Count == 1)
            {
                AddToCurrentSnapshotSachgebiete(mitarbeiter, new List<int> { kstGewStId1 }, snapShot);
            }
            else
            {
                // Separate scratch dictionaries keep the two IDs' results apart, so they can be
                // combined bit by bit instead of overwriting each other in the real snapshot.
                Dictionary<int, int> snapshot_Vergangenheit = new Dictionary<int, int>();
                AddToCurrentSnapshotSachgebiete(mitarbeiter, new List<int> { kstGewStId1 }, snapshot_Vergangenheit);

                Dictionary<int, int> snapShot_Zukunft = new Dictionary<int, int>();
                int kstGewStId2 = KStGewSt[1];
                AddToCurrentSnapshotSachgebiete(mitarbeiter, new List<int> { kstGewStId2 }, snapShot_Zukunft);

                bool echteGrenzwertKZ;
                bool isCurrent_vergangenheitOn;
                bool isCurrent_zukunftOn;
                // Example: a home position of 3 gives the mask 8. A future value of 8 with a past
                // value of 0 gives false, and 8 in both gives true.
                int bitmaskStammkanzlei = 1 << (int)posStammkanzlei;
                foreach (var item_Zukunft in snapShot_Zukunft)
                {
                    isCurrent_zukunftOn = (item_Zukunft.Value & bitmaskStammkanzlei) > 0;
                    int valueVergangenheit;
                    // A Mandant that is missing from the past dictionary is decided by the future
                    // value alone. If the second ID has no mapping, the future dictionary stays
                    // empty and nothing is written.
                    if (snapshot_Vergangenheit.TryGetValue(item_Zukunft.Key, out valueVergangenheit))
                    {
                        isCurrent_vergangenheitOn = (valueVergangenheit & bitmaskStammkanzlei) > 0;
                        echteGrenzwertKZ = isCurrent_vergangenheitOn && isCurrent_zukunftOn;
                    }
                    else
                    {
                        echteGrenzwertKZ = isCurrent_zukunftOn;
                    }
                    //isCurrent wird an den Snapshot gegeben: und nur dann auch in die Liste für die Domain übertragen. Dort jedoch nur wenn eine Änderung stattgefunden hat.
                    Static.AddToSnapshot(snapShot, item_Zukunft.Key, posStammkanzlei, echteGrenzwertKZ);
                }
            }
        }

        /// <summary>
        /// Looks up an individual rights record from most to least specific: employee and Mandant,
        /// then employee for all Mandanten (MandantId -1), then Mandant for all employees
        /// (MitarbeiterId -1), then both -1. The first match's Zugriff wins; otherwise
        /// _defaultRight is returned. Example: an employee-wide false beats a Mandant-wide true.
        /// </summary>
        private bool GetIsAccessGranted(Mandant mand, Mitarbeiter mit, Static.Rechtearten rechteArt, int rechteId)
        {
            int rechteart = (int)rechteArt;

            //1. ich lese erstmal die individuell vergebenen Rechte von der DB ein, einmal von der Datenbank in eine Liste
            SyncZugriffRecht indiZugriffrecht = _SyncZugriffRechteList.Find(x => x.MitarbeiterId == mit.IdPerson && x.MandantId == mand.MandantId && x.RechteArtId == rechteart && x.RechteId == rechteId);

            if (indiZugriffrecht != null)
            {
                //wenn ich in IndiZugriffRecht den IndiZugriffrecht für Mitarbeiter, Mandant, Rechteart und RechteID finden, wird der Zugriff zurückgegeben
                return indiZugriffrecht.Zugriff;
            }

            //wenn ich für den Mitarbeiter, Rechteart und RechteID Rechte finde, wird der Zugriff zurückgegeben
            indiZugriffrecht = _SyncZugriffRechteList.Find(x => x.MitarbeiterId == mit.IdPerson && x.MandantId == -1 && x.RechteArtId == rechteart && x.RechteId == rechteId);
            if (indiZugriffrecht != null)
            {
                return indiZugriffrecht.Zugriff;
            }

            //wenn ich für den Mandanten, Rechteart und RechteID Rechte finde, wird der Zugriff zurückgegeben
            indiZugriffrecht = _SyncZugriffRechteList.Find(x => x.MitarbeiterId == -1 && x.MandantId == mand.MandantId && x.RechteArtId == rechteart && x.RechteId == rechteId);
            if (indiZugriffrecht != null)
            {
                return indiZugriffrecht.Zugriff;
            }

            //wenn ich für Rechteart und RechteID Rechte finde, wird der Zugriff zurückgegeben
            indiZugriffrecht = _SyncZugriffRechteList.Find(x => x.MitarbeiterId == -1 && x.MandantId == -1 && x.RechteArtId == rechteart && x.RechteId == rechteId);
            if (indiZugriffrecht != null)
            {
                return indiZugriffrecht.Zugriff;
            }

            //andernfalls gebe den Standardwert zurück
            return _defaultRight;
        }

        /// <summary>
        /// Holt mir die individuell vergebenen Berechtigungen auf die Sachgebiete
        /// </summary>
        /// <param name="rechteart"></param>
        /// <param name="rechteIdList">Muss als Sachgebiet vom AocDomain auf jeden Fall in der Datenbank hinterlegt sein. Wenn nicht, wird die Listenmethode abgebrochen und false zurückgegeben.</param>
        /// <returns></returns>
        private bool ReadIndZugriffRechte(Static.Rechtearten rechteart, List<int> rechteIdList)
        {
            string rechteIdListe = string.Join(",", rechteIdList);
            try
            {
                for (int i = 1; i <= _userRightsReader.AnzahlRechtetypen; i++)
                {
                    AddIndZugriffRechte(SqlOperations.GetIndivUserRights(_userRightsReader, i, rechteIdListe, rechteart));
                }
                return true;
            }
            catch (Exception ex)
            {
                Static.DoLogging(Helper.Enums.LogLevel.Error, $"Die individuell vergebenen Benutzerrechte konnten nicht ermittelt werden.\r\n{ex}");
                return false;
            }
        }

        /// <summary>
        /// Adds a record only if no record with the same employee, Mandant, rights kind and rights
        /// ID exists yet. The first one read wins, so a lower rights-type number takes precedence
        /// over a higher one for the same key.
        /// </summary>
        void AddIndZugriffRechte(List<SyncZugriffRecht> indivuserrights)
        {
            foreach (var item in indivuserrights)
            {
                SyncZugriffRecht recht = null;
                if (_SyncZugriffRechteList.Count > 0)
                {
                    recht = _SyncZugriffRechteList.Find(x => x.MitarbeiterId == item.MitarbeiterId && x.MandantId == item.MandantId && x.RechteArtId == item.RechteArtId && x.RechteId == item.RechteId);
                }
                if (recht == null)
                {
                    _SyncZugriffRechteList.Add(item);
                }
            }
        }

        //ermittelt die Unterschiede zwischen dem letzten Durchlauf und den aktuellen Benutzerrechten
        private List<DomainAccessItem> GetDifferences(string snapshotPath, Mitarbeiter mitarbeiter, Dictionary<int, int> snapShotDictCurrent, out string snapshotFilenameAndPath)
        {
            Dictionary<int, int> snapshotOld = null;
            // The file holds gzip-compressed JSON, named by employee number and lower-case member
            // ID.
            snapshotFilenameAndPath = Path.Combine(snapshotPath, $"DomainAccessSnapshot_{mitarbeiter.Nummer}_{mitarbeiter.MemberId.ToLower()}.json.zip");

            try
            {
                //Hashstring aktualisieren
                SHA256Managed sha = new SHA256Managed();
                // The hash covers the JSON of the current dictionary and is written as uppercase
                // hex without dashes. The JSON follows the dictionary's enumeration order.
                byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(snapShotDictCurrent)));
                string hashstring = BitConverter.ToString(hash).Replace("-", "");

                if (File.Exists(snapshotFilenameAndPath))
                {
                    //Vergleichen, ob eine Differenz ermittelt werden muss
                    if (!string.IsNullOrEmpty(mitarbeiter.Hashstring) && mitarbeiter.Hashstring == hashstring)
                    {
                        Static.Log.Info("Keine geänderten Benutzerrechte gefunden (Hashwert identisch).");
                        return null;                    }
                    else
                    {
                        // The new hash is only set on the employee object here. SaveSnapshot
                        // writes it to the database after a successful send.
                        mitarbeiter.Hashstring = hashstring;
                        using (FileStream fileStream = new FileStream(snapshotFilenameAndPath, FileMode.Open, FileAccess.Read))
                        {
                            using (GZipStream zipStream = new GZipStream(fileStream, CompressionMode.Decompress))
                            {
                                using (MemoryStream msDecompressed = new MemoryStream())
                                {
                                    zipStream.CopyTo(msDecompressed);

                                    // CopyTo leaves the position at the end of the stream, so it
                                    // must be rewound before the JSON is read.
                                    msDecompressed.Position = 0;//immer ganz am Anfang stehen!
                                    using (var streamReader = new StreamReader(msDecompressed))
                                    using (JsonReader jsonReader = new JsonTextReader(streamReader))
                                    {
                                        var serializer = new JsonSerializer();
                                        snapshotOld = serializer.Deserialize<Dictionary<int, int>>(jsonReader);
                                    }
                                }
                            }
                        }
                    }
                }
                else //Snapshot-Datei existiert nicht: alle Rechte an Backend schicken
                {
                    mitarbeiter.Hashstring = hashstring;
                    Static.Log.Info(">>>>>>>>>>>> Daten des letzten Durchlaufs nicht gefunden. --> Rechte werden komplett gesendet.");
                    return GetDomainAccessListComplete(mitarbeiter, snapShotDictCurrent);
                }
            }
            catch (Exception ex)
            {
                // A read or parse error is only logged. snapshotOld then stays null, so the full
                // list is sent below.
                Static.DoLogging(Helper.Enums.LogLevel.Error, $"Problem beim Ermitteln der letzten Gesamtliste ({snapshotFilenameAndPath}):\r\n{ex}");
            }

            if (snapshotOld == null || snapshotOld.Count == 0)
            {
                Static.Log.Info(">>>>>>>>>>>> Der letzte Durchlauf enthielt keine Daten. --> Rechte werden komplett gesendet.");
                return GetDomainAccessListComplete(mitarbeiter, snapShotDictCurrent);
            }

            //ab hier: Snapshot von der letzen Ausführung wurde erfolgreich ermittelt. => Portalrechte des Mitarbeiters inkremtell übertragen
            var swDifferences = new Stopwatch();
            swDifferences.Start();
            var domainAccessList = new List<DomainAccessItem>();
            // A MemberId that is not a GUID string makes the Guid constructor throw a
            // FormatException.
            var domainAccessItem = new DomainAccessItem() { MemberId = new Guid(mitarbeiter.MemberId) };
            domainAccessList.Add(domainAccessItem);

            // The previous run's MaxProjektPos, or 0 if key 0 is missing. With 0, every position
            // above 0 counts as new in the loop below.
            snapshotOld.TryGetValue(0, out int currentValueStammkanzleiOld);

            var changedDomainRights = new List<Static.ProjektPos>();
            foreach (var itemNeu in snapShotDictCurrent)
            {
                int mandantId = itemNeu.Key;
                //Abbruchkriterien: Nicht online bei Stammkanzlei, da Default-Wert-Bildung für andere Mandanten auf Wert der Stammkanzlei basiert
                if (mandantId != 0 && Static.MandantenGuids.TryGetValue(mandantId, out Guid orgId))
                {
                    int currentValue_Mandant_New = itemNeu.Value;
                    if (snapshotOld.TryGetValue(mandantId, out int currentValue_Mandant_Old))
                    {
                        // A Mandant is examined when its bitmask changed or when the previous run
                        // used a different MaxProjektPos. Otherwise it is skipped entirely.
                        if (currentValue_Mandant_Old != currentValue_Mandant_New || currentValueStammkanzleiOld != Static.MaxProjektPos)
                        {
                            for (int i = 0; i <= Static.MaxProjektPos; i++)
                            {
                                int bitmask = (1 << i);
                                bool isAccessGrantedNew = (currentValue_Mandant_New & bitmask) > 0;
                                bool isAccessGrantedOld = (currentValue_Mandant_Old & bitmask) > 0;
                                //if posMandant liegt oberhalb der bisher höchsten möglichen Position, dann ist der Wert auf jeden Fall neu und muss übertragen werden
                                if (isAccessGrantedNew != isAccessGrantedOld || i > currentValueStammkanzleiOld)
                                {
                                    Static.ProjektPos position = (Static.ProjektPos)i;
                                    Guid? domainGroupId = Static.MapProjektPosToAocDomain(position);
                                    if (domainGroupId.HasValue)
                                    {
                                        // Collects each changed position once, for the log line
                                        // below only.
                                        if (!changedDomainRights.Contains(position))
                                        {
                                            changedDomainRights.Add(position);
                                        }
                                        domainAccessItem.OrganizationAccessList.Add(new OrganizationDomainAccessItem
                                        {
                                            OrganizationId = orgId,
                                            DomainGroupId = domainGroupId.Value,
                                            IsAccessGranted = isAccessGrantedNew
                                        });
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // A Mandant that is new since the last snapshot gets every mapped position
                        // sent, whether granted or not.
                        for (int i = 0; i <= Static.MaxProjektPos; i++)
                        {
                            int bitmask = (1 << i);
                            bool isAccessGrantedNew = (currentValue_Mandant_New & bitmask) > 0;
                            Guid? domainGroupId = Static.MapProjektPosToAocDomain((Static.ProjektPos)i);
                            if (domainGroupId.HasValue)
                            {
                                domainAccessItem.OrganizationAccessList.Add(new OrganizationDomainAccessItem
                                {
                                    OrganizationId = orgId,
                                    DomainGroupId = domainGroupId.Value,
                                    IsAccessGranted = isAccessGrantedNew
                                });
                            }
                        }
                    }
                }
            }

            if (domainAccessList.Count > 0)
            {
                // The distinct-per-organization and distinct-per-domain-group lists only feed the
                // count log lines. The message itself keeps every entry.
                var distinctOrgGroupByAccessList = new List<OrganizationDomainAccessItem>();
                var distinctDomainGroupByAccessList = new List<OrganizationDomainAccessItem>();
                foreach (var item in domainAccessList)
                {
                    var distinctOrgGroupByAccess = item.OrganizationAccessList
                        .GroupBy(p => p.OrganizationId)
                        .Select(g => g.First()).ToList();

                    distinctOrgGroupByAccessList.AddRange(distinctOrgGroupByAccess);

                    var distinctDomainGroupByAccess = item.OrganizationAccessList
                        .GroupBy(p => p.DomainGroupId)
                        .Select(g => g.First()).ToList();

                    distinctDomainGroupByAccessList.AddRange(distinctDomainGroupByAccess);
                }

                if (distinctOrgGroupByAccessList.Count > 0)
                {
                    List<OrganizationDomainAccessItem> SdnDomainAccessList
                        = distinctDomainGroupByAccessList
                            .GroupBy(p => p.DomainGroupId)
                            .Select(g => g.First()).ToList();

                    Static.Log.Info($">>>>>>>>>>>> Anzahl gesendeter Rechte: {SdnDomainAccessList.Count}");

                    if (changedDomainRights.Count > 0)
                    {
                        Static.Log.Info("Gesendete Rechte: " + string.Join(", ", changedDomainRights));
                    }

                    List<OrganizationDomainAccessItem> SdnOrganizationAndDomainAccessList
                        = distinctOrgGroupByAccessList
                            .GroupBy(p => p.OrganizationId)
                            .Select(g => g.First()).ToList();

                    Static.Log.Info($"Anzahl gesendeter Mandanten/Kanzleien: {SdnOrganizationAndDomainAccessList.Count}");
                }
            }
            else
            {
                Static.Log.Info("Keine geänderten Benutzerrechte gefunden.");
            }

            // An item with no organization entries yields null, so the caller sends nothing and
            // keeps the old snapshot.
            if (domainAccessList[0].OrganizationAccessList.Count == 0)
            {
                domainAccessList = null;
                Static.Log.Info("Keine geänderten Benutzerrechte gefunden (Mandantenliste ist leer).");
            }

            swDifferences.Stop();
            Static.Log.Info("Zeit zum Ermitteln der Differenzen: " + Static.GetTimespan(swDifferences.Elapsed));
            return domainAccessList;
        }

        /// <summary>
        /// Builds one DomainAccessItem for the member with an entry for every Mandant that has a
        /// Guid and for every position from 0 to MaxProjektPos that maps to a domain group.
        /// Example: a value of 5 (binary 101) sends positions 0 and 2 as granted and the other
        /// mapped positions as not granted.
        /// </summary>
        private List<DomainAccessItem> GetDomainAccessListComplete(Mitarbeiter mitarbeiter, Dictionary<int, int> snapShotDictCurrent)
        {
            var domainAccessListToSend = new List<DomainAccessItem>();
            var domainAccessItem = new DomainAccessItem() { MemberId = new Guid(mitarbeiter.MemberId) };
            domainAccessListToSend.Add(domainAccessItem);

            foreach (var itemNeu in snapShotDictCurrent)
            {
                int mandantId = itemNeu.Key;
                if (mandantId != 0 && snapShotDictCurrent.TryGetValue(mandantId, out int currentValue_Mandant_New) && Static.MandantenGuids.TryGetValue(mandantId, out Guid orgId))
                {
                    for (int i = 0; i <= Static.MaxProjektPos; i++)
                    {
                        int bitmask = (1 << i);
                        bool isAccessGrantedNew = (currentValue_Mandant_New & bitmask) > 0;
                        Guid? domainGroupId = Static.MapProjektPosToAocDomain((Static.ProjektPos)i);
                        if (domainGroupId.HasValue)
                        {
                            domainAccessItem.OrganizationAccessList.Add(new OrganizationDomainAccessItem
                            {
                                OrganizationId = orgId,
                                DomainGroupId = domainGroupId.Value,
                                IsAccessGranted = isAccessGrantedNew
                            });
                        }
                    }
                }
            }
            return domainAccessListToSend;
        }

        /// <summary>
        /// Serializes the dictionary to JSON in memory, writes it gzip-compressed to the file
        /// (overwriting any earlier one), and then saves the employee's hash. An exception skips
        /// the hash save and is logged at info level only.
        /// </summary>
        void SaveSnapshot(string snapshotFilenameAndPath, Mitarbeiter mitarbeiter, Dictionary<int, int> snapShotDict)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(snapshotFilenameAndPath))
                {
                    var fiSnapshot = new FileInfo(snapshotFilenameAndPath);

                    using (var ms = new MemoryStream())
                    {
                        using (var writer = new StreamWriter(ms))
                        {
                            var serial = new JsonSerializer();
                            serial.Serialize(writer, snapShotDict);
                            // Flushes the writer so the memory stream holds the complete JSON
                            // before it is copied.
                            writer.Flush();

                            using (var fs = fiSnapshot.Create())
                            {
                                using (var zipStream = new GZipStream(fs, System.IO.Compression.CompressionMode.Compress))
                                {
                                    // Rewinds to the start, because serialization left the
                                    // position at the end.
                                    ms.Position = 0;
                                    ms.CopyTo(zipStream);
                                    zipStream.Flush();
                                }
                            }
                        }
                    }

                    //Hashstring speichern
                    SqlOperations.SaveHashString(mitarbeiter);
                }
            }
            catch (Exception ex)
            {
                Static.Log?.Info($"Problem beim Speichern der Snapshot-Datei \"{snapshotFilenameAndPath}\"\r\n{ex}");
            }
        }

        /// <summary>
        /// Sends one employee's list and returns true only when the reported error count is the
        /// string "0". Any other value, including the initial empty string if Execute never sets
        /// it, is logged with the warning count, log file and contents, and false is returned.
        /// </summary>
        private bool SendDomainAccessCommand(string tenantId, List<DomainAccessItem> domainAccessListToSend, string messageDescription)
        {
            if (domainAccessListToSend == null || domainAccessListToSend.Count == 0)
            {
                return false;
            }

            string operationIdAndTags = WAC.Applications.Global.Portal.DorrinexOnline.GetOperationIdAndTags(0, 0, "");
            // The operation ID is the tenant prefix followed by the operation ID and tags string.
            string opId = $"TenantId={tenantId};{operationIdAndTags}";

            string logContents = string.Empty;
            string executionError = string.Empty;
            string noOfWarnings = string.Empty;
            string logFilename = string.Empty;

            //Logger initialisieren
            Common.Business.Global.CPM2.Messages.Static.Logger = new Logger();

            var domainAccessAction = new DomainAccessAction { DomainAccessList = domainAccessListToSend, MessageDescription = messageDescription };
            Stopwatch sw = new Stopwatch();
            sw.Start();

            // Detects the connection type only when none is set yet, so later sends reuse the
            // first detection.
            ResourceConnection.CurrentConnectionType = ResourceConnection.CurrentConnectionType ?? ResourceConnection.DetectConnectionType();
            using (ResourceConnection.ConnectToLibrary())
            {
                domainAccessAction.Execute(BoLibrary, opId, ref executionError, ref noOfWarnings, ref logContents, ref logFilename);
            }

            if (executionError != "0")
            {
                if (domainAccessAction.Exception != null)
                {
                    // Adds the action's exception text to the logged contents when one was
                    // recorded.
                    logContents += $"\r\n{domainAccessAction.Exception}";
                }
                string msg = $"DomainAccessAction.Execute: Fehleranzahl: {executionError}, Anzahl Warnungen: {noOfWarnings}\r\nLogdatei: {logFilename}\r\nFehlernachricht: {logContents}";
                Static.DoLogging(Helper.Enums.LogLevel.Error, msg);
                    return false;
            }
            else
            {
                sw.Stop();
                Static.Log?.Info("Die Benutzerrechte wurden erfolgreich gesendet. Dauer: " + Static.GetTimespan(sw.Elapsed));
                if (logFilename.Length > 0)
               {
                    Static.Log?.Info("Logdatei: " + logFilename);
                }
                return true;
            }
        }

        /// <summary>
        /// Returns the Sachgebiet IDs to check, which differ between the TSENIT product and the
        /// others, and fills the KSt/GewSt pair in past/future order. Both lists are then filtered
        /// by the licence query, which receives the pair by ref and can change it.
        /// </summary>
        private List<int> GetSachgebieteToCheck(out List<int> KStGewStIds)
        {
            bool isTSEN = SET.InstalledProdukt == SET.TSENIT;
            int Akakosten = isTSEN ? 2005 : 113;
            int PowerAusgang = isTSEN ? 659901 : 111;
            int KurzbefehleHauptverarbeitung = isTSEN ? 6897 : 101;
            int FormulareHauptverarbeitung = 104;

            // On TSENIT, when 104 is not licensed, the forms ID 104 is replaced by 6197.
            if (isTSEN && !SqlOperations.SachgebietIsLicensed(FormulareHauptverarbeitung))
            {
                FormulareHauptverarbeitung = 6197; //RechteIdsFormulareEditorTsen
            }

            //Bedingung: Id muss im AocDomain hinterlegt sein
            List<int> sachgebietsId = new List<int>
                {
                    4600,//Abrechnung Allgemein,
                    7600,                          //Abrechnung Allgemein, TSEN-NeutralStatus
                    6797,                          //Bearbeiten ohne Verfügung (FunctionRights)
                    Akakosten,                     //Akakosten Reitern gemäß RechteArt Sachgebiete/Funktionsrechte
                    FormulareHauptverarbeitung,    //Formulare
                    3500,                          //Hauptakte
                    2002,                          //Kosten einfügen
                    PowerAusgang,                  //Open Direct Port
                    4100,                          //Projektverbindung
                    2001,                          //Projektverbindung einfügen
                    6299,                          //Risikohinweis "Neue Leistung eingeben"
                    KurzbefehleHauptverarbeitung,  //Risikohinweise Hauptverarbeitung --> Risikohinweis "Hinweisfenster einblenden"
                    27,                            //Verfahrensdaten
                    1200,                          //Zahlung
                    700004
                };

            //Hotfix für RechteArt_Bearbeiten (DORRINEX) vs RechteArt_Bearbeiten_old (TSEN)
            if (isTSEN)
            {
                // Added only on TSENIT, next to the shared list above.
                sachgebietsId.Add(2006);
            }

            //Bedingung: Id muss im AocDomain hinterlegt sein
            int kstGewStId1 = isTSEN ? 6497 : 102;
            int kstGewStId2 = isTSEN ? 6697 : 103;
            // The order matters: AddToCurrentSnapshotKStGewSt treats index 0 as the past and index
            // 1 as the future.
            KStGewStIds = new List<int> { kstGewStId1, kstGewStId2 };

            return SqlOperations.GetSachgebieteForCurrentLicence(sachgebietsId, ref KStGewStIds);
        }

        /// <summary>
        /// Reads comma-separated employee numbers from GalreVikTest.txt in the snapshot folder.
        /// Example: "12, 45" gives [12, 45]. A missing or blank file, or any unparsable entry, logs
        /// where needed and returns null, so all employees are processed.
        /// </summary>
        private List<int> GetMitarbeiterNummernForTest()
        {
            List<int> mitarbeiterNummern = null;
            try
            {
                string testDatei = Path.Combine(DataPath, @"Protokolle\DorrinexOnline\GalreVikTest.txt");
                if (File.Exists(testDatei))
                {
                    string inhalt = File.ReadAllText(testDatei);
                    if (!string.IsNullOrWhiteSpace(inhalt))
                    {
                        mitarbeiterNummern = new List<int>(inhalt.Split(',').Select(int.Parse));
                    }
                }
            }
            catch (Exception ex)
            {
                Static.Log.Info($"Problem beim Ermitteln der Mitarbeiter-Nummern für den Test:\r\n{ex}");
            }

            if (mitarbeiterNummern != null && mitarbeiterNummern.Count > 0)
            {
                Static.Log.Info("!!!TESTMODUS!!! Die Rechte werden nur für folgende Mitarbeiter-Nummern ermittelt: " + string.Join(",", mitarbeiterNummern));
            }
            return mitarbeiterNummern;
        }

        #endregion
    }
}
