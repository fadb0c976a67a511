using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Akte.Business.RConnect.Processor;
using Common.Business.Global.CPM2.Messages;
using Xunit;

namespace Akte.Tests
{
    /// <summary>The message processor 007 run as the message gateway starts it, on messages queued for the tenant.</summary>
    public class MessageProcessorTests : IDisposable
    {
        private readonly Installation _inst = new Installation();
        private readonly string _tenant = Guid.NewGuid().ToString();
        private string Area => Path.Combine(_inst.DataPath, "NG", "LMQ", _tenant);

        public MessageProcessorTests() => _inst.Setting("Portal", "QueueId", _tenant);

        public void Dispose() => _inst.Dispose();

        /// <summary>A portal message (a row of tPortalNachricht when typ is given) and its zip in the tenant's folder.</summary>
        private void Queue(string zip, string typ, string datei, string folder = "Process", string messageType = null, string organizationId = null)
        {
            var id = Guid.NewGuid();
            if (typ != null) _inst.Execute("INSERT INTO dbo.tPortalNachricht (MsgGuid, Typ, Datei) VALUES (@p0, @p1, @p2)", id, typ, datei);
            Directory.CreateDirectory(Path.Combine(Area, folder));
            using (var archive = ZipFile.Open(Path.Combine(Area, folder, zip), ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(archive.CreateEntry("header.xml").Open()))
                    w.Write($"<DorrinexMessageDescription xmlns:i=\"http://www.w3.org/2001/XMLSchema-instance\"><MessageId>{id}</MessageId>" +
                        $"<MessageType>{messageType ?? typ}</MessageType><NetworkMemberId>{Guid.NewGuid()}</NetworkMemberId>" +
                        $"<OrganizationId>{organizationId ?? _tenant}</OrganizationId></DorrinexMessageDescription>");
                using (var w = new StreamWriter(archive.CreateEntry("content.xml").Open()))
                    w.Write("<Inhalt/>");
            }
        }

        private string Run() => _inst.Run("NG/Akte.Business.RConnect.Processor.exe", $"tenantid={_tenant} action=msgprocess psid=1");

        private string[] AreaFiles() => Directory.GetFiles(Area, "*", SearchOption.AllDirectories)
            .Select(f => f.Substring(Area.Length + 1).Replace('\\', '/')).OrderBy(f => f).ToArray();

        private void Request(string name, params Guid[] ids)
            => File.WriteAllText(Path.Combine(_inst.DataPath, name), $"<ClientFullSyncRequest><TenantId>{_tenant}</TenantId><Ids>" +
                string.Concat(ids.Select(id => $"<Id>{id}</Id>")) + "</Ids></ClientFullSyncRequest>");

        [Fact]
        public void HandledMessageGoesToProcessedUnknownTypeAndOtherTenantToFailed()
        {
            Guid alpha = Guid.NewGuid(), beta = Guid.NewGuid();
            _inst.Execute("INSERT INTO dbo.Aktenvorlagen_Namen (AVN_Id, AVN_Aktentyp) VALUES (1, 1)");
            _inst.Execute("INSERT INTO dbo.Person_v4 (Ps_Id, Ps_Nr, Ps_KurzName, dcGuidSDN) VALUES (10, 100, 'Alpha', @p0), (20, 200, 'Beta', @p1)", alpha.ToString(), beta.ToString());
            _inst.Execute("INSERT INTO dbo.Akten (Akt_Id, Ps_Id, AVN_Id) VALUES (1, 10, 1), (2, 20, 1)");
            Request("request.xml", alpha);
            Queue("1.zip", "ClientFullSyncRequest", "request.xml");
            Queue("2.zip", "Unbekannt", null);
            Queue("3.zip", "ClientFullSyncRequest", "request.xml", organizationId: Guid.NewGuid().ToString());
            File.WriteAllText(Path.Combine(Area, "Process", "0.zip"), "kein Zip");

            var output = Run();

            Assert.Equal(new[] { "FailedProcess/0.zip", "FailedProcess/2.zip", "FailedProcess/3.zip", "Processed/1.zip" }, AreaFiles());
            var sent = Directory.GetFiles(Path.Combine(_inst.DataPath, "Portal", "Ausgang"));
            Assert.Single(sent);
            var message = File.ReadAllText(sent[0]);
            Assert.Contains("\"MessageType\": \"ClientFullSyncCommand\"", message);
            Assert.Contains(alpha.ToString(), message);
            Assert.DoesNotContain(beta.ToString(), message);
            Assert.Contains("Verarbeitung des Nachrichtentyps 'Unbekannt' ist nicht implementiert", output);
            Assert.Contains("stimmt nicht mit der OrganizationId", output);
        }

        [Fact]
        public void FailedCpmSyncAndMoneyLaunderingRequestsAreDroppedOthersTriedAgain()
        {
            Request("request.xml");
            Queue("cpm.zip", null, null, "FailedProcess", "CpmSyncRequest");
            Queue("aml.zip", "AntiMoneyLaunderingDataForClientRequest", "request.xml", "FailedProcess");
            Queue("retry.zip", "ClientFullSyncRequest", "request.xml", "FailedProcess");

            Run();

            Assert.Equal(new[] { "Processed/retry.zip" }, AreaFiles());
        }
    }

    [Collection("InProcess")]
    public class MessageProcessorRulesTests
    {
        [Fact]
        public void RequestParserReadsTheTenantAndTheRequestedIds()
        {
            var file = Path.GetTempFileName();
            Guid[] ids = { Guid.NewGuid(), Guid.NewGuid() };
            string tenant = null;
            try
            {
                File.WriteAllText(file, $"<ClientFullSyncRequest><TenantId> T1 </TenantId><Clients><Id>{ids[0]}</Id><Id>{ids[1]}</Id></Clients></ClientFullSyncRequest>");
                Assert.Equal(ids, new RequestParser().ParseClientFullSyncRequest(file, ref tenant));
                Assert.Equal("T1", tenant);

                File.WriteAllText(file, "<EmployeeSyncRequest><TenantId>T2</TenantId></EmployeeSyncRequest>");
                Assert.Empty(new RequestParser().ParseEmployeeSyncRequest(file, ref tenant));
                Assert.Equal("T2", tenant);

                File.WriteAllText(file, "<Request><Id>keine-Guid</Id></Request>");
                Assert.Throws<FormatException>(() => new RequestParser().ParseAntiMoneyLaunderingRequest(file, out tenant));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void FullSyncTraceNamesEachSdnLogFileOnce()
        {
            var file = Path.GetTempFileName();
            const string e = "<E2ETraceEvent xmlns=\"http://schemas.microsoft.com/2004/06/E2ETraceEvent\"><System xmlns=\"http://schemas.microsoft.com/2004/06/windows/eventlog/system\"><EventID>0</EventID></System>";
            File.WriteAllText(file,
                e + @"<ApplicationData>SDNFile Logdatei: etc\Sync\protokolle\log\sdnsync_1_001.log</ApplicationData></E2ETraceEvent>" + "\r\n" +
                e + @"<ApplicationData>Logdatei: ohne\Kennung.log</ApplicationData></E2ETraceEvent>" + "\r\n" +
                e + @"<ApplicationData>SDNFile LogFile c:\x\sdnsync_2_001.log fertig</ApplicationData></E2ETraceEvent>" + "\r\n" +
                e + @"<ApplicationData>SDNFile Logdatei: etc\Sync\protokolle\log\sdnsync_1_001.log</ApplicationData></E2ETraceEvent>");
            try
            {
                var processor = new MessageProcessor(new Arguments(new[] { "tenantid=T" }));
                var result = typeof(MessageProcessor).GetMethod("GetSdnLogFilesForFullSyncFailedResponse", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(processor, new object[] { file, new FullSyncFailedResponseAction() });

                Assert.Equal(@"etc\Sync\protokolle\log\sdnsync_1_001.log|c:\x\sdnsync_2_001.log", result);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
