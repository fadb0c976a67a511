using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Akte.ServerProcesses.Separate.Helper
{
    /// <summary> 
    /// Create a Class Instance with the Path to the Ini File specified: 
    /// IníFile(«Path to File») 
    /// The Write Entry inserts a key with a value into a group beneath. 
    /// If the key, group or the ini file dont't exist 
    /// they would be created. 
    /// The GetString reads a Value from the Key and Group specified. 
    /// </summary> 
    public class IniFile
    {
        // Declare all the functions to interact with windows 
        // Ini-File: 
        [DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileString")]
        private static extern int GetPrivateProfileString(string applicationName, string keyName, string defaultValue, StringBuilder returnedString, int size, string fileName);

        [DllImport("KERNEL32.DLL", EntryPoint = "WritePrivateProfileString")]
        private static extern bool WritePrivateProfileString(string applicationName, string keyName, string value, string fileName);

        [DllImport("KERNEL32.DLL", EntryPoint = "GetWindowsDirectory")]
        private static extern int GetWindowsDirectory(StringBuilder returnedString, int size);

        // The file name and path of the ini file: 
        private readonly string _iniFile;

        /// <summary>
        /// Class Constructor with the path to the ini file specified
        /// </summary>
        /// <param name="fileName"></param>
        public IniFile(string fileName)
        {
            // The path is used as given; a relative name is resolved by the Windows profile
            // functions, not by the current directory of this process.
            _iniFile = fileName;
        }

        /// <summary>
        /// Class Constructor with the path to the ini file specified
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="inWindowsDir">The file lies in the windows directory</param>
        public IniFile(string fileName, bool inWindowsDir)
        {
            if (inWindowsDir)
            {
                // GetWindowsDirectory fills the buffer up to its capacity; the path it returns is
                // combined with the given file name, so a bare name resolves inside the Windows
                // directory.
                StringBuilder returnedString = new StringBuilder(100000);
                GetWindowsDirectory(returnedString, returnedString.Capacity);
                _iniFile = Path.Combine(returnedString.ToString(), fileName);
            }
            else
            {
                _iniFile = fileName;
            }

        }

        /// <summary> 
        /// Get the Path to the ini File 
        /// </summary> 
        /// <returns>String: Name of the ini File</returns> 
        public string GetFileName()
        {
            return _iniFile;
        }

        /// <summary> 
        /// Reads a String Value 
        ///  from the indicated Group and Key. 
        /// </summary> 
        ///  
        /// <param name="section">The Group or Section the value is stored in</param> 
        /// <param name="key">The Key the Value is stored in</param> 
        /// <param name="defaultValue">Der Ruckgabewert falls die Gruppe nicht exisitiert</param> 
        /// <returns>String: The value previously stored. 
        /// If the group or key don't exist the defaultValue is returned 
        /// </returns> 
        public string GetString(string section, string key, string defaultValue)
        {
            // The returned text is the stored value, or defaultValue when the section or key is
            // absent.
            return GetProfileEntry(section, key, defaultValue);
        }

        /// <summary> 
        /// Reads an String Value 
        /// from the indicated Group and Key. 
        /// </summary> 
        ///  
        /// <param name="section">The Group or Section the value is stored in</param> 
        /// <param name="key">The Key the Value is stored in</param> 
        /// <returns>The value previously stored. 
        /// If the group or key don't exist null is returned 
        /// </returns> 
        public string GetString(string section, string key)
        {
            // This marker is passed as the default so a missing key can be told apart from a
            // stored empty value; only when the marker comes back unchanged is null returned.
            var value = GetProfileEntry(section, key, "|xxx||xxx||xxx||xxx|");
            return (value == "|xxx||xxx||xxx||xxx|") ? null : value;
        }

        /// <summary>
        /// Shared reader for both GetString overloads; the return value of the native call is
        /// ignored, only the buffer contents are returned.
        /// </summary>
        private string GetProfileEntry(string section, string key, string defaultValue)
        {
            // GetPrivateProfileString truncates values longer than the buffer, so entries beyond
            // this capacity are cut short rather than failing.
            var ret = new StringBuilder(100000);
            GetPrivateProfileString(section, key, defaultValue, ret, ret.Capacity, _iniFile);
            return ret.ToString();
        }

        /// <summary> 
        /// Write Data to the INI-File 
        /// </summary> 
        ///  
        /// <param name="section">Section to write the Key in</param> 
        /// <param name="key">The Key Value</param> 
        /// <param name="value">Any String that should be written to the Key</param> 
        public bool WriteString(string section, string key, string value)
        {
            // Section name
            // Key Name
            // Value Name
            // File Name 
            return WritePrivateProfileString(section, key, value, _iniFile);
        }
    }
}
