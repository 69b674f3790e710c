// Stand-in for SQL Server, so that the service runs and is tested where none can be had; it is no part of the service.
// It listens on 127.0.0.1:1433, speaks the part of TDS 7.4 that the service's SqlClient calls send, and hands their SQL
// on to SQLite, in one database file that all connections share, translating the T-SQL forms that SQLite lacks.
// Usage: SqlServer <database file> <script>... (the file is made anew, then the scripts run, batches split at GO)
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

static class Program
{
    static void Main(string[] args)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        File.Delete(args[0]);
        string connectionString = new SqliteConnectionStringBuilder { DataSource = args[0] }.ToString();
        using (var db = new Database(connectionString))
            foreach (string script in args.Skip(1))
                foreach (string batch in Regex.Split(File.ReadAllText(script), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                    db.Run(batch, new Dictionary<string, object>());
        var listener = new TcpListener(IPAddress.Loopback, 1433);
        listener.Start();
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:1433");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => new Session(client, connectionString).Serve()) { IsBackground = true }.Start();
        }
    }
}

// A result column, in the TDS type that it goes back in: INTN, BITN, FLTN, DATETIMN (with their size) or NVARCHAR(max).
record Column(string Name, byte Type, byte Size);

// What one statement gave: the rows of a SELECT (Columns set), or the count of rows that it touched.
class Result
{
    public Column[] Columns;
    public List<object[]> Rows = new List<object[]>();
    public long Count;
}

// One SQLite connection that runs T-SQL batches.
class Database : IDisposable
{
    /// <summary>
    /// Procedures live only in this process's memory, shared by every connection and lost when it
    /// exits, and a second CREATE of the same name replaces the body. SQL Server keeps them in the
    /// database and refuses to create an object name that already exists.
    /// </summary>
    static readonly ConcurrentDictionary<string, string> procedures = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    const RegexOptions Text = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    readonly SqliteConnection connection;
    SqliteTransaction transaction;

    public Database(string connectionString)
    {
        connection = new SqliteConnection(connectionString);
        connection.Open();
    }

    public void Dispose()
    {
        EndTransaction(false);
        connection.Dispose();
    }

    public void BeginTransaction() => transaction = connection.BeginTransaction();

    // Commits or rolls back the open transaction, if any.
    public void EndTransaction(bool commit)
    {
        if (commit)
            transaction?.Commit();
        transaction?.Dispose();
        transaction = null;
    }

    public List<Result> Call(string procedure, Dictionary<string, object> parameters)
    {
        if (!procedures.TryGetValue(procedure, out string body))
            throw new InvalidOperationException("Could not find stored procedure '" + procedure + "'.");
        return Run(body, parameters);
    }

    // Runs a batch: CREATE PROCEDURE keeps its body; otherwise each statement runs, where SET @name = expression
    // sets that parameter and "if exists(query) statement [else statement]" runs the branch that the query picks.
    public List<Result> Run(string batch, Dictionary<string, object> parameters)
    {
        var results = new List<Result>();
        // Everything between the procedure name and AS is skipped, so declared parameters and
        // their defaults are never checked and a call gets only the values it sends. SQL Server
        // rejects a call that leaves out a parameter without a default.
        var create = Regex.Match(batch, @"^\s*CREATE\s+PROC(?:EDURE)?\s+(\S+).*?\bAS\b(.*)$", Text);
        if (create.Success)
        {
            procedures[create.Groups[1].Value] = create.Groups[2].Value;
            return results;
        }
        foreach (string part in Regex.Split(batch, @";(?=(?:[^']*'[^']*')*[^']*$)"))
        {
            string statement = part.Trim();
            // Only IF EXISTS at the start of a statement, with single statements as branches, is
            // understood here. SQL Server's other IF conditions and BEGIN...END blocks reach
            // SQLite as they are.
            var test = Regex.Match(statement, @"^if\s+exists\s*\(", Text);
            if (test.Success)
            {
                int end = test.Length, depth = 1;
                for (; depth > 0; end++)
                    depth += statement[end] == '(' ? 1 : statement[end] == ')' ? -1 : 0;
                bool exists = (long)Query("SELECT EXISTS(" + statement.Substring(test.Length, end - 1 - test.Length) + ")", parameters).Rows[0][0] != 0;
                string[] branches = new Regex(@"\belse\b", Text).Split(statement.Substring(end), 2);
                statement = exists ? branches[0].Trim() : branches.Length > 1 ? branches[1].Trim() : "";
            }
            var set = Regex.Match(statement, @"^SET\s+(@\w+)\s*=(.*)$", Text);
            if (set.Success)
                parameters[set.Groups[1].Value] = Query("SELECT " + set.Groups[2].Value, parameters).Rows[0][0];
            else if (statement != "")
                results.Add(Query(statement, parameters));
        }
        return results;
    }

    Result Query(string statement, Dictionary<string, object> parameters)
    {
        statement = Regex.Replace(statement, @"\bisnull\s*\(", "ifnull(", Text);
        statement = Regex.Replace(statement, @"\bSCOPE_IDENTITY\s*\(\s*\)", "last_insert_rowid()", Text);
        // Only this exact IDENTITY(1,1) PRIMARY KEY form is rewritten; other seeds, steps or
        // column types reach SQLite unchanged, unlike SQL Server, which accepts them.
        statement = Regex.Replace(statement, @"\bint\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)\s+PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", Text);
        var top = Regex.Match(statement, @"^(SELECT\s+)TOP\s+(\d+)", Text);
        // TOP is rewritten only as a plain number straight after the statement's first SELECT, by
        // appending LIMIT at the end. TOP after DISTINCT or in a subquery is left as it is, though
        // SQL Server accepts both.
        if (top.Success)
            statement = top.Groups[1].Value + statement.Substring(top.Length) + " LIMIT " + top.Groups[2].Value;
        using var command = connection.CreateCommand();
        command.CommandText = statement;
        command.Transaction = transaction;
        foreach (var parameter in parameters)
            command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
        using var reader = command.ExecuteReader();
        var result = new Result { Count = reader.RecordsAffected };
        if (reader.FieldCount == 0)
            return result;
        string[] types = null;
        while (reader.Read())
        {
            types ??= Enumerable.Range(0, reader.FieldCount).Select(reader.GetDataTypeName).ToArray();
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            result.Rows.Add(row);
        }
        result.Count = result.Rows.Count;
        result.Columns = Enumerable.Range(0, reader.FieldCount).Select(i => ColumnOf(reader.GetName(i), types?[i] ?? reader.GetDataTypeName(i))).ToArray();
        return result;
    }

    // The type that SQL Server would give a column of this declared type (or, without one, of SQLite's storage class).
    static Column ColumnOf(string name, string declared)
    {
        declared = declared.ToUpperInvariant();
        // Expressions without a declared type take SQLite's storage class, so an integer goes out
        // as 8 bytes and 2.5 as FLOAT, and declared DECIMAL columns go out as NVARCHAR text. SQL
        // Server would send INT, NUMERIC and DECIMAL.
        if (declared.Contains("INT"))
            return new Column(name, 0x26, declared switch { "INT" => 4, "SMALLINT" => 2, "TINYINT" => 1, _ => 8 });
        if (declared == "BIT")
            return new Column(name, 0x68, 1);
        if (declared is "FLOAT" or "REAL")
            return new Column(name, 0x6D, 8);
        if (declared.Contains("DATE"))
            return new Column(name, 0x6F, 8);
        return new Column(name, 0xE7, 0);
    }
}

// One client connection: TDS packets in, TDS tokens out.
class Session
{
    // Turkish_CI_AS, the collation announced at login: SqlClient sends VARCHAR values in its code page, 1254.
    static readonly byte[] collation = { 0x1F, 0x04, 0xD0, 0x00, 0x00 };
    static readonly Encoding ansi = Encoding.GetEncoding(1254);
    static readonly DateTime zero = new DateTime(1900, 1, 1);
    readonly TcpClient client;
    readonly Stream stream;
    readonly Database db;
    BinaryWriter w;
    long transactions;

    public Session(TcpClient client, string connectionString)
    {
        this.client = client;
        stream = client.GetStream();
        db = new Database(connectionString);
    }

    public void Serve()
    {
        using (client)
        using (db)
        {
            try
            {
                while (true)
                {
                    var header = new byte[8];
                    var payload = new MemoryStream();
                    byte status = 0;
                    do
                    {
                        stream.ReadExactly(header);
                        status |= header[1];
                        var body = new byte[(header[2] << 8 | header[3]) - 8];
                        stream.ReadExactly(body);
                        payload.Write(body);
                    } while ((header[1] & 1) == 0);
                    if ((status & 0x08) != 0)
                        db.EndTransaction(false); // a pooled connection handed out again
                    payload.Position = 0;
                    Send(Answer(header[0], new BinaryReader(payload, Encoding.Unicode)));
                }
            }
            catch (EndOfStreamException) { }
            catch (IOException) { }
        }
    }

    byte[] Answer(byte type, BinaryReader r)
    {
        var answer = new MemoryStream();
        w = new BinaryWriter(answer);
        if (type == 0x12) // PRELOGIN: version 16.0, encryption not supported
            w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
        else if (type == 0x10) // LOGIN7
        {
            EnvChange(1, Chars("WGT"), Chars("master"));
            EnvChange(7, Bytes(collation), Bytes());
            byte[] name = Chars("SQL Server stand-in");
            w.Write((byte)0xAD);
            w.Write((ushort)(9 + name.Length));
            w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
            w.Write(name);
            w.Write(new byte[] { 16, 0, 0, 0 });
            Done(0xFD, 0, 0);
        }
        else
        {
            r.BaseStream.Position = r.ReadUInt32(); // past ALL_HEADERS
            try
            {
                if (type == 0x01)
                    Results(db.Run(Encoding.Unicode.GetString(r.ReadBytes((int)r.BaseStream.Length)), new Dictionary<string, object>()), 0xFD);
                else if (type == 0x03)
                    Rpc(r);
                else
                    Transaction(r);
            }
            catch (Exception e)
            {
                answer.SetLength(0);
                // Every failure goes back with one fixed error number, state and class and
                // SQLite's own message, such as "no such table: NOWHERE". SQL Server gives each
                // error its own number and wording.
                Error(e.Message);
                Done(type == 0x03 ? (byte)0xFE : (byte)0xFD, 2, 0);
            }
        }
        return answer.ToArray();
    }

    // An RPC request: sp_executesql (ProcID 10: @stmt, @params, then the values) or a stored procedure by name.
    void Rpc(BinaryReader r)
    {
        ushort length = r.ReadUInt16();
        string procedure = length == 0xFFFF ? (r.ReadUInt16() == 10 ? null : throw new NotSupportedException("Only sp_executesql is served.")) : Encoding.Unicode.GetString(r.ReadBytes(length * 2));
        r.ReadUInt16(); // option flags
        var parameters = new List<(string Name, bool Output, Column Type, object Value)>();
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            bool output = (r.ReadByte() & 1) != 0;
            var (type, value) = Read(r);
            parameters.Add((name, output, type, value));
        }
        var values = (procedure == null ? parameters.Skip(2) : parameters).ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase);
        var results = procedure == null ? db.Run((string)parameters[0].Value, values) : db.Call(procedure, values);
        Results(results, 0xFF);
        for (int i = 0; i < parameters.Count; i++)
            if (parameters[i].Output)
            {
                w.Write((byte)0xAC); // RETURNVALUE
                w.Write((ushort)i);
                w.Write(Chars(parameters[i].Name));
                w.Write((byte)1);
                w.Write(0);
                w.Write((ushort)0);
                WriteType(parameters[i].Type);
                Write(parameters[i].Type, values[parameters[i].Name]);
            }
        Done(0xFE, 0x10, results.Sum(result => result.Count));
    }

    // A transaction manager request: begin (5), commit (7) or rollback (8), answered with its ENVCHANGE.
    void Transaction(BinaryReader r)
    {
        ushort request = r.ReadUInt16();
        byte[] descriptor = Bytes(BitConverter.GetBytes(request == 5 ? ++transactions : transactions));
        if (request == 5)
        {
            db.BeginTransaction();
            EnvChange(8, descriptor, Bytes());
        }
        else
        {
            db.EndTransaction(request == 7);
            EnvChange(request == 7 ? (byte)9 : (byte)10, Bytes(), descriptor);
        }
        Done(0xFD, 0, 0);
    }

    // Each result as COLMETADATA and ROWs, closed by a DONE (or DONEINPROC) token with its count.
    void Results(List<Result> results, byte done)
    {
        foreach (var result in results)
        {
            if (result.Columns != null)
            {
                w.Write((byte)0x81);
                w.Write((ushort)result.Columns.Length);
                foreach (var column in result.Columns)
                {
                    w.Write(0);
                    w.Write((ushort)1); // nullable
                    WriteType(column);
                    w.Write(Chars(column.Name));
                }
                foreach (var row in result.Rows)
                {
                    w.Write((byte)0xD1);
                    for (int i = 0; i < row.Length; i++)
                        Write(result.Columns[i], row[i]);
                }
            }
            Done(done, (ushort)(0x10 | (done == 0xFD && result == results.Last() ? 0 : 1)), result.Count);
        }
        if (done == 0xFD && results.Count == 0)
            Done(0xFD, 0, 0);
    }

    // Reads a parameter's TYPE_INFO and value.
    static (Column, object) Read(BinaryReader r)
    {
        byte type = r.ReadByte();
        if (type is 0xE7 or 0xA7) // NVARCHAR, VARCHAR
        {
            r.ReadBytes(7); // maximum length, collation
            ushort length = r.ReadUInt16();
            return (new Column(null, 0xE7, 0), length == 0xFFFF ? null : (type == 0xE7 ? Encoding.Unicode : ansi).GetString(r.ReadBytes(length)));
        }
        if (type is not (0x26 or 0x68 or 0x6D or 0x6F))
            throw new NotSupportedException("TDS type 0x" + type.ToString("X2") + " is not served.");
        var column = new Column(null, type, r.ReadByte());
        byte size = r.ReadByte();
        object value = size == 0 ? null : type switch
        {
            0x26 => size switch { 1 => r.ReadByte(), 2 => r.ReadInt16(), 4 => r.ReadInt32(), _ => r.ReadInt64() },
            0x68 => r.ReadByte() != 0,
            0x6D => size == 4 ? r.ReadSingle() : r.ReadDouble(),
            _ => zero.AddDays(r.ReadInt32()).AddMilliseconds(r.ReadUInt32() / 0.3)
        };
        return (column, value);
    }

    void WriteType(Column column)
    {
        w.Write(column.Type);
        if (column.Type == 0xE7)
        {
            w.Write((ushort)0xFFFF);
            w.Write(collation);
        }
        else
            w.Write(column.Size);
    }

    void Write(Column column, object value)
    {
        bool isNull = value == null || value is DBNull;
        if (column.Type == 0xE7) // in PLP chunks
        {
            if (isNull)
            {
                w.Write(ulong.MaxValue);
                return;
            }
            byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
            w.Write((ulong)text.Length);
            if (text.Length > 0)
            {
                w.Write(text.Length);
                w.Write(text);
            }
            w.Write(0);
            return;
        }
        w.Write(isNull ? (byte)0 : column.Size);
        if (isNull)
            return;
        if (column.Type == 0x26)
            w.Write(BitConverter.GetBytes(Convert.ToInt64(value)), 0, column.Size);
        else if (column.Type == 0x68)
            w.Write(Convert.ToBoolean(value));
        else if (column.Type == 0x6D)
            w.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture));
        else
        {
            var time = value as DateTime? ?? DateTime.Parse((string)value, CultureInfo.InvariantCulture);
            w.Write((time.Date - zero).Days);
            w.Write((int)Math.Round(time.TimeOfDay.TotalMilliseconds * 0.3));
        }
    }

    void EnvChange(byte type, byte[] now, byte[] before)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(1 + now.Length + before.Length));
        w.Write(type);
        w.Write(now);
        w.Write(before);
    }

    void Done(byte token, ushort status, long count)
    {
        w.Write(token);
        w.Write(status);
        w.Write((ushort)0);
        w.Write(count);
    }

    void Error(string message)
    {
        byte[] server = Chars("stand-in");
        w.Write((byte)0xAA);
        w.Write((ushort)(13 + message.Length * 2 + server.Length));
        w.Write(50000);
        w.Write((byte)1);
        w.Write((byte)16);
        w.Write((ushort)message.Length);
        w.Write(Encoding.Unicode.GetBytes(message));
        w.Write(server);
        w.Write((byte)0);
        w.Write(1);
    }

    static byte[] Chars(string text) => Encoding.Unicode.GetBytes(text).Prepend((byte)text.Length).ToArray();

    static byte[] Bytes(params byte[] bytes) => bytes.Prepend((byte)bytes.Length).ToArray();

    // Sends an answer in packets of at most 4096 bytes.
    void Send(byte[] data)
    {
        int offset = 0;
        byte id = 1;
        do
        {
            int length = Math.Min(4088, data.Length - offset);
            stream.Write(new byte[] { 4, (byte)(offset + length == data.Length ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 51, id++, 0 });
            stream.Write(data, offset, length);
            offset += length;
        } while (offset < data.Length);
    }
}
