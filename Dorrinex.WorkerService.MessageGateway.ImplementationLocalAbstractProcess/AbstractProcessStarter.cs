/*
 * A MEF-exported Windows service plugin that asks a WCF endpoint for client configurations when it
 * starts. If at least one configuration has a supported client type, it launches a single helper
 * executable from the scheduler directory as a child process. OnStart reads the configurations and
 * then calls StartProcessForTargetSystem, which builds the start info, passes the service's own
 * process id as the argument and hooks the Exited handler. When the tracked child exits,
 * ProcessExited counts the failure under a lock, drops the process and starts a new one, until the
 * counter reaches PROCESS_FAILED_START. The state shared by these methods is _process and
 * _failedProcessCounter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;

using Dorrinex.ServiceFoundation.IO;
using Dorrinex.ServiceSupport.MessageGateway;
using Dorrinex.WorkerService.Contract;

// ReSharper disable once CheckNamespace
namespace Dorrinex.WorkerService.MessageGateway.ImplementationLocalAbstractProcess
{
	using Dorrinex.ServiceFoundation.LegacyApplicationHelper;
	using Dorrinex.Service.MessageGateway.Contract;

	/// <summary>
	/// Starts a process which does some kind of work.
	/// Restarts it when it fails until PROCESS_FAILED_START failed starts are reached
	/// </summary>
	[Export(typeof(IWindowsServicePlugin))]
	[ExportMetadata("Order", 50)]
	internal class AbstractProcessStarter : IWindowsServicePlugin
	{
		private const string TITLE = "Abstract Process";
		/// <summary>
		/// File name of the child executable, joined to ConfigValues.SchedulerPath when the start
		/// path is built.
		/// </summary>
		private const string PROCESS_NAME = "Akte.ServerProcesses.AutoAufgabenHost.exe";
		/// <summary>
		/// Limit for _failedProcessCounter; once the counter equals this value,
		/// StartProcessForTargetSystem refuses any further start.
		/// </summary>
		private const int PROCESS_FAILED_START = 5;

		[Import("QueueThreadStarter.Statistics")]
		// ReSharper disable once MemberCanBeProtected.Global Is used by MEF to inject the Statistics instance
		// ReSharper disable once AutoPropertyCanBeMadeGetOnly.Global possible changes at runtime
		public EventStatistics Statistics { get; set; }

		/// <summary>
		/// The null! initializer only silences nullable warnings, so MEF must inject the logger
		/// before OnStart runs, since every path logs through it.
		/// </summary>
		[Import(typeof(ILogger<MessageGatewayLogEntry>))]
		public ILogger<MessageGatewayLogEntry> Logger { get; set; } = null!;

		/// <summary>
		/// Triggered when the plugin is stopped.
		/// </summary>
		public event EventHandler<EventArgs>? Stop;

		/// <summary>
		/// Starts the Process of some kind of work.
		/// </summary>
		public void OnStart (string[] args)
		{
			Static.Trace.TraceEvent (TraceEventType.Information, 0, GetType ().Name + "." + MethodBase.GetCurrentMethod ()!.Name + ": Start");

			Logger.LogInfo(MessageGatewayLogEntryFactory.CreateEntry ("", TITLE, "", "Starten der Verarbeitungsprozesse"));

			// This is a blocking WCF call; any failure in it is logged inside
			// GetClientConfigurations and rethrown out of OnStart before the try block below is
			// reached.
			var configs = GetClientConfigurations ();
			Static.Trace.TraceEvent (TraceEventType.Information, 0, string.Format ("{0}.{1}: {2} Process Configuration(s)", GetType ().Name, MethodBase.GetCurrentMethod ()!.Name, configs.Count));
			// Only the client types "Tsenit", "Csplus" and "SBSReweneo" need the child process,
			// and the comparison is exact and case-sensitive. The query is lazy and is enumerated
			// by Count() below.
			var supportedConfigs = configs.Where (x => x.ClientType == "Tsenit" || x.ClientType == "Csplus" || x.ClientType == "SBSReweneo");

			// Returns without starting anything when no configuration matches, including when the
			// list is empty; the message then shows the first configuration's type, or nothing if
			// there is none. Example: types "Foo" and "Csplus" pass, while a single "Foo" stops
			// here.
			if (supportedConfigs != null && supportedConfigs.Count () <= 0)
			{
				Static.Trace.TraceEvent (TraceEventType.Information, 0, GetType ().Name + "." + MethodBase.GetCurrentMethod ()!.Name + ": Der ClientType '" + configs.FirstOrDefault()?.ClientType + "' unterstützt keine automatischen Aufgaben. (nur: tse:nit/cs:plus/DORRINEX SBS Rewe). Die Information spielt nur in den Umfeldern eine wichtige Rolle, bei denen die serverseitigen „Automatischen Aufgaben“ gestartet werden sollen.");
				Logger.LogInfo (MessageGatewayLogEntryFactory.CreateEntry ("", TITLE, "", "Der ClientType '" + configs.FirstOrDefault()?.ClientType + "' unterstützt keine automatischen Aufgaben. (nur: tse:nit/cs:plus/DORRINEX SBS Rewe) Die Information spielt nur in den Umfeldern eine wichtige Rolle, bei denen die serverseitigen „Automatischen Aufgaben“ gestartet werden sollen."));
				return;
			}

			// Start errors are traced, logged and rethrown, so the host sees OnStart fail.
			try
			{
				StartProcessForTargetSystem();
			}
			catch (Exception e)
			{
				Static.Trace.TraceEvent (TraceEventType.Error, 0, e.ToString ());
				Logger.LogError (MessageGatewayLogEntryFactory.CreateEntry ("", TITLE, "", string.Format ("Fehler beim Starten der Verarbeitungsprozesse, Fehler={0}", e.ToString ())));
				throw;
			}

			Static.Trace.TraceEvent (TraceEventType.Information, 0, GetType ().Name + "." + MethodBase.GetCurrentMethod ()!.Name + ": End");

			Logger.LogInfo(MessageGatewayLogEntryFactory.CreateEntry ("", TITLE, "", "Starten der Verarbeitungsprozesse --> erledigt"));
		}

		/// <summary>
		/// Triggers the Stop Event.
		/// </summary>
		public void OnStop ()
		{
			// Only raises Stop to its subscribers; the child process is not touched here.
			Stop?.Invoke (this, new EventArgs ());
		}

		/// <summary>
		/// Handler for Process.Exited, which can run on a thread other than OnStart's, so the
		/// shared fields are only changed under _lock.
		/// </summary>
		private void ProcessExited (object? sender, EventArgs e)
		{
			if (sender is Process process)
			{
				
				Static.Trace.TraceEvent (TraceEventType.Information, 0, GetType().Name + " --> Start");
				lock (_lock) {
					Static.Trace.TraceEvent (TraceEventType.Information, 0, GetType().Name + " --> Enter Critical Section");
					// restart the child-process if it failed
					if (_process == process)
					{
						// Reached only when the exited process is still the tracked one; exits of
						// any other Process object fall through and do nothing.
						Logger.LogFatal(MessageGatewayLogEntryFactory.CreateEntry ("", TITLE, "", string.Format ("Verarbeitungsprozesses Pid={0} wurde außerplanmäßig beendet (ExitCode {1})", process.Id, process.ExitCode)));
						Static.Trace.TraceEvent (TraceEventType.Warning, 0, GetType ().Name + "." + GetType().Name + "() " + "unexpectedly", string.Format("Process Pid={0} terminated before list was terminated, i.e. it crashed or was killed", process.Id));
						// Each unexpected exit counts toward PROCESS_FAILED_START. Example: with
						// the limit of 5, the fifth crash raises the counter to 5, and the restart
						// below only logs an error.
						++_failedProcessCounter;
						process.Dispose();
						// Clearing the field is required, because StartProcessForTargetSystem only
						// creates a process while _process is null.
						_process = null;
						StartProcessForTargetSystem();
					}
					Static.Trace.TraceEvent (TraceEventType.Information, 0, GetType().Name + " --> Leave Critical Section");
				}
				Static.Trace.TraceEvent (TraceEventType.Information, 0, GetType().Name + " --> End");
			}
		}

		/// <summary>
		/// True exactly when the counter equals PROCESS_FAILED_START; with the limit of 5, counts
		/// from 0 to 4 still allow a start.
		/// </summary>
		private bool IsLockedProcess ()
		{
			return _failedProcessCounter == PROCESS_FAILED_START;
		}

		/// <summary>
		/// Creates and starts the child only when no process is tracked and the failure limit has
		/// not been reached. In every other case it returns, and it logs only in the limit case.
		/// </summary>
		private void StartProcessForTargetSystem ()
		{
			//too many failed starts --> the process is not started again
			if (IsLockedProcess ())
			{
				Logger.LogError(MessageGatewayLogEntryFactory.CreateEntry ("", TITLE, "", string.Format ("Der Verarbeitungsprozess konnte bereits {0} mal nicht fehlerfrei gestartet werden. Bitte starten Sie den DORRINEX Scheduler Dienst neu.", PROCESS_FAILED_START)));
				return;
			}

			// only start once at the beginning (inside this worker service), i.e. not twice
			if (_process == null)
			{
				Logger.LogInfo (MessageGatewayLogEntryFactory.CreateEntry ("", TITLE, "", "Start des Verarbeitungsprozesses"));
				var startInfo = new ProcessStartInfo ();
				// UseShellExecute has to be false for RedirectStandardInput to be allowed.
				startInfo.UseShellExecute = false;
				startInfo.RedirectStandardInput = true;
				var schedulerPath = ConfigValues.SchedulerPath;
				Static.Trace.TraceEvent (TraceEventType.Information, 0, string.Format ("{0}.{1}: SchedulerPath={2}", GetType ().Name, MethodBase.GetCurrentMethod ()!.Name, "{0}"), schedulerPath);
				startInfo.FileName = Path.Combine (schedulerPath!, PROCESS_NAME);
				try
				{
					// A missing file returns without touching the counter and leaves _process
					// null, so a later call tries again.
					if (!File.Exists (startInfo.FileName))
					{
						Static.Trace.TraceEvent (TraceEventType.Error, 0, GetType ().Name + ": Fehler beim Starten des Verarbeitungsprozesses: die Datei <" + startInfo.FileName + "> existiert nicht...");
                        Logger.LogError(MessageGatewayLogEntryFactory.CreateEntry ("", TITLE, "", "Fehler beim Starten des Verarbeitungsprozesses: die Datei <" + startInfo.FileName + "> existiert nicht..."));
						return;
					}
				}
				catch (Exception e)
				{
					// Errors while checking the path are logged and swallowed; the start is
					// skipped without counting a failure.
					Static.Trace.TraceEvent (TraceEventType.Error, 0, string.Format ("{0}: Fehler beim Starten des Verarbeitungsprozesses: Zugriff auf die Datei <{1}> fehlgeschlagen mit Fehler: {2}", GetType ().Name, startInfo.FileName, e));
					Logger.LogError (MessageGatewayLogEntryFactory.CreateEntry ("", TITLE, "", string.Format ("Fehler beim Starten des Verarbeitungsprozesses: Zugriff auf die Datei <{0}> fehlgeschlagen mit Fehler: {1}", startInfo.FileName, e)));
					return;
				}
				Static.Trace.TraceEvent (TraceEventType.Information, 0, string.Format ("{0}.{1}({2})", GetType ().Name, MethodBase.GetCurrentMethod ()!.Name, "{0}"), startInfo.Arguments);
				Logger.LogInfo (MessageGatewayLogEntryFactory.CreateEntry ("", TITLE, "", "Daten des Verarbeitungsprozesses: Dateipfad="+ startInfo.FileName + ", Startparameter=" + startInfo.Arguments));
				// The child receives the id of this service's own process as its only argument.
				startInfo.Arguments = Process.GetCurrentProcess().Id.ToString();
				try
				{
					_process = new Process ();
					_process.StartInfo = startInfo;
					// Without this setting, Process never raises Exited, and ProcessExited would
					// never restart the child.
					_process.EnableRaisingEvents = true;
					// Attached before the start, so an immediate exit is not missed.
					_process.Exited += ProcessExited;
					_process.Start ();
				}
				catch (Exception e)
				{
					Static.Trace.TraceEvent (TraceEventType.Error, 0, string.Format ("{0}: failed to start Process: Filename={1}, Arguments={2}\nException={3}", GetType().Name, "{0}", "{1}", "{2}"), startInfo.FileName, startInfo.Arguments, e.ToString ());
					Logger.LogError(MessageGatewayLogEntryFactory.CreateEntry ("", TITLE, "", string.Format ("Fehler beim Starten des Verarbeitungsprozesses: Fehler={0}", e)));
					// A failed Start counts as a failure, but _process keeps the unstarted object,
					// so later calls skip the start block.
					++_failedProcessCounter;
				}
				Logger.LogInfo(MessageGatewayLogEntryFactory.CreateEntry ("", TITLE, "", "Start des Verarbeitungsprozesses --> erledigt"));
			}
		}

		/// <summary>
		/// Queries the WCF endpoint configured under the name "SelfClientConfig". A null result
		/// becomes an empty list, so a call that succeeds never returns null.
		/// </summary>
		private List<ClientConfiguration> GetClientConfigurations()
		{
			var clientConfigurations = new List<ClientConfiguration>();
			var clientConfigurationChannelFactory = new ChannelFactory<IClientConfiguration>("SelfClientConfig");
			var success = false;
			IClientConfiguration? channel = null;
			try
			{
				channel = clientConfigurationChannelFactory.CreateChannel();
				if (channel != null)
				{
					Static.Trace.TraceEvent (TraceEventType.Information, 0, GetType().Name + "." + MethodBase.GetCurrentMethod ()!.Name + ": SelfClientConfig-Channel created");
					clientConfigurations = channel.GetConfigurations()?.ToList();
					if (clientConfigurations == null)
					{
						clientConfigurations = new List<ClientConfiguration>();
					}

					Static.Trace.TraceEvent (TraceEventType.Information, 0, string.Format ("{0}.{1}: Found {2} configurations", GetType().Name, MethodBase.GetCurrentMethod()!.Name, "{0}"), clientConfigurations.Count());
					((IClientChannel) channel).Close ();
					clientConfigurationChannelFactory.Close ();
					// Marks the graceful path; the finally block aborts the channel and factory
					// only when this flag is unset, for example after an exception or when
					// CreateChannel returns null.
					success = true;
				}
			}
			catch (Exception e)
			{
				Static.Trace.TraceEvent (TraceEventType.Error, 0, e.ToString ());
				Logger.LogError (MessageGatewayLogEntryFactory.CreateEntry ("", TITLE, "", string.Format ("Fehler beim Starten der Verarbeitungsprozesse, Fehler={0}", e.ToString ())));
				// Rethrown after logging, and the finally block still aborts the faulted channel
				// and factory before the exception leaves the method.
				throw;
			}
			finally	
			{
				if (!success && channel != null)
				{
					((IClientChannel) channel).Abort ();
				}
				if (!success)
				{
					clientConfigurationChannelFactory.Abort ();
				}
			}
			return clientConfigurations;
		}

		/// <summary>
		/// Number of failed starts/restarts of the child process
		/// </summary>
		private int _failedProcessCounter;

		/// <summary>
		/// Process to start
		/// </summary>
		private Process? _process;

		/// <summary>
		/// Guards _process and _failedProcessCounter while ProcessExited runs.
		/// </summary>
		private object _lock = new object();
	}

	/// <summary>
	/// Static class of global instances.
	/// </summary>
	static class Static
	{
		/// <summary>
		/// Trace Source used by the Abstract Process Starter in this module.
		/// </summary>
		internal static TraceSource Trace = new TraceSource (Assembly.GetExecutingAssembly().GetName().Name);
	}
}
