/*
 * Reads the job table with its client links and keeps tAutoAufgabeSubProcesses, a record of
 * started children, for the host in BoAbstract. Every method opens its own connection through
 * AkteDbBo and closes it before returning. Child rows are keyed by this program's directory plus
 * process ID, so hosts started from different directories never read or delete each other's rows.
 * SaveSubProcess and DeleteSubProcess follow each child's start and exit, and
 * CheckAndCloseSubProcess at host start uses what an earlier run left behind.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Akte.ServerProcesses.Separate.Helper;
using Akte.ServerProcesses.AutoAufgabenHost.DataItems;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;

namespace Akte.ServerProcesses.AutoAufgabenHost
{
 class SqlOperationsAufgabenSettings : SqlOperations
 {
  /// <summary>
  /// Directory of the running executable; the same value is written and matched in every
  /// child-table query.
  /// </summary>
  private string _ngPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
  
  /// <summary>
  /// Loads every row of tAutoAufgabe joined with its kind, with no filter, so due checks happen in
  /// BoAbstract. A null column leaves the property at its default, such as DateTime.MinValue or 0.
  /// </summary>
  internal List<AutoAufgabe> GetAutoAufgaben()
  {
   List<AutoAufgabe> _list = new List<AutoAufgabe>();
   string _sqlSelectCmd =
    @"SELECT * 
                             FROM dbo.tAutoAufgabe 
                             --INNER JOIN dbo.tAutoAufgabenArt ON tAutoAufgabenArt.AutoAufgabenArt = tAutoAufgabe.flArt 
							 INNER JOIN dbo.tAutoAufgabenArt ON tAutoAufgabenArt.idAutoAufgabenArt = tAutoAufgabe.flArt";

   using (SqlConnection _conn = AkteDbBo.CreateSqlConnection())
   using (SqlCommand _comm = AkteDbBo.CreateSqlCommand(_sqlSelectCmd, _conn))
   {
    _comm.CommandType = CommandType.Text;
    SqlDataReader _dr = _comm.ExecuteReader();
    while (_dr.Read())
    {
     var _auftrag = new AutoAufgabe();
     if (!_dr.IsDBNull(_dr.GetOrdinal("idAutoAufgabe"))) { _auftrag.IdAutoAufgabe = _dr.GetInt32(_dr.GetOrdinal("idAutoAufgabe")); }
     if (!_dr.IsDBNull(_dr.GetOrdinal("AutoAufgabenArt"))) { _auftrag.AutoAufgabenArt = _dr.GetInt32(_dr.GetOrdinal("AutoAufgabenArt")); }
     if (!_dr.IsDBNull(_dr.GetOrdinal("ProcessParams"))) { _auftrag.ProcessParams = _dr.GetString(_dr.GetOrdinal("ProcessParams")); }
     if (!_dr.IsDBNull(_dr.GetOrdinal("Ps_Id_Mitarbeiter_Ausfuehrung"))) { _auftrag.PsIdMitarbeiter = _dr.GetInt32(_dr.GetOrdinal("Ps_Id_Mitarbeiter_Ausfuehrung")); }
     if (!_dr.IsDBNull(_dr.GetOrdinal("LetzteAusfuehrung"))) { _auftrag.LetzteAusfuehrung = _dr.GetDateTime(_dr.GetOrdinal("LetzteAusfuehrung")); }
     if (!_dr.IsDBNull(_dr.GetOrdinal("AusfuehrungAb"))) { _auftrag.AusfuehrungAb = _dr.GetDateTime(_dr.GetOrdinal("AusfuehrungAb")); }
     if (!_dr.IsDBNull(_dr.GetOrdinal("ZeitfensterVon"))) { _auftrag.ZeitfensterVon = _dr.GetDateTime(_dr.GetOrdinal("ZeitfensterVon")); }
     if (!_dr.IsDBNull(_dr.GetOrdinal("ZeitfensterBis"))) { _auftrag.ZeitfensterBis = _dr.GetDateTime(_dr.GetOrdinal("ZeitfensterBis")); }
     if (!_dr.IsDBNull(_dr.GetOrdinal("Rhythmus"))) { _auftrag.Rhythmus = _dr.GetInt16(_dr.GetOrdinal("Rhythmus")); }
     if (!_dr.IsDBNull(_dr.GetOrdinal("RhythmusCount"))) { _auftrag.RhythmusCount = _dr.GetInt32(_dr.GetOrdinal("RhythmusCount")); }
     if (!_dr.IsDBNull(_dr.GetOrdinal("ProcessExe"))) { _auftrag.ProcessExe = _dr.GetString(_dr.GetOrdinal("ProcessExe")); }
     if (!_dr.IsDBNull(_dr.GetOrdinal("Bezeichnung"))) { _auftrag.Bezeichnung = _dr.GetString(_dr.GetOrdinal("Bezeichnung")); }

     _list.Add(_auftrag);
    }
   }

   // Client lists are loaded after the first connection is closed, one query per job, so n jobs
   // cost n+1 queries.
   foreach (AutoAufgabe _aufgabe in _list)
   {
    _aufgabe.MandantenList = this.GetAutoAufgabenMandanten(_aufgabe);
   }


   return _list;
  }

  /// <summary>
  /// Returns an empty list when the job has no client rows; ProcessParams then writes an empty
  /// Mandant= value.
  /// </summary>
  private List<AutoAufgabeMandant> GetAutoAufgabenMandanten(AutoAufgabe autoAufgabe)
  {
   List<AutoAufgabeMandant> _list = new List<AutoAufgabeMandant>();
   string _sqlSelectCmd =
    @"SELECT * 
                             FROM dbo.tAutoAufgabeMandant 
                             WHERE flAutoAufgabeId = @AutoAufgabeId";

   using (SqlConnection _conn = AkteDbBo.CreateSqlConnection())
   using (SqlCommand _comm = AkteDbBo.CreateSqlCommand(_sqlSelectCmd, _conn))
   {
    _comm.CommandType = CommandType.Text;
    _comm.Parameters.Add("@AutoAufgabeId", SqlDbType.Int).Value = autoAufgabe.IdAutoAufgabe;
    SqlDataReader _dr = _comm.ExecuteReader();
    while (_dr.Read())
    {
     var _mandant = new AutoAufgabeMandant();
     if (!_dr.IsDBNull(_dr.GetOrdinal("idAutoAufgabeMandant"))) { _mandant.IdAutoAufgabeMandant = _dr.GetInt32(_dr.GetOrdinal("idAutoAufgabeMandant")); }
     if (!_dr.IsDBNull(_dr.GetOrdinal("flAutoAufgabeId"))) { _mandant.AutoAufgabeId = _dr.GetInt32(_dr.GetOrdinal("flAutoAufgabeId")); }
     if (!_dr.IsDBNull(_dr.GetOrdinal("flPsIdMandantKanzlei"))) { _mandant.PsIdMandantKanzlei = _dr.GetInt32(_dr.GetOrdinal("flPsIdMandantKanzlei")); }

     _list.Add(_mandant);
    }
   }
   return _list;
  }

  /// <summary>
  /// Stamps with the database server's clock, while CheckProcessStart compares against this
  /// machine's local time. Returns true when the job row was found.
  /// </summary>
  internal bool UpdateLetzteAusfuehrung(AutoAufgabe autoAufgabe)
  {
   string _sqlUpdateCmd =
    @"UPDATE dbo.tAutoAufgabe 
                             SET LetzteAusfuehrung = GETDATE()
							 WHERE tAutoAufgabe.idAutoAufgabe = @AutoAufgabeId";

   using (SqlConnection _conn = AkteDbBo.CreateSqlConnection())
   using (SqlCommand _comm = AkteDbBo.CreateSqlCommand(_sqlUpdateCmd, _conn))
   {
    _comm.CommandType = CommandType.Text;
    _comm.Parameters.Add("@AutoAufgabeId", SqlDbType.Int).Value = autoAufgabe.IdAutoAufgabe;
    var num = _comm.ExecuteNonQuery();
    if (num > 0)
    {
     return true;
    }
   }
   return false;
  }

  /// <summary>
  /// Counts tables of this name in any schema; true only for a count above zero, false also when
  /// the result is null or not a number.
  /// </summary>
  internal bool TableExist(string tableName)
  {
   string _sqlSelectCmd =
    @"SELECT COUNT(*) FROM SYS.TABLES WHERE Name = @TableName";

   using (SqlConnection _conn = AkteDbBo.CreateSqlConnection())
   using (SqlCommand _comm = AkteDbBo.CreateSqlCommand(_sqlSelectCmd, _conn))
   {
    _comm.CommandType = CommandType.Text;
    _comm.Parameters.Add("@TableName", SqlDbType.NVarChar, 100).Value = tableName;
    var anzS = _comm.ExecuteScalar();
    if (int.TryParse(anzS?.ToString(), out int anz) && anz > 0)
    {
     return true;
    }
   }
   return false;
  }

  /// <summary>
  /// Needs a started process, since Id, ProcessName and StartTime are read from it; the stored name
  /// and start time let a later host start recognise this exact process.
  /// </summary>
  internal bool SaveSubProcess(Process proc)
  {
   string _sqlInsertCmd =
    @"INSERT INTO dbo.tAutoAufgabeSubProcesses (NgPath, ProcId, ProcName, ProcStartTime)
                             VALUES (@NgPath, @ProcId, @ProcName, @ProcStartTime)";
   using (SqlConnection _conn = AkteDbBo.CreateSqlConnection())
   using (SqlCommand _comm = AkteDbBo.CreateSqlCommand(_sqlInsertCmd, _conn))
   {
    _comm.CommandType = CommandType.Text;
    _comm.Parameters.Add("@NgPath", SqlDbType.NVarChar, 255).Value = _ngPath;
    _comm.Parameters.Add("@ProcId", SqlDbType.Int).Value = proc.Id;
    _comm.Parameters.Add("@ProcName", SqlDbType.NVarChar, 255).Value = proc.ProcessName;
    // Stored as SQL datetime, so the comparison in CheckAndCloseSubProcess allows up to one second
    // of difference.
    _comm.Parameters.Add("@ProcStartTime", SqlDbType.DateTime).Value = proc.StartTime;
    var result = _comm.ExecuteNonQuery();
    if (result > 0)
    {
     return true;
    }
   }
   return false;
  }

  /// <summary>
  /// Removes only this directory's row for the ID; returns false when none matched, for example
  /// when the row was already deleted.
  /// </summary>
  internal bool DeleteSubProcess(int procId)
  {
   string _sqlDeleteCmd =
    @"DELETE FROM dbo.tAutoAufgabeSubProcesses 
							 WHERE NgPath = @NgPath AND ProcId = @ProcId";

   using (SqlConnection _conn = AkteDbBo.CreateSqlConnection())
   using (SqlCommand _comm = AkteDbBo.CreateSqlCommand(_sqlDeleteCmd, _conn))
   {
    _comm.CommandType = CommandType.Text;
    _comm.Parameters.Add("@NgPath", SqlDbType.NVarChar, 255).Value = _ngPath;
    _comm.Parameters.Add("@ProcId", SqlDbType.Int).Value = procId;
    var result = _comm.ExecuteNonQuery();
    if (result > 0)
    {
     return true;
    }
   }
   return false;
  }

  /// <summary>
  /// Called once at host start: for each recorded child of this directory, the row is deleted first
  /// and the process is closed only if one with that ID still runs and matches. GetProcessById
  /// throws when the ID is gone; that and any other failure is logged as a warning and the loop
  /// goes on with the next row.
  /// </summary>
  internal void CheckAndCloseSubProcess()
  {
   string _sqlSelectCmd =
    @"SELECT * FROM dbo.tAutoAufgabeSubProcesses 
							 WHERE NgPath = @NgPath";

   using (SqlConnection _conn = AkteDbBo.CreateSqlConnection())
   using (SqlCommand _comm = AkteDbBo.CreateSqlCommand(_sqlSelectCmd, _conn))
   {
    _comm.CommandType = CommandType.Text;
    _comm.Parameters.Add("@NgPath", SqlDbType.NVarChar, 255).Value = _ngPath;
    using (SqlDataReader _dr = _comm.ExecuteReader())
    {
     while (_dr.Read())
     {
      if (!_dr.IsDBNull(_dr.GetOrdinal("ProcId")))
      {
       int _procId = _dr.GetInt32(_dr.GetOrdinal("ProcId"));
       try
       {
        // Deleting before the lookup clears the row even when the process no longer exists; it
        // uses a separate connection while this reader stays open.
        this.DeleteSubProcess(_procId);
        Process _proc = Process.GetProcessById(_procId);
        // After a reboot the ID may belong to another process: only the recorded one, by name and
        // start time (a datetime, exact to a few milliseconds), is closed. A name read straight after
        // the start may still be the full path of the parent's program, so its file name part counts.
        if (_proc.ProcessName == Path.GetFileName(_dr.GetString(_dr.GetOrdinal("ProcName"))) &&
            Math.Abs((_proc.StartTime - _dr.GetDateTime(_dr.GetOrdinal("ProcStartTime"))).TotalSeconds) < 1)
        {
         BoAbstract.CloseProcess(_proc);
        }
       }
       catch(Exception e)
								{
        Static.Log.Warn(e.Message);
								}

      }
     }
    }
   }
  }
 }
}
