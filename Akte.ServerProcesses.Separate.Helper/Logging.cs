/*
 * Writes task log rows to tAutoAufgabeProtokoll and prunes old ones, tagging each row with the
 * task kind, the current process id and an optional task id fixed at construction.
 * CheckAndDeleteLogEntries reads a stored last-cleanup date, calls LogDelete when that date is
 * stale and then stores the current time, so repeated calls within fourteen days skip the delete.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using WAC.Applications.Global.Portal;
using static Akte.ServerProcesses.Separate.Helper.Enums;

namespace Akte.ServerProcesses.Separate.Helper
{
    public class Logging : SqlOperations
	{
		private AufgabenArt _aufgabenArt;
		private int? _processId;
		private int? _autoAufgabeId;

		private string _einSchluessel = "ServerProcessesLastDateDeleteLog";

		public Logging(AufgabenArt art, int? autoAufgabeId)
		{
			this._aufgabenArt = art;
			this._processId = Process.GetCurrentProcess().Id;
			this._autoAufgabeId = autoAufgabeId;
		}

		public bool LogEntry(LogLevel level, String message)
		{
			// The task kind is sent as its integer value and resolved to idAutoAufgabenArt by the
			// subquery; when no row matches, the subquery yields NULL for flArt.
			const string query = "INSERT INTO dbo.tAutoAufgabeProtokoll (LogLevel, Beschreibung, flArt, ProcessId, flAutoAufgabeId) \r\n\t\t\t\t\t\t\t  VALUES (@Level, @Message, (SELECT idAutoAufgabenArt FROM dbo.tAutoAufgabenArt WHERE AutoAufgabenArt = @AufgabenArt), @ProcessId, @AutoAufgabeId)";
			bool result = false;
			using (var con = AkteDbBo.CreateSqlConnection())
			using (var cmd = AkteDbBo.CreateSqlCommand(query, con))
			{
				cmd.CommandType = CommandType.Text;
				// LogLevel values 0 to 6 fit in a TinyInt.
				cmd.Parameters.Add("@Level", SqlDbType.TinyInt).Value = (byte)level;
				cmd.Parameters.Add("@Message", SqlDbType.NVarChar).Value = message;
				cmd.Parameters.Add("@AufgabenArt", SqlDbType.Int).Value = (int)_aufgabenArt;
				cmd.Parameters.Add("@ProcessId", SqlDbType.Int).Value = _processId;
				// A null task id must be passed as DBNull.Value, because a parameter whose Value
				// is null is not sent at all.
				cmd.Parameters.Add("@AutoAufgabeId", SqlDbType.Int).Value = (object)_autoAufgabeId ?? DBNull.Value;

				// Returns true only when the insert affected a row.
				if (cmd.ExecuteNonQuery() > 0)
				{
					result = true;
				}
			}
			return result;
		}

		public async System.Threading.Tasks.Task LogDelete(DateTime dateDelete)
		{
			string query = @"DELETE FROM dbo.tAutoAufgabeProtokoll 
                              WHERE ErstelltAm < @DateDelete";

			using (var con = AkteDbBo.CreateSqlConnection())
			{
				using (var cmd = AkteDbBo.CreateSqlCommand(query, con))
				{
					cmd.CommandType = CommandType.Text;
					cmd.Parameters.Add("@DateDelete", SqlDbType.DateTime).Value = dateDelete;

					await cmd.ExecuteNonQueryAsync();
				}
			}
		}

		/// <summary>
		/// Callers cannot await this async void method, so every exception from the check, the
		/// delete or the date update is caught here and passed to Static.Log.Error.
		/// </summary>
		public async void CheckAndDeleteLogEntries()
		{
			try
			{
				// With no stored date, DateTime.MinValue makes the first call delete; a date 20
				// days old also triggers the delete, one 10 days old does not.
				if(GetLastDateDeleteLog() < DateTime.Now.AddDays(-14))
				{
					// Removes rows whose ErstelltAm is more than six months before now.
					await LogDelete(DateTime.Now.AddMonths(-6));
					// Runs only after the delete has finished, so a failed delete keeps the old
					// date and the next call tries again.
					SetLastDateDeleteLog();
				}
			}
			catch (Exception ex)
			{
				Static.Log.Error(ex);
			}
		}

		internal DateTime GetLastDateDeleteLog()
		{
			return WAC.Applications.Global.Portal.SqlOperations.GetEinstellungen(_einSchluessel).EinDatum ?? DateTime.MinValue;
		}

		internal void SetLastDateDeleteLog()
		{
			var entry = WAC.Applications.Global.Portal.SqlOperations.GetEinstellungen(_einSchluessel);
			entry.EinDatum = DateTime.Now;
			WAC.Applications.Global.Portal.SqlOperations.SaveEinstellungen(entry);
		}
	}
}
