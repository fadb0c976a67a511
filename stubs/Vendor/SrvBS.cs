// Stand-in for the COM server srvBS (BSToolsClass, BSCryptClass) of the maker's Windows installation.
using System;
using System.IO;
using System.Text;
using Akte.Stubs;

namespace Interop.srvBS
{
    /// <summary>The ini tools: DATAPATH=/KURZNAME= set the context, any other call reads an ini value.</summary>
    public class BSToolsClass
    {
        private string _kurzname = "";

        /// <summary>The WAC ini of the data folder (WAC.ini); a user's own &lt;KURZNAME&gt;.ini beside it wins.</summary>
        public string psWacIni
        {
            get
            {
                var user = Path.Combine(StubSettings.DataPath, _kurzname + ".ini");
                return _kurzname != "" && File.Exists(user) ? user : Path.Combine(StubSettings.DataPath, "WAC.ini");
            }
        }

        public string BS_gsLeseIniDatei(string fileOrSetting, string section, string key)
        {
            if (section == "" && key == "" && fileOrSetting.StartsWith("DATAPATH=", StringComparison.OrdinalIgnoreCase))
            {
                StubSettings.DataPath = fileOrSetting.Substring(9);
                return "";
            }
            if (section == "" && key == "" && fileOrSetting.StartsWith("KURZNAME=", StringComparison.OrdinalIgnoreCase))
            {
                _kurzname = fileOrSetting.Substring(9);
                return "";
            }
            return Ini.Read(fileOrSetting, section, key) ?? "";
        }
    }

    /// <summary>Crypt functions: a real RC4 with the key it is given.</summary>
    public class BSCryptClass
    {
        /// <summary>RC4 with the installation's key (stubs.ini [Crypt] Key); the text is hex when decrypting.</summary>
        public string gsCryptStringRC4Key(int method, string text, ref bool encrypt)
            => gsCryptStringRC4Hex(text, StubSettings.Get("Crypt", "Key", "AKTE"), ref encrypt);

        /// <summary>RC4 with the given key; the cipher text is hex.</summary>
        public string gsCryptStringRC4Hex(string text, string key, ref bool encrypt)
        {
            var enc = Encoding.GetEncoding(1252);
            if (encrypt)
            {
                var sb = new StringBuilder();
                foreach (var b in Rc4(enc.GetBytes(text), enc.GetBytes(key))) sb.Append(b.ToString("X2"));
                return sb.ToString();
            }
            var data = new byte[text.Length / 2];
            for (int i = 0; i < data.Length; i++) data[i] = Convert.ToByte(text.Substring(2 * i, 2), 16);
            return enc.GetString(Rc4(data, enc.GetBytes(key)));
        }

        /// <summary>
        /// Encrypts the file in place: its bytes are replaced by their RC4 cipher with the installation's key
        /// (stubs.ini [Crypt] Key); the path stays the same. The client (psId) does not enter the stand-in's key.
        /// </summary>
        public void EncryptPDFFile(ref string filePath, int psId)
        {
            var key = Encoding.GetEncoding(1252).GetBytes(StubSettings.Get("Crypt", "Key", "AKTE"));
            File.WriteAllBytes(filePath, Rc4(File.ReadAllBytes(filePath), key));
        }

        public static byte[] Rc4(byte[] data, byte[] key)
        {
            var s = new byte[256];
            for (int i = 0; i < 256; i++) s[i] = (byte)i;
            for (int i = 0, j = 0; i < 256; i++)
            {
                j = (j + s[i] + key[i % key.Length]) & 255;
                var t = s[i]; s[i] = s[j]; s[j] = t;
            }
            var result = new byte[data.Length];
            for (int n = 0, i = 0, j = 0; n < data.Length; n++)
            {
                i = (i + 1) & 255; j = (j + s[i]) & 255;
                var t = s[i]; s[i] = s[j]; s[j] = t;
                result[n] = (byte)(data[n] ^ s[(s[i] + s[j]) & 255]);
            }
            return result;
        }
    }
}
