/*
 * Entry point that checks the arguments, resolves the data and queue paths, then runs the message
 * processor while holding the tenant's file lock. It returns without processing when the action is
 * not msgprocess, the tenant id is empty, or either path is missing. Exceptions are logged rather
 * than propagated. The finally block removes the assembly-resolve handler whenever the try block
 * is left.
 */
using Akte.ServerProcesses.Separate.Helper;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Akte.Business.RConnect.Processor;

class Program
{
    [Switch("globalSwitch", typeof(SourceSwitch))]
    static void Main(string[] args)
    {
        // Spins while the marker file exists and no debugger is attached, so a debugger can be
        // attached before any work starts; attaching or deleting the file ends the loop.
        do { } while (File.Exists(@"c:\Temp\_Akte.Business.RConnect.Processor.txt") && !Debugger.IsAttached);

        try
        {
            Static.Protokolliere("Start " + Assembly.GetExecutingAssembly().FullName);

            // Parameter prüfen
            Arguments arguments = new Arguments(args);
            if (!arguments.MessageProcessor)
            {
                Static.Protokolliere("unbekannte Parameter " + arguments.ParameterString);
                return;
            }

            if (String.IsNullOrEmpty(arguments.OrganizationId))
            {
                Static.Protokolliere("Die OrganizationId fehlt.");
                return;
            }

            Static.Protokolliere("Start " + Assembly.GetExecutingAssembly().FullName);
            Static.Protokolliere("organizationId = '" + arguments.OrganizationId + "'");
            Static.Protokolliere("psId = '" + arguments.PsId + "'");

            FileOperations fileOperations = new FileOperations(arguments.OrganizationId);

            // Must run before the path checks, because it sets DataPath and LmqPath, installs the
            // helper logger and can throw when the ini files are missing.
            Static.RConnectPrepare();
            Static.Protokolliere(TraceEventType.Information, "RConnectPrepare: DataPath = '" + Static.DataPath + "'");

            #region Start

            if (!Directory.Exists(Static.LmqPath))
            {
                Static.Protokolliere(TraceEventType.Error, $"Problem mit der Daten.ini: Der Pfad {Static.LmqPath} existiert nicht.");
                return;
            }

            if (!Directory.Exists(Static.DataPath))
            {
                Static.Protokolliere(TraceEventType.Error, $"Problem mit der Daten.ini: Der Pfad {Static.DataPath} existiert nicht.");
                return;
            }

            // The lock is taken before the processor is constructed and released only after it has
            // been disposed.
            fileOperations.Lock();
            using (MessageProcessor bo = new MessageProcessor(arguments))
            {
                bo.DoAll();
            }
            fileOperations.Unlock();
            #endregion

        }
        catch (Exception ex)
        {
            // Logs the exception's HResult as the event id together with its Message.
            Static.Protokolliere(TraceEventType.Error, ex);
        }
        finally
        {
            Static.RConnectCleanup();

            Static.Protokolliere("Die Nachrichtenverarbeitung wurde beendet.");

        }


    }
}
