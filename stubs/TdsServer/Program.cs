// Stands in for Microsoft SQL Server: a TDS 7.4 front end on 127.0.0.1 that Mono's System.Data.SqlClient talks to
// unchanged, and that runs the (rewritten) T-SQL on PostgreSQL through Npgsql. One PostgreSQL connection per client
// connection; SQL batches, sp_executesql, stored procedures by name (PostgreSQL functions with OUT parameters, an OUT
// parameter return_value giving the RETURN status) and transactions.
// Usage: Akte.Stubs.TdsServer [--port 14330] [--pg "Host=127.0.0.1;Port=54329;Database=akte;Username=postgres"] [--verbose]
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Npgsql;
using NpgsqlTypes;

namespace Akte.Stubs.TdsServer;

/// <summary>
/// Main reads the options and sets up the PostgreSQL session: search path dbo,public, the local
/// time zone when it has a PostgreSQL-style name, and ISO MDY dates. It then accepts clients
/// forever, each served by its own Session on a background thread, so a failing session ends only
/// that thread. Unlike SQL Server, it listens only on the loopback address and checks no login
/// credentials.
/// </summary>
static class Program
{
    static int Main(string[] args)
    {
        int port = 14330;
        string pg = "Host=127.0.0.1;Port=54329;Database=akte;Username=postgres";
        bool verbose = false;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
            else if (args[i] == "--pg" && i + 1 < args.Length) pg = args[++i];
            else if (args[i] == "--verbose") verbose = true;
            else { Console.Error.WriteLine("usage: Akte.Stubs.TdsServer [--port N] [--pg \"Npgsql connection string\"] [--verbose]"); return 2; }
        }
        AppContext.SetSwitch("Npgsql.EnableSqlRewriting", false); // $1-style parameters, the SQL goes as it is
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); // VarChar parameters arrive in code page 1252

        var csb = new NpgsqlConnectionStringBuilder(pg) { IncludeErrorDetail = true };
        if (string.IsNullOrEmpty(csb.SearchPath)) csb.SearchPath = "dbo,public";
        string zone = TimeZoneInfo.Local.Id; // GETDATE() is compared with the clients' DateTime.Now
        if (string.IsNullOrEmpty(csb.Timezone) && (zone.Contains('/') || zone == "UTC")) csb.Timezone = zone;
        csb.Options = ((csb.Options ?? "") + " -c DateStyle=ISO,MDY").Trim();
        if (string.IsNullOrEmpty(csb.ApplicationName)) csb.ApplicationName = "Akte.Stubs.TdsServer";

        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"TDS front end listening on 127.0.0.1:{port}, forwarding to {csb.Host}:{csb.Port}/{csb.Database}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => new Session(client, csb.ConnectionString, verbose).Run()) { IsBackground = true }.Start();
        }
    }
}

sealed class Session(TcpClient client, string pgConnectionString, bool verbose)
{
    static int sessions;
    static long transactions;
    readonly int id = Interlocked.Increment(ref sessions);
    readonly NetworkStream net = client.GetStream();
    NpgsqlConnection pg;
    string catalog;
    NpgsqlTransaction tx;
    long txId;
    int packetSize = 4096;

    void Log(string s) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{id}] {s}");

    public void Run()
    {
        try
        {
            client.NoDelay = true;
            while (ReadMessage(out byte type, out byte status) is { } payload)
            {
                if ((status & 0x18) != 0) Reset(); // pooled re-open: RESETCONNECTION / RESETCONNECTIONSKIPTRAN
                switch (type)
                {
                    case 0x12: Send(Prelogin()); break;
                    case 0x10: Login(payload); break;
                    case 0x01: Batch(payload); break;
                    case 0x03: Rpc(payload); break;
                    case 0x0E: TransactionManager(payload); break;
                    // Unlike SQL Server, an attention here cancels nothing. Requests run one at a
                    // time on this thread, so the request it was meant for has already finished,
                    // and only the acknowledging DONE is sent.
                    case 0x06: { var w = new TokenWriter(); w.Done(0xFD, 0x20, 0, 0); Send(w); break; } // attention
                    default: Log($"unsupported packet type 0x{type:X2}, closing"); return;
                }
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { } // client went away
        catch (Exception e) { Log("closing after " + e); }
        finally
        {
            try { tx?.Dispose(); pg?.Dispose(); } catch { }
            client.Dispose();
        }
    }

    // ---------------------------------------------------------------- packets

    byte[] ReadMessage(out byte type, out byte status)
    {
        type = status = 0;
        var ms = new MemoryStream();
        var header = new byte[8];
        for (bool first = true; ; first = false)
        {
            if (!ReadExact(header)) return null;
            if (first) { type = header[0]; status = header[1]; }
            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            if (!ReadExact(body)) return null;
            ms.Write(body);
            if ((header[1] & 1) != 0) return ms.ToArray();
        }
    }

    bool ReadExact(byte[] b)
    {
        for (int n = 0, r; n < b.Length; n += r)
            if ((r = net.Read(b, n, b.Length - n)) == 0) return false;
        return true;
    }

    void Send(TokenWriter w, int size = 0)
    {
        foreach (var p in w.Packets(size > 0 ? size : packetSize)) net.Write(p);
    }

    // ---------------------------------------------------------------- login

    static TokenWriter Prelogin()
    {
        var options = new (byte Token, byte[] Data)[]
        {
            (0, new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }), // VERSION 15.0.2000
            (1, new byte[] { 2 }),                      // ENCRYPTION: NOT_SUP
            (2, new byte[] { 0 }),                      // INSTOPT
            (3, Array.Empty<byte>()),                    // THREADID
            (4, new byte[] { 0 }),                      // MARS off
        };
        var w = new TokenWriter();
        int offset = options.Length * 5 + 1;
        foreach (var (token, data) in options)
        {
            w.U8(token); w.U8(offset >> 8); w.U8(offset); w.U8(data.Length >> 8); w.U8(data.Length);
            offset += data.Length;
        }
        w.U8(0xFF);
        foreach (var (_, data) in options) w.Bytes(data);
        return w;
    }

    /// <summary>
    /// Unlike SQL Server, the login checks no user name or password and reads only the packet size
    /// and database name. It fails only when the PostgreSQL connection for the requested database
    /// cannot be opened.
    /// </summary>
    void Login(byte[] payload)
    {
        int requested = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(8));
        int dbOffset = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(68));
        int dbLength = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(70));
        string database = Encoding.Unicode.GetString(payload, dbOffset, dbLength * 2);
        var w = new TokenWriter();
        catalog = database;
        try { EnsurePg(); }
        catch (Exception e)
        {
            Log("login failed: " + e.Message);
            w.Error(18456, 14, "Login failed: PostgreSQL behind the TDS front end is not reachable: " + e.Message);
            w.Done(0xFD, 2, 0, 0);
            Send(w, 4096);
            return;
        }
        if (database.Length > 0) w.EnvChange(1, database, "");
        w.EnvChange(7, TokenWriter.Collation, Array.Empty<byte>()); // required: without it parameterised commands fail in the client
        int size = Math.Clamp(requested, 512, 32767);
        w.EnvChange(4, size.ToString(), "4096");
        w.LoginAck();
        w.Done(0xFD, 0, 0, 0);
        Send(w, 4096);
        packetSize = size;
    }

    void EnsurePg()
    {
        if (pg != null && pg.FullState == ConnectionState.Open) return;
        try { tx?.Dispose(); pg?.Dispose(); } catch { }
        tx = null;
        // The client's Initial Catalog names the PostgreSQL database (tests use their own copies).
        pg = new NpgsqlConnection(string.IsNullOrEmpty(catalog) ? pgConnectionString
            : new NpgsqlConnectionStringBuilder(pgConnectionString) { Database = catalog }.ConnectionString);
        pg.Open();
    }

    /// <summary>
    /// Unlike SQL Server, a connection reset here only rolls back an open transaction. SQL Server's
    /// reset also drops temporary tables and restores SET options and the database; here the
    /// PostgreSQL session keeps all of that state.
    /// </summary>
    void Reset()
    {
        if (tx == null) return;
        try { tx.Rollback(); tx.Dispose(); } catch { }
        tx = null;
    }

    // ---------------------------------------------------------------- requests

    void Batch(byte[] payload)
    {
        var r = new PayloadReader(payload);
        r.SkipAllHeaders();
        var w = new TokenWriter();
        bool ok = Execute(r.Rest(), new List<TdsParam>(), w, 0xFD);
        w.Done(0xFD, ok ? 0 : 2, 0, 0);
        Send(w);
    }

    void Rpc(byte[] payload)
    {
        var w = new TokenWriter();
        try
        {
            var r = new PayloadReader(payload);
            r.SkipAllHeaders();
            while (!r.End)
            {
                int nameLength = r.U16();
                // Of the special procedure ids, only 10 (sp_executesql) is known. Others that SQL
                // Server accepts, such as the prepare and cursor procedures, fall through to
                // Procedure, which answers with error 2812.
                string proc = nameLength != 0xFFFF ? r.Ucs2(nameLength) : r.U16() == 10 ? "sp_executesql" : "special procedure id";
                r.U16(); // option flags
                var ps = new List<TdsParam>();
                while (!r.End && r.Peek is not (0x80 or 0xFF or 0xFE)) ps.Add(r.ReadParam());
                bool more = !r.End;
                if (more) r.U8(); // batch separator
                // The second sp_executesql argument, the parameter declaration list, is skipped.
                // Each parameter is typed from its own TDS type in Bind, whereas SQL Server types
                // the parameters from that list.
                bool ok = proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) && ps.Count > 0
                    ? Execute(ps[0].Value as string ?? "", ps.Skip(2).ToList(), w, 0xFF)
                    : Procedure(proc, ps, w);
                w.Done(0xFE, (ok ? 0 : 2) | (more ? 1 : 0), 0, 0);
            }
        }
        catch (Exception e) when (e is not IOException)
        {
            w = new TokenWriter();
            Report(w, e);
            w.Done(0xFE, 2, 0, 0);
        }
        Send(w);
    }

    void TransactionManager(byte[] payload)
    {
        var w = new TokenWriter();
        try
        {
            var r = new PayloadReader(payload);
            r.SkipAllHeaders();
            EnsurePg();
            int request = r.U16();
            switch (request)
            {
                case 5: // begin
                    Begin(r.U8(), w);
                    break;
                case 7: case 8: // commit, rollback
                {
                    string name = r.BVarChar();
                    int flags = r.End ? 0 : r.U8();
                    if (request == 8 && name.Length > 0 && tx != null) { tx.Rollback(name); break; } // to a savepoint
                    if (tx == null) throw new TdsError(request == 7 ? 3902 : 3903, $"The {(request == 7 ? "COMMIT" : "ROLLBACK")} TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                    try { if (request == 7) tx.Commit(); else tx.Rollback(); }
                    finally { tx.Dispose(); tx = null; }
                    w.EnvChange(request == 7 ? 9 : 10, Array.Empty<byte>(), BitConverter.GetBytes(txId));
                    if ((flags & 1) != 0) Begin(r.U8(), w);
                    break;
                }
                case 9: // save
                    if (tx == null) throw new TdsError(628, "Cannot issue SAVE TRANSACTION when there is no active transaction.");
                    tx.Save(r.BVarChar());
                    break;
                // Unlike SQL Server, distributed-transaction requests, such as enlisting in a DTC
                // transaction, are refused with error 50000.
                default:
                    throw new TdsError(50000, $"Transaction-manager request {request} is not supported by the stand-in.");
            }
            w.Done(0xFD, 0, 0, 0);
        }
        catch (Exception e) when (e is not IOException)
        {
            w = new TokenWriter();
            Report(w, e);
            w.Done(0xFD, 2, 0, 0);
        }
        Send(w);
    }

    void Begin(int isolation, TokenWriter w)
    {
        if (tx != null) throw new TdsError(50000, "A transaction is already open on this connection (nested transactions are not supported).");
        tx = pg.BeginTransaction(isolation switch
        {
            1 => IsolationLevel.ReadUncommitted,
            3 => IsolationLevel.RepeatableRead,
            4 => IsolationLevel.Serializable,
            5 => IsolationLevel.RepeatableRead, // snapshot
            _ => IsolationLevel.ReadCommitted,
        });
        txId = Interlocked.Increment(ref transactions);
        w.EnvChange(8, BitConverter.GetBytes(txId), Array.Empty<byte>());
    }

    // ---------------------------------------------------------------- execution

    static string At(string name) => name.StartsWith('@') ? name : "@" + name;

    /// <summary>Runs a T-SQL batch; statement results end with DONE (batch) or DONEINPROC (RPC) tokens.</summary>
    bool Execute(string sql, List<TdsParam> ps, TokenWriter w, int doneToken)
    {
        try
        {
            EnsurePg();
            var byName = new Dictionary<string, TdsParam>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in ps) byName[At(p.Name)] = p;
            foreach (var st in SqlRewriter.Rewrite(sql, byName.Keys))
            {
                if (verbose) Log(st.Sql);
                using var cmd = new NpgsqlCommand(st.Sql, pg) { CommandTimeout = 0 };
                foreach (var name in st.Params) cmd.Parameters.Add(Bind(byName[name]));
                var results = Run(cmd, out long affected);
                if (results.Count > 0) { w.Append(Results(results, doneToken)); continue; }
                int curCmd = st.Verb switch { "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, "MERGE" => 0x117, _ => 0 };
                w.Done(doneToken, curCmd == 0 ? 0x01 : 0x11, curCmd, affected);
            }
            return true;
        }
        catch (Exception e) when (e is not IOException)
        {
            Report(w, e);
            return false;
        }
    }

    /// <summary>A stored procedure by name: SELECT * FROM name(arg => $n, …) over the input parameters.</summary>
    bool Procedure(string proc, List<TdsParam> ps, TokenWriter w)
    {
        try
        {
            EnsurePg();
            string fn = proc.Replace("[", "").Replace("]", "");
            if (!Regex.IsMatch(fn, @"^\w+(\.\w+)*$") || proc == "special procedure id")
                throw new TdsError(2812, $"Could not find stored procedure '{proc}'.");
            var inputs = ps.Where(p => !p.Output).ToList();
            string sql = $"SELECT * FROM {fn}(" + string.Join(", ", inputs.Select((p, i) => $"{At(p.Name)[1..]} => ${i + 1}")) + ")";
            if (verbose) Log(sql);
            using var cmd = new NpgsqlCommand(sql, pg) { CommandTimeout = 0 };
            foreach (var p in inputs) cmd.Parameters.Add(Bind(p));
            var results = Run(cmd, out _);
            // A function with OUT parameters gives one row: its columns are the OUTPUT parameters (and return_value).
            var outputs = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            bool asOutputs = results.Count == 1 && results[0].Rows.Count <= 1 &&
                (ps.Any(p => p.Output) || results[0].Cols.All(c => c.Name.Equals("return_value", StringComparison.OrdinalIgnoreCase)));
            if (asOutputs)
            {
                var (cols, rows) = results[0];
                for (int i = 0; i < cols.Count; i++) outputs[cols[i].Name] = rows.Count > 0 ? rows[0][i] : null;
            }
            var tokens = asOutputs ? new TokenWriter() : Results(results, 0xFF);
            tokens.ReturnStatus(outputs.TryGetValue("return_value", out var rv) && rv != null ? Convert.ToInt32(rv) : 0);
            for (int i = 0; i < ps.Count; i++)
                if (ps[i].Output) tokens.ReturnValue(i, ps[i], outputs.GetValueOrDefault(At(ps[i].Name)[1..]));
            w.Append(tokens);
            return true;
        }
        catch (Exception e) when (e is not IOException)
        {
            Report(w, e);
            return false;
        }
    }

    /// <summary>Result sets as tokens, in a writer of their own, so that a value that cannot be encoded leaves no half-sent result.</summary>
    static TokenWriter Results(List<(List<Column> Cols, List<object[]> Rows)> results, int doneToken)
    {
        var w = new TokenWriter();
        foreach (var (cols, rows) in results)
        {
            w.ColMetadata(cols);
            foreach (var row in rows) w.Row(cols, row);
            w.Done(doneToken, 0x11, 0xC1, rows.Count);
        }
        return w;
    }

    /// <summary>
    /// Runs one statement, reading all its rows first, so that an error leaves no half-sent result. Inside a transaction
    /// a failed statement is undone alone (a savepoint), as in SQL Server, instead of aborting the transaction.
    /// </summary>
    List<(List<Column> Cols, List<object[]> Rows)> Run(NpgsqlCommand cmd, out long affected)
    {
        try { return RunOnce(cmd, out affected); }
        catch (PostgresException e) when (e.SqlState == "42P18" && cmd.Parameters.Any(p => p.NpgsqlDbType == NpgsqlDbType.Unknown))
        {
            // A parameter PostgreSQL cannot type from its context ("@p IS NULL" alone): the untyped ones go as text.
            foreach (var p in cmd.Parameters.Where(p => p.NpgsqlDbType == NpgsqlDbType.Unknown)) p.NpgsqlDbType = NpgsqlDbType.Text;
            return RunOnce(cmd, out affected);
        }
    }

    List<(List<Column> Cols, List<object[]> Rows)> RunOnce(NpgsqlCommand cmd, out long affected)
    {
        if (tx != null) tx.Save("tds_statement");
        try
        {
            var results = new List<(List<Column>, List<object[]>)>();
            using (var rd = cmd.ExecuteReader())
            {
                do
                {
                    if (rd.FieldCount == 0 || (rd.FieldCount == 1 && rd.GetPostgresType(0).InternalName == "void")) continue;
                    results.Add(ReadResult(rd));
                } while (rd.NextResult());
                rd.Close();
                affected = rd.RecordsAffected;
            }
            if (tx != null) tx.Release("tds_statement");
            return results;
        }
        catch (PostgresException)
        {
            if (tx != null) try { tx.Rollback("tds_statement"); } catch { }
            throw;
        }
    }

    static (List<Column>, List<object[]>) ReadResult(NpgsqlDataReader rd)
    {
        var cols = new List<Column>();
        var pgTypes = new List<string>();
        for (int i = 0; i < rd.FieldCount; i++)
        {
            string type = rd.GetPostgresType(i).InternalName;
            pgTypes.Add(type);
            string name = rd.GetName(i);
            cols.Add(new Column
            {
                Name = name == "?column?" ? "" : name,
                Kind = type switch
                {
                    "int2" => ColKind.Int2, "int4" => ColKind.Int4, "int8" => ColKind.Int8, "bool" => ColKind.Bit,
                    "float4" => ColKind.Float4, "float8" => ColKind.Float8, "numeric" or "money" => ColKind.Decimal,
                    "timestamp" or "timestamptz" => ColKind.DateTime2, "date" => ColKind.Date, "time" => ColKind.Time,
                    "uuid" => ColKind.Guid, "bytea" => ColKind.VarBinary, _ => ColKind.NVarChar,
                },
            });
        }
        var rows = new List<object[]>();
        while (rd.Read())
        {
            var row = new object[cols.Count];
            for (int i = 0; i < cols.Count; i++)
            {
                if (rd.IsDBNull(i)) continue;
                object v;
                try
                {
                    v = pgTypes[i] switch
                    {
                        "timestamptz" => rd.GetDateTime(i).ToLocalTime(),
                        "date" => rd.GetFieldValue<DateTime>(i),
                        "time" => rd.GetFieldValue<TimeSpan>(i),
                        _ => rd.GetValue(i),
                    };
                }
                catch (Exception e) when (e is InvalidCastException or NotSupportedException) { v = rd.GetFieldValue<string>(i); }
                row[i] = cols[i].Kind == ColKind.NVarChar ? TokenWriter.Text(v) : v;
                switch (cols[i].Kind)
                {
                    case ColKind.NVarChar when ((string)row[i]).Length > 4000: cols[i].Kind = ColKind.NVarCharMax; break;
                    case ColKind.VarBinary when ((byte[])v).Length > 8000: cols[i].Kind = ColKind.VarBinaryMax; break;
                    case ColKind.Decimal: cols[i].Scale = (byte)Math.Min(28, Math.Max((int)cols[i].Scale, (int)((decimal)v).Scale)); break;
                }
            }
            rows.Add(row);
        }
        return (cols, rows);
    }

    /// <summary>
    /// Strings, GUIDs, bits and untyped NULLs (AddWithValue(DBNull) arrives as an nvarchar NULL) go to PostgreSQL
    /// untyped, so it takes the type from the context (uuid columns, timestamps, …); numbers and dates go typed.
    /// </summary>
    static NpgsqlParameter Bind(TdsParam p)
    {
        object v = p.Value;
        NpgsqlDbType type = v switch
        {
            null => p.IsText || p.Type is 0x1F or 0x68 or 0x32 or 0x24 ? NpgsqlDbType.Unknown : p.AsColumn().Kind switch
            {
                ColKind.Int1 or ColKind.Int2 => NpgsqlDbType.Smallint, ColKind.Int4 => NpgsqlDbType.Integer,
                ColKind.Int8 => NpgsqlDbType.Bigint, ColKind.Float4 => NpgsqlDbType.Real, ColKind.Float8 => NpgsqlDbType.Double,
                ColKind.Decimal => NpgsqlDbType.Numeric, ColKind.Date => NpgsqlDbType.Date, ColKind.Time => NpgsqlDbType.Time,
                ColKind.DateTime or ColKind.DateTime2 => NpgsqlDbType.Timestamp,
                ColKind.VarBinary or ColKind.VarBinaryMax => NpgsqlDbType.Bytea, _ => NpgsqlDbType.Unknown,
            },
            string or bool or Guid => NpgsqlDbType.Unknown,
            byte or short => NpgsqlDbType.Smallint,
            int => NpgsqlDbType.Integer,
            long => NpgsqlDbType.Bigint,
            float => NpgsqlDbType.Real,
            double => NpgsqlDbType.Double,
            decimal => NpgsqlDbType.Numeric,
            DateTime dt => p.Type == 0x28 ? NpgsqlDbType.Date : dt.Kind == DateTimeKind.Utc ? NpgsqlDbType.TimestampTz : NpgsqlDbType.Timestamp,
            TimeSpan => NpgsqlDbType.Time,
            byte[] => NpgsqlDbType.Bytea,
            _ => NpgsqlDbType.Unknown,
        };
        v = v switch { null => DBNull.Value, byte b => (short)b, bool b => b ? "1" : "0", Guid g => g.ToString(), _ => v };
        return new NpgsqlParameter { Value = v, NpgsqlDbType = type };
    }

    void Report(TokenWriter w, Exception e)
    {
        switch (e)
        {
            case TdsError te:
                w.Error(te.Number, 16, te.Message);
                break;
            case PostgresException pe:
                int number = pe.SqlState switch
                {
                    "42P01" => 208, "42703" => 207, "42883" => 2812, "42601" => 102, "42P07" => 2714, "23505" => 2627,
                    "23503" => 547, "23502" => 515, "22012" => 8134, "22P02" or "22007" or "22008" => 245, "22001" => 8152,
                    "40P01" => 1205, "57014" => 3617, "25P02" => 3930, _ => 50000,
                };
                w.Error(number, pe.SqlState == "40P01" ? 13 : 16,
                    pe.MessageText + (pe.Detail != null ? " " + pe.Detail : "") + $" (PostgreSQL {pe.SqlState})");
                break;
            default:
                w.Error(50000, 16, e.GetType().Name + ": " + e.Message);
                break;
        }
        Log("error: " + e.Message);
    }
}
