using System;
using System.IO;
using Akte.ServerProcesses.Separate.Helper;
using Xunit;

namespace Akte.Tests
{
    public class ProcessParamTests
    {
        [Fact]
        public void MissingOrNonNumericParentIdThrows()
        {
            Assert.Throws<ArgumentException>(() => new ProcessParam(new string[0]));
            Assert.Throws<ArgumentException>(() => new ProcessParam(new[] { "abc", "MitarbeiterId=1" }));
        }

        [Fact]
        public void NamesAreMatchedWithoutCaseAndTheLastMandantListWins()
        {
            var p = new ProcessParam(new[] { "42", "MITARBEITERID=7", "mandant=1,2", "Mandant=3,x,5", "crypted=AB", "IsAspMandant=true" });

            Assert.Equal(42, p.ProcessId);
            Assert.Equal(7, p.MitarbeiterId);
            Assert.Equal(new[] { 3, 5 }, p.MandantIds);
            Assert.Equal("AB", p.Crypted);
            Assert.True(p.IsAspMandant);
        }

        [Fact]
        public void UnparsableValueKeepsItsDefault()
        {
            var p = new ProcessParam(new[] { "1", "MitarbeiterId=7", "MitarbeiterId=x", "IsAspMandant=ja" });

            Assert.Equal(7, p.MitarbeiterId);
            Assert.False(p.IsAspMandant);
        }
    }

    public class IniFileTests
    {
        [Fact]
        public void MissingKeyGivesNullOrTheDefaultAndAWrittenValueReadsBack()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
            File.WriteAllText(file, "[RELATIV]\r\nNGDaten = NG\r\n");
            try
            {
                var ini = new IniFile(file);
                Assert.Equal("NG", ini.GetString("relativ", "ngdaten"));
                Assert.Null(ini.GetString("RELATIV", "Fehlt"));
                Assert.Equal("vorgabe", ini.GetString("RELATIV", "Fehlt", "vorgabe"));

                Assert.True(ini.WriteString("RELATIV", "Fehlt", "neu"));
                Assert.True(ini.WriteString("ANDERE", "Wert", "1"));
                Assert.Equal("neu", ini.GetString("RELATIV", "Fehlt"));
                Assert.Equal("1", ini.GetString("ANDERE", "Wert"));
                Assert.Equal("NG", ini.GetString("RELATIV", "NGDaten"));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
