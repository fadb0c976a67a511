// Stand-in support: the settings of all stand-ins, read from <DataPath>/stubs.ini (section/key=value),
// and a plain ini-file reader/writer for the stand-ins that read ini files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace Akte.Stubs
{
    public static class StubSettings
    {
        private static string _dataPath;

        /// <summary>The data folder: set by the program (DATAPATH=, ConnectionBuilder.DataPath), else the
        /// nearest folder above this assembly that holds daten.ini.</summary>
        public static string DataPath
        {
            get
            {
                if (_dataPath != null) return _dataPath;
                var dir = new FileInfo(Assembly.GetExecutingAssembly().Location).Directory;
                while (dir != null && !File.Exists(Path.Combine(dir.FullName, "daten.ini")))
                    dir = dir.Parent;
                return _dataPath = dir?.FullName ?? AppDomain.CurrentDomain.BaseDirectory;
            }
            set { if (!string.IsNullOrEmpty(value)) _dataPath = value; }
        }

        public static string FileName => Path.Combine(DataPath, "stubs.ini");

        public static string Get(string section, string key, string defaultValue = null)
            => Ini.Read(FileName, section, key) ?? defaultValue;

        public static bool GetBool(string section, string key)
        {
            var v = Get(section, key, "0").Trim();
            return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase) || v == "-1";
        }

        /// <summary>A folder under the data folder, created on demand.</summary>
        public static string Folder(string key, string defaultRelative)
        {
            var path = Path.Combine(DataPath, Get("Portal", key, defaultRelative));
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public static class Ini
    {
        public static string Read(string file, string section, string key)
        {
            if (!File.Exists(file)) return null;
            string current = null;
            foreach (var raw in File.ReadAllLines(file, Encoding.Default))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) { current = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0 && !line.StartsWith(";") && string.Equals(current, section, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(eq + 1).Trim();
            }
            return null;
        }

        public static void Write(string file, string section, string key, string value)
        {
            var lines = new List<string>(File.Exists(file) ? File.ReadAllLines(file, Encoding.Default) : new string[0]);
            int sectionLine = lines.FindIndex(l => string.Equals(l.Trim(), "[" + section + "]", StringComparison.OrdinalIgnoreCase));
            if (sectionLine < 0) { lines.Add("[" + section + "]"); lines.Add(key + "=" + value); }
            else
            {
                int i = sectionLine + 1;
                for (; i < lines.Count && !lines[i].Trim().StartsWith("["); i++)
                {
                    int eq = lines[i].IndexOf('=');
                    if (eq > 0 && string.Equals(lines[i].Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    { lines[i] = key + "=" + value; File.WriteAllLines(file, lines, Encoding.Default); return; }
                }
                lines.Insert(i, key + "=" + value);
            }
            File.WriteAllLines(file, lines, Encoding.Default);
        }
    }
}
