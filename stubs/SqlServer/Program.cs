// Stand-in for SQL Server used on this machine, handing every statement to PostgreSQL: a TDS endpoint on 127.0.0.1 backed by Npgsql.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn;

static class Program
{
    public static string PgBase = "Host=127.0.0.1;Port=5432";
    public static bool Verbose;

    static int Main(string[] args)
    {
        int port = 1433;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--pg": PgBase = args[++i]; break;
                case "--verbose": case "-v": Verbose = true; break;
                case "--translate": // prints the PostgreSQL statements for the T-SQL batch read from stdin, then exits
                    var text = Console.In.ReadToEnd();
                    var names = System.Text.RegularExpressions.Regex.Matches(text, @"(?<!@)@\w+").Select(x => x.Value).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    foreach (var st in TSql.Translate(text, names)) Console.WriteLine(st.Sql + ";  -- " + string.Join(", ", st.Args.Select(a => names[a])));
                    return 0;
                default: Console.Error.WriteLine("usage: SqlServerStandIn [--port 1433] [--pg \"Host=127.0.0.1;Port=5432\"] [--verbose] | --translate < batch.sql"); return 2;
            }
        }
        Verbose |= Environment.GetEnvironmentVariable("SQLSTANDIN_VERBOSE") == "1";
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"listening on 127.0.0.1:{port}");
        int next = 51;
        while (true)
        {
            var client = listener.AcceptTcpClient();
            client.NoDelay = true;
            var session = new Session(client, (ushort)Interlocked.Increment(ref next));
            new Thread(session.Run) { IsBackground = true, Name = "tds-" + next }.Start();
        }
    }

    public static void Log(string msg) => Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {msg}");
}

/// <summary>One client connection: its TDS stream and the PostgreSQL connection that serves it.</summary>
sealed class Session(TcpClient client, ushort spid)
{
    readonly NetworkStream net = client.GetStream();
    TdsWriter w;
    NpgsqlConnection pg;
    NpgsqlTransaction tx;
    long txId;
    string txName = "";
    volatile bool attention;
    volatile NpgsqlCommand running;
    readonly BlockingCollection<TdsMessage> queue = new();

    public void Run()
    {
        w = new TdsWriter(net) { Spid = spid };
        try
        {
            var m = Tds.ReadMessage(net);
            if (m != null && m.Type == Tds.PreLogin) { PreLoginReply(); m = Tds.ReadMessage(net); }
            if (m == null || m.Type != Tds.Login7 || !Login(m)) return;
            // A reader thread takes the client's messages, so that an ATTENTION can cancel the statement that is running.
            new Thread(ReadLoop) { IsBackground = true, Name = "tds-read-" + spid }.Start();
            foreach (var msg in queue.GetConsumingEnumerable())
            {
                if (msg.Type == Tds.Attention)
                {
                    w.Done(Tds.TokDone, Tds.DoneAttn, 0, 0);
                    w.EndMessage();
                    attention = false;
                    continue;
                }
                if ((msg.Status & (Tds.StatusReset | Tds.StatusResetSkipTran)) != 0) ResetConnection((msg.Status & Tds.StatusReset) != 0);
                try
                {
                    switch (msg.Type)
                    {
                        case Tds.SqlBatch: Batch(msg.Data); break;
                        case Tds.Rpc: Rpc(msg.Data); break;
                        case Tds.TransMgr: TransactionRequest(msg.Data); break;
                        default: Fail(Tds.TokDone, 0, $"TDS message type {msg.Type} is not supported by this stand-in"); break;
                    }
                }
                catch (Exception e) when (e is not IOException)
                {
                    Program.Log($"[{spid}] {e.GetType().Name}: {e.Message}");
                    Fail(Tds.TokDone, 0, e.Message);
                }
                w.EndMessage();
                // A PostgreSQL connection that broke ends the client connection too, so that SqlClient's pool drops it.
                if (PgBroken) break;
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { }
        catch (Exception e) { Program.Log($"[{spid}] {e}"); }
        finally
        {
            queue.CompleteAdding();
            try { tx?.Dispose(); pg?.Dispose(); } catch { }
            client.Close();
            if (Program.Verbose) Program.Log($"[{spid}] closed");
        }
    }

    void ReadLoop()
    {
        try
        {
            while (true)
            {
                var m = Tds.ReadMessage(net);
                if (m == null) break;
                if (m.Type == Tds.Attention) { attention = true; if (Program.Verbose) Program.Log($"[{spid}] attention"); try { running?.Cancel(); } catch { } }
                queue.Add(m);
            }
        }
        catch (Exception) { }
        try { queue.CompleteAdding(); running?.Cancel(); } catch { }
    }

    void PreLoginReply()
    {
        // Options VERSION, ENCRYPTION (2 = not supported, so no TLS), INSTOPT, THREADID, MARS, then the terminator.
        var opts = new (byte Id, byte[] Data)[]
        {
            (0, new byte[] { 11, 0, 0x0C, 0x38, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (3, new byte[4]), (4, new byte[] { 0 }),
        };
        int offset = opts.Length * 5 + 1;
        foreach (var (id, data) in opts) { w.Byte(id); w.Byte((byte)(offset >> 8)); w.Byte((byte)offset); w.Byte(0); w.Byte((byte)data.Length); offset += data.Length; }
        w.Byte(0xFF);
        foreach (var (_, data) in opts) w.Bytes(data);
        w.EndMessage();
    }

    bool Login(TdsMessage m)
    {
        var d = m.Data;
        var r = new TdsReader(d);
        string Field(int at, bool password = false)
        {
            r.Pos = at; int off = r.UShort(), len = r.UShort();
            var b = d.AsSpan(off, len * 2).ToArray();
            if (password) for (int i = 0; i < b.Length; i++) { int x = b[i] ^ 0xA5; b[i] = (byte)(((x & 0x0F) << 4) | (x >> 4)); }
            return Encoding.Unicode.GetString(b);
        }
        r.Pos = 8;
        int packetSize = r.Int();
        string user = Field(40), password = Field(44, true), app = Field(48), db = Field(68);
        var csb = new NpgsqlConnectionStringBuilder(Program.PgBase) { Username = user, Password = password, ApplicationName = "tds:" + app };
        if (db.Length > 0) csb.Database = db.ToLowerInvariant();
        try
        {
            pg = new NpgsqlConnection(csb.ConnectionString);
            pg.Open();
            try { Exec($"set time zone '{TimeZoneInfo.Local.Id.Replace("'", "''")}'"); } catch (PostgresException) { } // getdate() is the local time here
        }
        catch (Exception e)
        {
            Program.Log($"[{spid}] login failed for {user} on {db}: {e.Message}");
            w.Message(true, 18456, 1, 14, $"Login failed for user '{user}'. PostgreSQL: {e.Message}");
            w.Done(Tds.TokDone, Tds.DoneError, 0, 0);
            w.EndMessage();
            return false;
        }
        if (Program.Verbose) Program.Log($"[{spid}] login {user} to {csb.Database} ({app})");
        if (packetSize < 512 || packetSize > 32767) packetSize = 4096;
        w.EnvChange(1, db.Length > 0 ? db : csb.Database, "master");
        w.EnvChangeBytes(7, Tds.Collation, Array.Empty<byte>());
        w.EnvChange(2, "us_english", "");
        w.LoginAck("Microsoft SQL Server");
        w.EnvChange(4, packetSize.ToString(CultureInfo.InvariantCulture), "4096");
        w.Done(Tds.TokDone, 0, 0, 0);
        w.EndMessage();
        w.PacketSize = packetSize;
        return true;
    }

    bool PgBroken => pg.FullState.HasFlag(System.Data.ConnectionState.Broken) || pg.State != System.Data.ConnectionState.Open;

    void Exec(string sql) { using var c = new NpgsqlCommand(sql, pg); c.ExecuteNonQuery(); }

    byte[] TxDescriptor => BitConverter.GetBytes(txId);

    /// <summary>
    /// A reset here only rolls back the open transaction, and only when the plain reset bit is set
    /// (not reset-skip-transaction), then acknowledges with ENVCHANGE 18. This differs from SQL
    /// Server, whose connection reset also drops temporary tables and restores SET options. Here,
    /// temporary tables, settings and other state on the PostgreSQL session stay in place for the
    /// next pooled user.
    /// </summary>
    void ResetConnection(bool rollback)
    {
        if (rollback && tx != null)
        {
            try { tx.Rollback(); } catch { }
            tx.Dispose(); tx = null;
        }
        w.EnvChangeBytes(18, Array.Empty<byte>(), Array.Empty<byte>());
    }

    void Batch(byte[] data)
    {
        var r = new TdsReader(data);
        r.SkipAllHeaders();
        string sql = Encoding.Unicode.GetString(data, r.Pos, data.Length - r.Pos);
        var stmts = TSql.Translate(sql, Array.Empty<string>());
        Run(stmts, new List<(object, NpgsqlDbType)>(), Tds.TokDone, finalDone: true);
    }

    void Rpc(byte[] data)
    {
        var r = new TdsReader(data);
        r.SkipAllHeaders();
        while (r.More)
        {
            int nameLen = r.UShort();
            string proc = nameLen == 0xFFFF ? null : r.Unicode(nameLen);
            int procId = nameLen == 0xFFFF ? r.UShort() : 0;
            r.UShort(); // option flags
            var names = new List<string>();
            var values = new List<(object, NpgsqlDbType)>();
            while (r.More && r.Data[r.Pos] is not (0x80 or 0xFE or 0xFF))
            {
                string name = r.BVarChar();
                byte status = r.Byte();
                var v = r.TypedValue();
                // No RETURNVALUE token is ever written in this stub, unlike SQL Server, which
                // sends each output parameter's value back after the procedure ends. Output
                // parameters therefore come back unchanged from the server's side.
                if ((status & 1) != 0 && v.Value is DBNull) continue; // an output-only parameter: PostgreSQL functions return rows instead
                names.Add(name); values.Add(v);
            }
            string bare = proc?.Split('.').Last().Trim('[', ']').ToLowerInvariant();
            if (procId == 10 || bare == "sp_executesql")
            {
                if (values.Count == 0 || values[0].Item1 is not string stmt) throw new InvalidOperationException("sp_executesql without a statement");
                var pNames = names.Skip(2).ToList();
                var pValues = values.Skip(2).ToList();
                Run(TSql.Translate(stmt, pNames), pValues, Tds.TokDoneInProc, finalDone: false);
            }
            else if (proc == null || bare.StartsWith("sp_"))
                Fail(Tds.TokDoneProc, 0, $"system procedure {(proc ?? "#" + procId)} is not supported by this stand-in");
            else
                Run(new List<PgStatement> { TSql.ProcedureCall(proc, names) }, values, Tds.TokDoneInProc, finalDone: false);
            if (r.More) r.Byte(); // batch separator between RPCs
        }
    }

    /// <summary>Runs statements one after another. A batch ends with a DONE without MORE; an RPC with RETURNSTATUS and DONEPROC.</summary>
    void Run(List<PgStatement> stmts, List<(object Value, NpgsqlDbType Type)> values, byte doneToken, bool finalDone)
    {
        for (int i = 0; i < stmts.Count; i++)
        {
            bool last = finalDone && i == stmts.Count - 1;
            if (!Statement(stmts[i], values, doneToken, last ? (ushort)0 : Tds.DoneMore))
            {
                if (!finalDone) w.Done(Tds.TokDoneProc, Tds.DoneError, 0, 0);
                return;
            }
            w.FlushFull();
        }
        if (finalDone && stmts.Count == 0) w.Done(Tds.TokDone, 0, 0, 0);
        // The return status is always 0 here, unlike SQL Server, which reports the value of the
        // procedure's RETURN statement.
        if (!finalDone) { w.ReturnStatus(0); w.Done(Tds.TokDoneProc, 0, 0, 0); }
    }

    static ushort CurCmd(string verb) => verb switch { "select" => 0xC1, "insert" => 0xC3, "delete" => 0xC4, "update" => 0xC5, _ => 0 };

    /// <summary>Runs one statement on PostgreSQL and writes its rows and DONE; on error writes ERROR and a DONE with the error bit (batch) and returns false.</summary>
    bool Statement(PgStatement st, List<(object Value, NpgsqlDbType Type)> values, byte doneToken, ushort more)
    {
        if (Program.Verbose) Program.Log($"[{spid}] {st.Sql}" + (st.Args.Count > 0 ? "  -- " + string.Join(", ", st.Args.Select(a => Show(values[a].Value))) : ""));
        // Inside a transaction, a savepoint per statement keeps SQL Server's behaviour: a failed statement does not doom the transaction.
        const string sp = "tds_statement";
        try
        {
            tx?.Save(sp);
            using var cmd = new NpgsqlCommand(st.Sql, pg) { CommandTimeout = 0 };
            foreach (int a in st.Args) cmd.Parameters.Add(new NpgsqlParameter { Value = values[a].Value ?? DBNull.Value, NpgsqlDbType = values[a].Type });
            running = cmd;
            if (attention) throw new OperationCanceledException();
            List<Col> cols = null;
            var rows = new List<object[]>();
            long affected;
            using (var r = cmd.ExecuteReader())
            {
                if (r.FieldCount > 0)
                {
                    cols = Describe(r);
                    while (!attention && r.Read())
                    {
                        var row = new object[cols.Count];
                        for (int i = 0; i < row.Length; i++) row[i] = Read(r, i, cols[i]);
                        rows.Add(row);
                    }
                }
                r.Close();
                affected = r.RecordsAffected;
            }
            running = null;
            tx?.Release(sp);
            ushort status = (ushort)(more | (tx != null ? Tds.DoneInXact : 0));
            if (cols != null)
            {
                // Declared numeric columns without precision and scale were given scale 255 in
                // Describe. Here that scale becomes the largest scale among the returned values,
                // capped at 28. For example, the values 1.5 and 2.125 give scale 3. SQL Server
                // instead sends the column's declared scale before any row.
                foreach (var c in cols.Where(c => c.Scale == 255))
                {
                    int k = cols.IndexOf(c);
                    c.Scale = (byte)Math.Min(28, rows.Select(x => x[k] is decimal d ? TdsWriter.ScaleOf(d) : 0).DefaultIfEmpty(0).Max());
                }
                w.ColMetadata(cols);
                // All rows are read from PostgreSQL before COLMETADATA is written, unlike SQL
                // Server, which streams rows as it produces them. A large result is held whole in
                // memory, and the client receives its first row only after PostgreSQL has
                // delivered the last.
                foreach (var row in rows) { w.Row(cols, row); w.FlushFull(); }
                w.Done(doneToken, (ushort)(status | Tds.DoneCount), CurCmd(st.Verb), affected >= 0 ? affected : rows.Count);
            }
            else
                w.Done(doneToken, (ushort)(status | (affected >= 0 ? Tds.DoneCount : 0)), CurCmd(st.Verb), Math.Max(affected, 0));
            return true;
        }
        catch (Exception e) when (e is not IOException) // PostgreSQL errors, cancellation, values Npgsql cannot convert
        {
            running = null;
            if (tx != null) try { tx.Rollback(sp); } catch (Exception) { }
            string msg = e is PostgresException pe ? $"{pe.SqlState}: {pe.MessageText}" + (pe.Detail != null ? " DETAIL: " + pe.Detail : "") + (pe.Hint != null ? " HINT: " + pe.Hint : "") : e.Message;
            if (attention && e is OperationCanceledException or PostgresException { SqlState: "57014" }) msg = "Operation cancelled by user.";
            Program.Log($"[{spid}] error: {msg} in: {st.Sql}");
            // Severity 20 when the PostgreSQL connection broke: SqlClient then drops this connection instead of pooling it.
            w.Message(true, e is PostgresException ? 50000 : 50001, 1, PgBroken ? (byte)20 : (byte)16, msg);
            if (doneToken == Tds.TokDone) w.Done(Tds.TokDone, Tds.DoneError, CurCmd(st.Verb), 0);
            return false;
        }
    }

    static string Show(object v) => v switch { null or DBNull => "NULL", string s => "'" + (s.Length > 60 ? s[..60] + "…" : s) + "'", byte[] b => $"<{b.Length} bytes>", _ => Convert.ToString(v, CultureInfo.InvariantCulture) };

    /// <summary>The TDS column for each PostgreSQL column, so that the client sees the .NET type it expects.</summary>
    static List<Col> Describe(NpgsqlDataReader r)
    {
        var cols = new List<Col>();
        for (int i = 0; i < r.FieldCount; i++)
        {
            string dn = r.GetDataTypeName(i);
            var facets = Facets(dn);
            var t = r.GetFieldType(i);
            var c = new Col { Name = r.GetName(i) };
            if (t == typeof(int)) c.Kind = Col.K.Int4;
            else if (t == typeof(long)) c.Kind = Col.K.Int8;
            else if (t == typeof(short)) c.Kind = Col.K.Int2;
            else if (t == typeof(bool)) c.Kind = Col.K.Bit;
            else if (t == typeof(double)) c.Kind = Col.K.Flt8;
            else if (t == typeof(float)) c.Kind = Col.K.Flt4;
            else if (t == typeof(decimal))
            {
                c.Kind = Col.K.Decimal;
                if (facets.Length == 2 && facets[0] <= 38) { c.Prec = (byte)facets[0]; c.Scale = (byte)facets[1]; }
                else { c.Prec = 38; c.Scale = 255; }
            }
            else if (t == typeof(byte[])) c.Kind = Col.K.VarBinMax;
            else if (t == typeof(DateTime)) c.Kind = Col.K.DateTime2;
            else if (t == typeof(DateOnly)) c.Kind = Col.K.Date;
            else if (t == typeof(TimeOnly)) c.Kind = Col.K.Time;
            else if (t == typeof(Guid)) c.Kind = Col.K.Guid;
            else if (t == typeof(string) && facets.Length == 1 && facets[0] is > 0 and <= 4000) { c.Kind = Col.K.NVarChar; c.Len = facets[0]; }
            else c.Kind = Col.K.NVarCharMax; // text, unbounded varchar, and anything else as its text
            cols.Add(c);
        }
        return cols;
    }

    static int[] Facets(string dataTypeName)
    {
        int open = dataTypeName.IndexOf('('), close = dataTypeName.IndexOf(')');
        if (open < 0 || close < open) return Array.Empty<int>();
        return dataTypeName[(open + 1)..close].Split(',').Select(x => int.TryParse(x.Trim(), out var n) ? n : -1).ToArray();
    }

    static object Read(NpgsqlDataReader r, int i, Col c)
    {
        if (r.IsDBNull(i)) return DBNull.Value;
        switch (c.Kind)
        {
            case Col.K.DateTime2: { var dt = r.GetDateTime(i); return dt.Kind == DateTimeKind.Utc ? dt.ToLocalTime() : dt; }
            case Col.K.Date: return r.GetFieldValue<DateOnly>(i).ToDateTime(TimeOnly.MinValue);
            case Col.K.Time: return r.GetFieldValue<TimeOnly>(i).ToTimeSpan();
            case Col.K.NVarChar:
            case Col.K.NVarCharMax:
                var v = r.GetValue(i);
                return v switch
                {
                    string s => s,
                    Array a => "{" + string.Join(",", a.Cast<object>().Select(x => Convert.ToString(x, CultureInfo.InvariantCulture))) + "}",
                    _ => Convert.ToString(v, CultureInfo.InvariantCulture),
                };
            default: return r.GetValue(i);
        }
    }

    void Fail(byte doneToken, ushort curCmd, string message)
    {
        w.Message(true, 50001, 1, 16, message);
        w.Done(doneToken, Tds.DoneError, curCmd, 0);
    }

    /// <summary>
    /// Indexed by the isolation byte of TM_BEGIN_XACT. Byte 0 means "no change" to SQL Server but
    /// begins READ COMMITTED here. Byte 5, snapshot, becomes REPEATABLE READ, which PostgreSQL runs
    /// as snapshot isolation. Bytes past the table fall back to index 0.
    /// </summary>
    static readonly System.Data.IsolationLevel[] Isolation =
    {
        System.Data.IsolationLevel.ReadCommitted, System.Data.IsolationLevel.ReadUncommitted, System.Data.IsolationLevel.ReadCommitted,
        System.Data.IsolationLevel.RepeatableRead, System.Data.IsolationLevel.Serializable, System.Data.IsolationLevel.RepeatableRead,
    };

    /// <summary>TransactionManagerRequest: begin, commit, rollback, save, each answered with the transaction ENVCHANGE SqlClient expects.</summary>
    void TransactionRequest(byte[] data)
    {
        var r = new TdsReader(data);
        r.SkipAllHeaders();
        int request = r.UShort();
        // Transaction names here are B_VARCHAR-like but counted in bytes, not characters.
        string Name() { int n = r.More ? r.Byte() : 0; return r.Unicode(n / 2); }
        try
        {
            switch (request)
            {
                case 5: // TM_BEGIN_XACT
                {
                    byte iso = r.Byte();
                    Begin(iso, Name());
                    break;
                }
                case 7: case 8: // TM_COMMIT_XACT, TM_ROLLBACK_XACT
                {
                    string name = Name();
                    byte flags = r.More ? r.Byte() : (byte)0;
                    // Rollback(name) of a savepoint; the transaction's own name (or none) ends the transaction.
                    if (request == 8 && name.Length > 0 && tx != null && !name.Equals(txName, StringComparison.OrdinalIgnoreCase)) { tx.Rollback(name); break; }
                    var old = TxDescriptor;
                    if (tx != null)
                    {
                        if (Program.Verbose) Program.Log($"[{spid}] {(request == 7 ? "commit" : "rollback")}");
                        try { if (request == 7) tx.Commit(); else tx.Rollback(); }
                        finally { tx.Dispose(); tx = null; }
                    }
                    w.EnvChangeBytes(request == 7 ? (byte)9 : (byte)10, Array.Empty<byte>(), old);
                    if ((flags & 1) != 0) { byte iso = r.Byte(); Begin(iso, Name()); }
                    break;
                }
                case 9: // TM_SAVE_XACT
                    if (tx == null) throw new InvalidOperationException("no transaction is open");
                    tx.Save(Name());
                    break;
                default:
                    Fail(Tds.TokDone, 0, $"transaction manager request {request} is not supported by this stand-in");
                    return;
            }
            w.Done(Tds.TokDone, 0, 0, 0);
        }
        catch (NpgsqlException e)
        {
            Fail(Tds.TokDone, 0, e is PostgresException pe ? $"{pe.SqlState}: {pe.MessageText}" : e.Message);
        }
    }

    void Begin(byte iso, string name)
    {
        txName = name;
        if (tx != null) throw new InvalidOperationException("a transaction is already open on this connection");
        tx = pg.BeginTransaction(Isolation[iso < Isolation.Length ? iso : 0]);
        txId++;
        if (Program.Verbose) Program.Log($"[{spid}] begin transaction");
        w.EnvChangeBytes(8, TxDescriptor, Array.Empty<byte>());
    }
}
