/*
 * Holds process-wide state: paths derived from the install location, a trace source and logging
 * helpers. Every log call goes to the trace source, and when a WriteLog.txt marker is found it is
 * also appended to a timestamped file. RConnectPrepare must run before any of the paths are read.
 * It also moves the marker check to the log directory and registers an assembly-resolve handler
 * that RConnectCleanup removes.
 */
using Dorrinex.Diagnostics;
using Akte.ServerProcesses.Separate.Helper;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Akte.Business.RConnect.Processor;

class Static
{
    internal static bool _writeLog;
    internal static string DataPath { get; private set; }

    internal static string LmqPath { get; private set; }
    internal static string LogPath { get; private set; }

    internal static string WacIni { get; private set; }
    internal static Dorrinex.Diagnostics.TraceSource Trace;

    internal static string LogFile { get; set; }

    static Static()
    {
        Trace = new Dorrinex.Diagnostics.TraceSource(Assembly.GetExecutingAssembly().GetName().Name);
        // Until RConnectPrepare runs, the marker is looked for in the temp directory.
        _writeLog = File.Exists(Path.Combine(Path.GetTempPath(), "WriteLog.txt"));
    }

    #region Methoden

    #region Trace / Log
    internal static void Protokolliere(string text)
    {
        Protokolliere(TraceEventType.Information, 0, text);
    }

    internal static void Protokolliere(TraceEventType traceEventType, Exception ex)
    {
        Protokolliere(traceEventType, ex.HResult, ex.Message);
    }
    internal static void Protokolliere(TraceEventType traceEventType, string text)
    {
        int id = 0;
        // Error and Critical entries get id 9000000; every other type gets 0.
        if (traceEventType == TraceEventType.Error) id = 9000000;
        if (traceEventType == TraceEventType.Critical) id = 9000000;
        Protokolliere(traceEventType, id, text);
    }
    internal static void Protokolliere(TraceEventType traceEventType, int id, string text)
    {
        try
        {
            Trace.TraceEvent(traceEventType, id, text);
            // The trace event is always written; the file is written only when the marker was
            // found.
            if (!_writeLog) return;
            var sPath = LogPath;
            // LogPath is null before RConnectPrepare, so Directory.Exists returns false and the
            // temp directory is used.
            if (!Directory.Exists(sPath)) sPath = Path.GetTempPath();

            // The file name is fixed on the first write, so later entries go to the same file even
            // after LogPath changes.
            if (string.IsNullOrEmpty(LogFile))
                LogFile = Path.Combine(sPath, $"10itBL0_FO_{DateTime.Now:yyyyMMdd-HHmmss}.log");
            // The timestamp and text form one line, e.g. "05.03.2024 14:02:11 Start ...", since
            // AppendAllLines adds the newline.
            File.AppendAllText(LogFile, $"{DateTime.Now:dd.MM.yyyy HH:mm:ss} ");
            File.AppendAllLines(LogFile, new List<string>() { text });
            // For errors, the stack of the logging call is appended after the message.
            if (traceEventType == TraceEventType.Error || traceEventType == TraceEventType.Critical)
                File.AppendAllLines(LogFile, new List<string>() { Environment.StackTrace });
        }
        catch { }
    }
    #endregion

    internal static T DeserializeHeader<T>(string fileName) where T : class
    {
        return Dorrinex.ServiceFoundation.IO.FileHelper.DeserializeDataContract<T>(fileName);
    }

    internal static void RConnectPrepare()
    {

        // The data directory is the parent of the executable's directory.
        DataPath = DetectDatapathByExecutingAssembly();

        // The COM object is used only to read WacIni and is released at once.
        dynamic bsTools = new Interop.srvBS.BSToolsClass();
        WacIni = bsTools.psWacIni;
        if (Marshal.IsComObject(bsTools)) Marshal.FinalReleaseComObject(bsTools);

        // 'Daten.ini' lesen
        string dateinameDatenIni = Path.Combine(DataPath, "DATEN.ini");

        IniFile iniFileDaten = new IniFile(dateinameDatenIni);

        // The IniFile is created before this check; a missing file throws here.
        if (!File.Exists(dateinameDatenIni)) throw new FileNotFoundException("Die Datei " + dateinameDatenIni + " wurde nicht gefunden.");

        string relativ_NGDaten = iniFileDaten.GetString("RELATIV", "NGDaten");

        if (relativ_NGDaten == null)
            throw new ApplicationException("Der Eintrag NGDaten wurde in der " + dateinameDatenIni + " nicht gefunden.");

        // With DataPath "D:\Akte" and NGDaten "NG", LmqPath becomes "D:\Akte\NG\LMQ".
        LmqPath = Path.Combine(DataPath, relativ_NGDaten, "LMQ");

        LogPath = Path.Combine(DataPath, "PROTOKOLLE", "Logs");
        // Overwrites the temp-directory decision made in the static constructor.
        _writeLog = File.Exists(Path.Combine(LogPath, "WriteLog.txt"));

        Akte.ServerProcesses.Separate.Helper.Static.Logger = new RconnectProcessorLogger();

        // Each call adds one handler registration, and RConnectCleanup removes one.
        AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(Akte.ServerProcesses.Separate.Helper.Static.CurrentDomain_AssemblyResolve);
    }

    internal static void RConnectCleanup()
    {
        AppDomain.CurrentDomain.AssemblyResolve -= Akte.ServerProcesses.Separate.Helper.Static.CurrentDomain_AssemblyResolve;
    }

    internal static string DetectDatapathByExecutingAssembly()
    {
        // Requires daten.ini in the parent directory and tomain.ini next to the executable;
        // otherwise it throws FileNotFoundException.
        DirectoryInfo assemblyDirectory = new FileInfo(Assembly.GetExecutingAssembly().Location).Directory;
        string datenverzeichnis = assemblyDirectory.Parent.FullName;
        if (!File.Exists(Path.Combine(assemblyDirectory.Parent.FullName, "daten.ini"))) throw new FileNotFoundException("daten.ini");
        if (!File.Exists(Path.Combine(assemblyDirectory.FullName, "tomain.ini"))) throw new FileNotFoundException("tomain.ini");
        return datenverzeichnis;
    }
    #endregion
}
