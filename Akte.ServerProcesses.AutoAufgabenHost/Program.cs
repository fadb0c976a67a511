/*
 * Waits while a debug marker file exists, then takes the parent process ID from the first
 * argument, runs BoAbstract.Process and closes all children afterwards. Without a numeric first
 * argument nothing runs.
 */
using System;

[assembly: log4net.Config.XmlConfigurator(Watch = true)]

namespace Akte.ServerProcesses.AutoAufgabenHost
{
 class Program
 {
  internal static BoAbstract _bo = null;

  static void Main(string[] args)
  {
   try
			{
    // Debug-Modus: solange die Datei existiert, wird gewartet
    string file = @"c:\Temp\_AbstractProcess.txt";
    if (System.IO.File.Exists(file))
					{
     Static.Log.Info($"Die Debug-Datei '{file}' ist vorhanden. Das Programm verbleibt solange in der While-Schleife, bis die Datei nicht mehr existiert.");
     while (System.IO.File.Exists(file))
						{
      System.Threading.Thread.Sleep(1000);
						}
					}

    // args[0] is the parent process ID; Process runs only as long as that process lives, and each
    // child receives it too.
    if (args != null && args.Length > 0 && int.TryParse(args[0], out int num))
    {
     Static.ProcessId = num;

     _bo = new BoAbstract(args, Static.Log);
     Static.Log.Info("Start AbstractProcess");
     Static.Log.Debug("Parameter: " + String.Join(", ", args));
     Static.Log.Info("gültige parentId");

     Static.Log.Debug("vor Process");
     try
     {
      _bo.Process();
      Static.Log.Debug("nach Process");
     }
     finally
     {
      // Also after an error, so the started children do not outlive the host.
      _bo?.CloseSubProcesses();
      _bo.Dispose();
     }
    }
   }
   catch (System.Exception exception)
			{
    Static.Log.Error(exception);
			}
  }
 }
}
