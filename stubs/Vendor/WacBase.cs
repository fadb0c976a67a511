// Stand-ins for the maker's libraries WAC.Data, WAC.Configuration, WAC.Applications.Global.Base,
// WAC.Runtime.InteropServices (COMWrapper with the global values) and the Sbs.Rewe sign-in.
using System;
using System.Data.SqlClient;
using Akte.Stubs;

namespace WAC.Data
{
    public interface IAkteDbBo
    {
        SqlConnection CreateSqlConnection();
        SqlCommand CreateSqlCommand(SqlConnection conn);
        SqlCommand CreateSqlCommand(string commandText, SqlConnection conn);
        int CommandTimeout { get; set; }
    }

    /// <summary>Opened connections to the database named by stubs.ini [Datenbank] ConnectionString.</summary>
    public class AkteDbBo : IAkteDbBo
    {
        public int CommandTimeout { get; set; } = 30;

        public SqlConnection CreateSqlConnection()
        {
            var conn = new SqlConnection(StubSettings.Get("Datenbank", "ConnectionString"));
            conn.Open();
            return conn;
        }

        public SqlCommand CreateSqlCommand(SqlConnection conn) => CreateSqlCommand(null, conn);

        public SqlCommand CreateSqlCommand(string commandText, SqlConnection conn)
            => new SqlCommand(commandText, conn) { CommandTimeout = CommandTimeout };
    }

    public static class ConnectionBuilder
    {
        public static string DataPath
        {
            get => StubSettings.DataPath;
            set => StubSettings.DataPath = value;
        }
    }
}

namespace WAC.Configuration
{
    /// <summary>The installation's configuration: stubs.ini, section and key as asked.</summary>
    public class Configuration
    {
        public string GetConfigValue(string section, string key) => StubSettings.Get(section, key);
    }

    /// <summary>The installed product: stubs.ini [Produkt] AkteProdukt.</summary>
    public static class AkteProdukt
    {
        public const string AKTE = "AKTE";
        public const string SBS = "SBS";
        public const string TSENIT = "TSENIT";
        public static string InstalledProdukt => StubSettings.Get("Produkt", "AkteProdukt", AKTE).ToUpperInvariant();
    }
}

namespace WAC.Applications.Global.Base
{
    public static class Functions
    {
        /// <summary>The business layer's thread-local context for a data folder.</summary>
        public static IDisposable GetTL(string dataPath)
        {
            StubSettings.DataPath = dataPath;
            return new Context();
        }

        private class Context : IDisposable { public void Dispose() { } }
    }

    public static class UserDataStore
    {
        public static string CurrentUserPassword { get; set; }
    }
}

namespace WAC.Runtime.InteropServices
{
    /// <summary>Late-bound COM object by ProgID; knows WACyGlobalValues.CGlobalValues, whose global values
    /// come from stubs.ini [GlobalValues] (off by default).</summary>
    public class COMWrapper : IDisposable
    {
        private readonly string _progId;

        public COMWrapper(string progId) { _progId = progId; }

        public object PropertyGet(string name, object[] args)
        {
            if (_progId == "WACyGlobalValues.CGlobalValues" && name == "WAC_pvGlobalValue")
                return StubSettings.GetBool("GlobalValues", Convert.ToString(args[0]));
            throw new NotSupportedException(_progId + "." + name);
        }

        public void Dispose() { }
    }
}

namespace Sbs.Rewe.Utils
{
    public enum SetupType { Akte, Rewe }

    public static class ReweApplicationSettings
    {
        /// <summary>stubs.ini [Produkt] SetupType (Akte or Rewe).</summary>
        public static SetupType GetSetupType()
            => (SetupType)Enum.Parse(typeof(SetupType), StubSettings.Get("Produkt", "SetupType", "Akte"), true);
    }
}

namespace Sbs.Rewe.Sys.Login.Common { internal static class Imported { } }

namespace Sbs.Rewe.Sys.Login
{
    public enum LoginType { Rewe }

    public static class LoginFactory
    {
        public static Login Create(LoginType type) => new Login();
    }

    /// <summary>Checks a user's password against the stored one: SYS_Passwort.Passwort holds the hex RC4 (stubs.ini
    /// [Crypt] Key) of Person_v4.Ps_KurzName followed by the password.</summary>
    public class Login
    {
        public string CheckUserPasswordMeldung { get; private set; } = "";

        public bool CheckUserPassword(int idMitarbeiter, string password)
        {
            CheckUserPasswordMeldung = "";
            using (var conn = new WAC.Data.AkteDbBo().CreateSqlConnection())
            using (var cmd = new SqlCommand("SELECT sp.Passwort, ps.Ps_KurzName FROM SYS_Passwort sp INNER JOIN Person_v4 ps ON sp.Ps_Id = ps.Ps_Id WHERE sp.Ps_Id = @id", conn))
            {
                cmd.Parameters.AddWithValue("@id", idMitarbeiter);
                using (var reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        CheckUserPasswordMeldung = $"Der Benutzer mit der Id {idMitarbeiter} ist nicht bekannt oder hat kein Kennwort.";
                        return false;
                    }
                    bool encrypt = false;
                    var stored = new Interop.srvBS.BSCryptClass().gsCryptStringRC4Key(5, reader.GetString(0), ref encrypt);
                    if (stored != reader.GetString(1) + password)
                    {
                        CheckUserPasswordMeldung = "Das Kennwort ist nicht korrekt.";
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
