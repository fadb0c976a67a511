using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

[assembly: log4net.Config.XmlConfigurator(Watch = true)]

namespace Akte.ServerProcesses.Separate.GalreVik
{
    internal class Program
	{
		private static void Main(string[] args)
		{
			// Id des aufrufenden AutoAufgabe-Satzes ermitteln (bei Entwicklung kann es ggf. nicht ermittelt werden; dann ist der Wert 0)
			SetIdAutoAufgabe(args);

			System.Version version = Assembly.GetExecutingAssembly().GetName().Version;
			string dateiVersionText = String.Format("{0}.{1}.{2}.{3:0000}", version.Major, version.Minor, version.Build, version.MinorRevision);

			Static.Log?.Info("--------------------- Start der Aufgabe \"Synchronisation von Benutzerrechten mit DORRINEX Online\" (" + dateiVersionText + ") ---------------------");

			// Lesen einer Debug-Datei, um beim Debugging innerhalb eines aufgerufenen Programms bequem an den Debugpoint gehen zu können (dann kann die Datei gelöscht werden)
			// in der While-Schleife im 1-sec-Takt die Datei lesen, solange das Debugging innerhalb des Programms nicht aktiv ist und die Datei vorhanden ist
			// das "Verbleiben in der Schleife" kann durch Löschen der Debug-Datei beendet werden
			string fileName = @"c:\temp\_GalreVik.txt";

			if (File.Exists(fileName))
				Static.Log.Info("Die Debug-Datei '" + fileName + "' ist vorhanden. Das Programm verbleibt solange in der While-Schleife, bis die Datei nicht mehr existiert.");

			// Waits only while the file exists and no debugger is attached, so deleting the file
			// or attaching ends the loop.
			while (File.Exists(fileName) && !Debugger.IsAttached)
				Thread.Sleep(1000);

			// ---------------------------------------------------------------------------------
			BoGalreVik bo = new BoGalreVik(args);
			try
			{
				Process process = Process.GetCurrentProcess();
				
				Static.Log?.Info("ProcessName=" + process.ProcessName + " und Startargumente=" + String.Join(";", args));
				Static.Log?.Info("Initialisierung RConnect: bo.ConnectToLibrary()");

				if (!bo.ConnectToLibrary())
				{
					Static.Log?.Error("ConnectToLibrary failed. RConnect konnte nicht initialisiert werden.");
					return;
				}

				Static.Log?.Info(String.Format("{0}.Process() wird gestartet.", bo));
				bo.Process();
			}
			catch (Exception ex)
			{
				Static.Log?.Error(ex);
			}
			finally
			{
				// Disposal runs on the early return after a failed connect as well as after an
				// exception.
				bo?.Dispose();
			}
		}

		private static void SetIdAutoAufgabe(string[] args)
		{
			// Takes the first argument containing "AutoAufgabeId"; with no match
			// Static.AutoAufgabeId keeps its prior value.
			string s = args.FirstOrDefault(x => x.Contains("AutoAufgabeId"));

			if (String.IsNullOrEmpty(s))
				return;

			// With no "=" IndexOf gives -1, so the whole argument is parsed and TryParse fails,
			// leaving the id unset.
			s = s.Substring(s.IndexOf("=") + 1);

			int autoAufgabeId;

			if (Int32.TryParse(s, out autoAufgabeId))
				Static.AutoAufgabeId = autoAufgabeId;
		}
	}
}
