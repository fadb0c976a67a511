/*
 * Tests the rights sync. GalreVikTests runs the program three times on one installation and reads
 * the message left in the portal outbox and the employee's compressed snapshot. GalreVikRuleTests
 * calls decision and snapshot methods of BoGalreVik in this process. A snapshot maps each client
 * id, and key 0, to an int of bits. The test expects an unchanged second run to send nothing and a
 * single new right to send only the changed entry. The rule tests build BoGalreVik without its
 * constructor and set its private fields through reflection, including a static rights list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using Akte.ServerProcesses.Separate.GalreVik;
using Newtonsoft.Json.Linq;
using Xunit;
using Pos = Akte.ServerProcesses.Separate.GalreVik.Static.ProjektPos;

namespace Akte.Tests
{
    /// <summary>The rights sync (004) runs as a program on an installation of its own.</summary>
    public class GalreVikTests : IDisposable
    {
        private const string Program = "NG/Serverprozesse/Akte.ServerProcesses.Separate.GalreVik.exe";
        /// <summary>
        /// Member is seeded in upper case but expected back in lower case as MemberId in the
        /// message.
        /// </summary>
        private const string Member = "a1b2c3d4-0000-4000-8000-000000000010", Org20 = "11111111-2222-3333-4444-555555555555";
        /// <summary>
        /// One of the two groups expected as granted after the first run; the third run revokes it
        /// for client 21.
        /// </summary>
        private const string OnlineBanking = "06464976-d152-438b-8798-17e189977a97";
        private readonly Installation _inst = new Installation();

        public void Dispose() => _inst.Dispose();

        [Fact]
        public void FirstRunSendsAllRightsThenNothingThenOnlyTheChange()
        {
            _inst.Setting("Portal", "QueueId", "6f1c1f4e-8d2a-4d0b-9a51-3c2b7f0e1a11");
            _inst.Setting("Portal", "OneClickPortal", "1");
            // Employee 10 (staff record 100) has portal data. Clients 20 and 21 have one file
            // each, and only client 20 already has an organization id.
            _inst.Execute("INSERT INTO dbo.Person_v4 (Ps_Id, Ps_Nr, Ps_KurzName) VALUES (10, 1, 'MA1'), (20, 1001, 'M1'), (21, 1002, 'M2');" +
                "INSERT INTO dbo.Personalie (Pl_Id, Ps_Id) VALUES (100, 10); INSERT INTO dbo.Mitarbeiter_Zeit_v4 (Pl_Id) VALUES (100);" +
                "INSERT INTO dbo.Person_Portal VALUES (10, 2, 5, @p0); INSERT INTO dbo.Aktenvorlagen_Namen VALUES (1, 1);" +
                "INSERT INTO dbo.Akten (Akt_Id, Ps_Id, AVN_Id) VALUES (1, 20, 1), (2, 21, 1); INSERT INTO dbo.Portal_Organization VALUES (20, @p1)", Member.ToUpper(), Org20);

            var first = Run();
            // Read after the first run, which is expected to have given client 21 the organization
            // id used in the message.
            var org21 = (string)_inst.Scalar("SELECT dcGuidSDN FROM dbo.Person_v4 WHERE Ps_Id = 21");
            var all = (JArray)first["DomainAccessList"][0]["OrganizationAccessList"];
            Assert.Equal(Member, (string)first["DomainAccessList"][0]["MemberId"]);
            Assert.Equal(2 * 19, all.Count);   // every position but DorrinexOnline (global value 178 is off), per client
            Assert.Equal(new[] { Org20, org21 }, all.Select(i => (string)i["OrganizationId"]).Distinct());
            // With no BRRecht rows at all, exactly two groups are granted, on both clients.
            Assert.Equal(new[] { Static.MapProjektPosToAocDomain(Pos.Anlagenbuchhaltung).ToString(), OnlineBanking },
                all.Where(i => (bool)i["IsAccessGranted"]).Select(i => (string)i["DomainGroupId"]).Distinct());
            Assert.Equal("{\"0\":18,\"20\":131073,\"21\":131073}", SnapshotAndHash());

            // The same data again gives no new outbox file, so Run returns null.
            Assert.Null(Run());

            // A BRRecht row for employee 10, client 21 and function 111.
            _inst.Execute("INSERT INTO dbo.BRRecht (Re_Zugriff, Re_PsIdMa, Re_PsIdMaKa, Re_RfId) VALUES (2, 10, 21, 111)");
            var third = Run();
            // Only client 21's online banking entry is sent, now as not granted.
            Assert.Equal($"[{{\"OrganizationId\":\"{org21}\",\"DomainGroupId\":\"{OnlineBanking}\",\"IsAccessGranted\":false}}]",
                third["DomainAccessList"][0]["OrganizationAccessList"].ToString(Newtonsoft.Json.Formatting.None));
            // Only client 21's value changes: clearing bit 17 (131072) from 131073 leaves 1.
            Assert.Equal("{\"0\":18,\"20\":131073,\"21\":1}", SnapshotAndHash());
        }

        /// <summary>Runs the program; the content of the one message it put into the outbox, or null.</summary>
        private JToken Run()
        {
            var outbox = Path.Combine(_inst.DataPath, "Portal", "Ausgang");
            // Files already in the outbox are subtracted later so that earlier runs' messages are
            // not counted; before the first send the folder may not exist.
            var before = Directory.Exists(outbox) ? Directory.GetFiles(outbox) : new string[0];
            var output = _inst.Run(Program, $"{_inst.Sleeper().Id} AutoAufgabeId=1");
            // The Dispose line shows that the job reached its end, and the run must log no ERROR.
            Assert.Contains("BoGalreVik.Dispose", output);
            Assert.DoesNotContain("ERROR", output);
            var sent = Directory.GetFiles(outbox).Except(before).ToList();
            // More than one new file fails the test, with the output as the message.
            Assert.True(sent.Count <= 1, output);
            return sent.Count == 0 ? null : JObject.Parse(File.ReadAllText(sent[0]))["Content"];
        }

        /// <summary>The snapshot file of the employee, after checking that the stored hash is the hash of it.</summary>
        private string SnapshotAndHash()
        {
            var file = Path.Combine(_inst.DataPath, "Protokolle", "DorrinexOnline", $"DomainAccessSnapshot_1_{Member}.json.zip");
            string json;
            // The snapshot is read as GZip data although the file ends in .zip.
            using (var zip = new GZipStream(File.OpenRead(file), CompressionMode.Decompress))
            using (var reader = new StreamReader(zip))
                json = reader.ReadToEnd();
            // SHA-256 of the UTF-8 JSON as hex, upper case without dashes as BitConverter.ToString
            // gives it. It must equal the AODomainHash of staff record 100.
            var hash = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(json))).Replace("-", "");
            Assert.Equal(hash, _inst.Scalar("SELECT AODomainHash FROM dbo.Mitarbeiter_Zeit_v4 WHERE Pl_Id = 100"));
            return json;
        }
    }

    /// <summary>The rules behind the licence check, on an employee (10) and the clients 20, 21 and 22 in this process.</summary>
    [Collection("InProcess")]
    public class GalreVikRuleTests
    {
        /// <summary>
        /// Finds private members whether they are instance or static.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;
        private static readonly Mitarbeiter Ma = new Mitarbeiter { IdPerson = 10 };
        /// <summary>
        /// Shared by all rule tests; Mandanten[0] is client 20.
        /// </summary>
        private static readonly List<Mandant> Mandanten = new[] { 20, 21, 22 }.Select(id => new Mandant { MandantId = id }).ToList();

        /// <summary>A job with the clients, the individual rights read from the database and the default right.</summary>
        private static BoGalreVik Bo(bool defaultRight, List<SyncZugriffRecht> rights)
        {
            // _SyncZugriffRechteList is static (SetValue with null), so each call replaces the
            // list for every BoGalreVik. The list itself is stored, so the caller's later RemoveAt
            // calls change what the job sees.
            var bo = (BoGalreVik)FormatterServices.GetUninitializedObject(typeof(BoGalreVik));
            typeof(BoGalreVik).GetField("_defaultRight", Any).SetValue(bo, defaultRight);
            typeof(BoGalreVik).GetField("_mandantenListe", Any).SetValue(bo, Mandanten);
            typeof(BoGalreVik).GetField("_SyncZugriffRechteList", Any).SetValue(null, rights);
            return bo;
        }

        private static SyncZugriffRecht Right(int mitarbeiter, int mandant, Static.Rechtearten art, int id, bool zugriff)
            => new SyncZugriffRecht { MitarbeiterId = mitarbeiter, MandantId = mandant, RechteArtId = (int)art, RechteId = id, Zugriff = zugriff };

        private static Dictionary<int, int> Sachgebiete(BoGalreVik bo, params int[] ids)
        {
            var snapshot = new Dictionary<int, int>();
            // The method fills the dictionary passed in; one bit per area and client.
            typeof(BoGalreVik).GetMethod("AddToCurrentSnapshotSachgebiete", Any).Invoke(bo, new object[] { Ma, ids.ToList(), snapshot });
            return snapshot;
        }

        [Fact]
        public void AccessComesFromEmployeeAndClientThenEmployeeThenClientThenAllThenTheDefault()
        {
            const Static.Rechtearten F = Static.Rechtearten.Funktion;
            // Entries for another employee (11), another kind (Sachgebiet) and another id (90)
            // never apply to employee 10, client 20 and function 111. The others run from most to
            // least specific: employee and client denied, employee granted, client denied, all
            // granted.
            var rights = new List<SyncZugriffRecht> { Right(11, 20, F, 111, true), Right(10, 20, Static.Rechtearten.Sachgebiet, 111, true),
                Right(10, 20, F, 90, true), Right(10, 20, F, 111, false), Right(10, -1, F, 111, true), Right(-1, 20, F, 111, false), Right(-1, -1, F, 111, true) };
            var bo = Bo(false, rights);
            var granted = new List<bool>();
            // Each pass reads the decision, then removes the entry at index 3, which is the most
            // specific applying one left. Trace: false, true, false, true, and once only the three
            // entries that never apply remain, the default false.
            for (int i = 0; i < 5; i++)
            {
                granted.Add((bool)typeof(BoGalreVik).GetMethod("GetIsAccessGranted", Any).Invoke(bo, new object[] { Mandanten[0], Ma, F, 111 }));
                // With three entries left, Math.Min picks index 2 in the last pass, so two
                // non-applying entries remain.
                rights.RemoveAt(Math.Min(3, rights.Count - 1));
            }
            Assert.Equal(new[] { false, true, false, true, false }, granted);
            // With nothing applying and the default true, every client gets bits 0 and 17.
            Assert.Equal(new Dictionary<int, int> { [20] = 1 | 1 << 17, [21] = 1 | 1 << 17, [22] = 1 | 1 << 17 }, SnapshotOfFunctionRights(Bo(true, rights)));
        }

        private static Dictionary<int, int> SnapshotOfFunctionRights(BoGalreVik bo)
        {
            var snapshot = new Dictionary<int, int>();
            typeof(BoGalreVik).GetMethod("AddToCurrentSnapshotFunctionRights", Any).Invoke(bo, new object[] { Ma, new List<int> { 111 }, snapshot });
            return snapshot;
        }

        [Fact]
        public void IndividualRightsComeForEveryIdOfALongListAndOnlyForTheEmployeeOfThePermission()
        {
            // A separate installation for this test only; DataPath is pointed at it because the
            // rule class has none of its own.
            using (var inst = new Installation())
            {
                Akte.Stubs.StubSettings.DataPath = inst.DataPath;
                inst.Execute("INSERT INTO dbo.Person_v4 (Ps_Id, Ps_Nr) VALUES (10, 1), (11, 2), (20, 1001); INSERT INTO dbo.Personalie (Pl_Id, Ps_Id) VALUES (100, 10), (110, 11);" +
                    "INSERT INTO dbo.Mitarbeiter_Zeit_v4 (Pl_Id) VALUES (100), (110); INSERT INTO dbo.Person_Portal VALUES (10, 2, 5, NULL), (11, 2, 5, NULL);" +
                    "INSERT INTO dbo.BRRecht (Re_Zugriff, Re_PsIdMa, Re_PsIdMaKa, Re_RegId) VALUES (2, 10, 20, 9999)");
                // 301 ids, 1000 to 1299 plus 9999, and only 9999 has a BRRecht row, so the last id
                // of a long list must still be found.
                var ids = string.Join(",", Enumerable.Range(1000, 300)) + ",9999";

                var akte = SqlOperations.GetIndivUserRights(new UserRightsReaderAkte(), 1, ids, Static.Rechtearten.Sachgebiet);
                Assert.Equal(9999, Assert.Single(akte).RechteId);

                // SBS: employee 10 (principal 1) has a permission on client 20's function right, employee 11 (principal 2) none.
                inst.Execute("INSERT INTO dbo.Aktenvorlagen_Namen VALUES (1, 1); INSERT INTO dbo.Akten (Akt_Id, Ps_Id, AVN_Id, IsDefault) VALUES (1, 20, 1, 1);" +
                    "INSERT INTO dbo.SYSt_Principal (SYSt_Principal_Id, Ps_Id) VALUES (1, 10), (2, 11); INSERT INTO dbo.SYSt_SecurableCategory VALUES (1, 'kategorie_FunktionFirma');" +
                    "INSERT INTO dbo.SYSt_Securable VALUES (1, 1, NULL, 'securable_Firmenfunktionen'), (2, 1, dbo.SYS_ConvertIntToUniqueidentifier(20), 'scope');" +
                    "INSERT INTO dbo.SYSt_Permission VALUES (1, 1, 2, 1, 0)");
                // Only employee 10, who holds the permission, is returned; employee 11 has the
                // same portal data but no permission.
                var sbs = SqlOperations.GetIndivUserRights(new UserRightsReaderDALTETEC(), 8, "", Static.Rechtearten.Funktion);
                Assert.Equal(new[] { 10 }, sbs.Select(r => r.MitarbeiterId));
            }
        }

        [Fact]
        public void EachClientKeepsOneBitPerAreaStartingWithTheFirst()
        {
            var snapshot = new Dictionary<int, int>();
            // Client 20 ends with only Lohn's bit 12, because the denied Anlagenbuchhaltung adds
            // no bit. Client 21, whose only entry is a denied Lohn, ends with 1. Client 0 and a
            // null dictionary add nothing.
            Static.AddToSnapshot(snapshot, 20, Pos.Lohn, true);
            Static.AddToSnapshot(snapshot, 21, Pos.Lohn, false);
            Static.AddToSnapshot(snapshot, 20, Pos.Anlagenbuchhaltung, false);
            Static.AddToSnapshot(snapshot, 0, Pos.Lohn, true);
            Static.AddToSnapshot(null, 20, Pos.Lohn, true);

            Assert.Equal(new Dictionary<int, int> { [20] = 1 << 12, [21] = 1 }, snapshot);
        }

        [Fact]
        public void AreasMapWithTheirAdditionalAreas()
        {
            // The domain of the first area is returned, and the first area and the additional ones
            // come back through out parameters: 113 gives Erbschaftsteuer plus Schenkungsteuer.
            Assert.Equal(Static.MapProjektPosToAocDomain(Pos.Erbschaftsteuer), Static.MapSachgebietToAocDomain(113, out var more, out var pos));
            Assert.Equal(new[] { Pos.Erbschaftsteuer, Pos.Schenkungsteuer }, more.Prepend(pos).ToArray());
            Assert.Equal(Static.MapProjektPosToAocDomain(Pos.Bescheinigungs_und_Formularwesen_Steuern), Static.MapSachgebietToAocDomain(1200, out more, out pos));
            Assert.Equal(new[] { Pos.Bescheinigungs_und_Formularwesen_Steuern, Pos.Bescheinigungs_und_Formularwesen }, more.Prepend(pos).ToArray());
            // Four different ids all map to KStGewSt, and 4711 maps to nothing.
            Assert.All(new[] { 102, 103, 6497, 6697 }, id => Assert.Equal(Static.MapProjektPosToAocDomain(Pos.KStGewSt), Static.MapSachgebietToAocDomain(id, out more, out pos)));
            Assert.Null(Static.MapSachgebietToAocDomain(4711, out more, out pos));

            // Default true with one denial of 1200 for client 21: client 21 loses both
            // Bescheinigungs bits 2 and 3 but keeps bits 5 and 14 from 113, and 4711 sets no bit.
            var bo = Bo(true, new List<SyncZugriffRecht> { Right(10, 21, Static.Rechtearten.Sachgebiet, 1200, false) });
            const int erbUndSchenkung = 1 << 5 | 1 << 14, bescheinigungen = 1 << 2 | 1 << 3;
            Assert.Equal(new Dictionary<int, int> { [20] = 1 | erbUndSchenkung | bescheinigungen, [21] = 1 | erbUndSchenkung, [22] = 1 | erbUndSchenkung | bescheinigungen },
                Sachgebiete(bo, 113, 1200, 4711));
        }

        [Fact]
        public void KStGewStIsGrantedWhereBothAreas()
        {
            // Client 20 is denied 103 and client 21 is denied 102. With both ids checked, only
            // client 22 gets bit 11; with only 102 checked, client 20's denial of 103 is not
            // consulted, so clients 20 and 22 get the bit.
            var bo = Bo(true, new List<SyncZugriffRecht> { Right(10, 20, Static.Rechtearten.Sachgebiet, 103, false), Right(10, 21, Static.Rechtearten.Sachgebiet, 102, false) });
            var both = new Dictionary<int, int>();
            bo.AddToCurrentSnapshotKStGewSt(Ma, new List<int> { 102, 103 }, both);
            var one = new Dictionary<int, int>();
            bo.AddToCurrentSnapshotKStGewSt(Ma, new List<int> { 102 }, one);

            Assert.Equal(new Dictionary<int, int> { [20] = 1, [21] = 1, [22] = 1 | 1 << 11 }, both);
            Assert.Equal(new Dictionary<int, int> { [20] = 1 | 1 << 11, [21] = 1, [22] = 1 | 1 << 11 }, one);
        }
    }
}
