// Stand-in for Microsoft SQL Server: speaks the server's side of TDS 7.4, as much of it as Mono's
// System.Data.SqlClient uses, and hands the SQL on to PostgreSQL on this machine, which does the work.
// Usage: sqlserver [port (1433)] [folder of the schema's .sql files, for the case of column names]
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
var listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 1433);
string schema = args.Length > 1 ? string.Join("\n", Directory.GetFiles(args[1], "*.sql").Select(File.ReadAllText)) : "";
listener.Start();
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() =>
    {
        try { new Session(client.GetStream(), schema).Run(); }
        catch (Exception e) when (e is IOException || e is EndOfStreamException) { }
        finally { client.Close(); }
    }).Start();
}

class Session
{
    const ushort More = 1, Failed = 2, Count = 0x10;
    // Hungarian_CI_AS: LCID 0x040E, case-, kana- and width-insensitive; its code page is 1250.
    static readonly byte[] collation = { 0x0E, 0x04, 0xD0, 0x00, 0x00 };
    static readonly Encoding ansi = Encoding.GetEncoding(1250);
    readonly Stream stream;
    readonly string schema;
    readonly MemoryStream buffer = new MemoryStream();
    readonly BinaryWriter w;
    NpgsqlConnection pg;
    bool inTran;
    long tranId;
    byte packetId;

    public Session(Stream stream, string schema)
    {
        this.stream = stream;
        this.schema = schema;
        w = new BinaryWriter(buffer);
    }

    public void Run()
    {
        Read(out _, out _);
        // PRELOGIN answer: VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS, terminator.
        byte[] options = { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF };
        w.Write(options);
        w.Write(new byte[] { 15, 0, 7, 0xD0, 0, 0, 2, 0, 0 });
        Send();
        if (!Login(Read(out _, out _)))
        {
            return;
        }
        while (true)
        {
            byte type, status;
            byte[] data = Read(out type, out status);
            var r = new BinaryReader(new MemoryStream(data));
            try
            {
                // A pooled connection handed to its next user: what it left open is rolled back.
                if ((status & 8) != 0 && inTran)
                {
                    Exec("ROLLBACK");
                    inTran = false;
                }
                r.BaseStream.Position = r.ReadUInt32();
                // Any other packet type, such as an attention (cancel), gets only an empty reply
                // packet in this stub, whereas SQL Server acknowledges an attention with a DONE
                // token flagged for it.
                if (type == 1)
                {
                    Batch(Encoding.Unicode.GetString(r.ReadBytes(data.Length)));
                    Done(0xFD, 0, 0);
                }
                else if (type == 3)
                {
                    Rpc(r);
                    Done(0xFE, 0, 0);
                }
                else if (type == 14)
                {
                    Transaction(r.ReadUInt16());
                    Done(0xFD, 0, 0);
                }
            }
            catch (Exception e) when (!(e is IOException))
            {
                buffer.SetLength(0);
                // Every failing statement becomes error 50000 with state 1 and class 16 in this
                // stub, whereas SQL Server gives each kind of error its own number.
                Error(e is PostgresException p ? p.MessageText : e.Message, 50000);
                Done(0xFD, Failed, 0);
            }
            Send();
        }
    }

    bool Login(byte[] d)
    {
        Func<int, string> text = i => Encoding.Unicode.GetString(d, BitConverter.ToUInt16(d, i), BitConverter.ToUInt16(d, i + 2) * 2);
        // The password travels with each byte's nibbles swapped and XORed with 0xA5.
        byte[] pw = d.Skip(BitConverter.ToUInt16(d, 44)).Take(BitConverter.ToUInt16(d, 46) * 2).Select(b => (byte)(((b ^ 0xA5) << 4 | (b ^ 0xA5) >> 4) & 0xFF)).ToArray();
        var csb = new NpgsqlConnectionStringBuilder
        {
            Host = "127.0.0.1", Username = text(40), Password = Encoding.Unicode.GetString(pw), Database = text(68),
            Pooling = false, SearchPath = "dbo,public", Options = "-c datestyle=ISO,MDY"
        };
        try
        {
            pg = new NpgsqlConnection(csb.ConnectionString);
            pg.Open();
        }
        catch (Exception e)
        {
            Error("Login failed for user '" + csb.Username + "'. " + e.Message, 18456);
            Done(0xFD, Failed, 0);
            Send();
            return false;
        }
        // Whatever TDS version, packet size or language the login asks for, the answer is always
        // TDS 7.4, and no database, language or packet-size environment change is sent, though SQL
        // Server sends them.
        Env(7, collation, new byte[0]);
        Token(0xAD, b =>
        {
            b.Write((byte)1);
            b.Write(new byte[] { 0x74, 0, 0, 4 });
            BVar(b, "Microsoft SQL Server");
            b.Write(new byte[] { 15, 0, 7, 0xD0 });
        });
        Done(0xFD, 0, 0);
        Send();
        return true;
    }

    void Batch(string sql)
    {
        // A batch whose first word names a procedure (with or without EXEC) calls it with the rest as arguments.
        var m = Regex.Match(sql, @"^\s*(?:exec(?:ute)?\s+)?(?:dbo\.)?(\w+)\s*(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        var isProc = new NpgsqlCommand("SELECT count(*) FROM pg_proc WHERE proname = lower(@n) AND pronamespace = 'dbo'::regnamespace", pg);
        isProc.Parameters.AddWithValue("n", m.Groups[1].Value);
        if (m.Success && (long)isProc.ExecuteScalar() > 0)
        {
            Run(() => Call(m.Groups[1].Value, m.Groups[2].Value, new List<object>()));
        }
        else
        {
            Run(() => Query(new NpgsqlCommand(sql, pg), 0xFD));
        }
    }

    void Rpc(BinaryReader r)
    {
        ushort length = r.ReadUInt16();
        // Of the numbered system procedures, only sp_executesql is known here; any other id gives
        // an empty name, unlike SQL Server, which runs each of them.
        string name = length == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "") : Encoding.Unicode.GetString(r.ReadBytes(length * 2));
        r.ReadUInt16();
        var names = new List<string>();
        var values = new List<object>();
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            names.Add(Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)));
            r.ReadByte();
            values.Add(Value(r) ?? DBNull.Value);
        }
        if (name == "sp_executesql")
        {
            // The second value, the parameter declarations, is never read here: each later value
            // is bound by name as sent, while SQL Server checks the values against those
            // declarations.
            var cmd = new NpgsqlCommand((string)values[0], pg);
            for (int i = 2; i < values.Count; i++)
            {
                cmd.Parameters.AddWithValue(names[i], values[i]);
            }
            Run(() => Query(cmd, 0xFF));
        }
        else
        {
            // Parameter names are dropped and the values are passed by position, unlike SQL
            // Server, which binds named procedure arguments by name.
            string list = string.Join(", ", values.Select((v, i) => "$" + (i + 1)));
            Run(() => Call(Regex.Match(name, @"\w+(?=\]?$)").Value, list, values));
        }
    }

    void Transaction(ushort request)
    {
        byte[] id = BitConverter.GetBytes(tranId), none = new byte[0];
        // Only begin, commit and rollback requests are acted on; any other transaction-manager
        // request gets a plain DONE here and changes nothing.
        if (request == 5)
        {
            Exec("BEGIN");
            inTran = true;
            Env(8, BitConverter.GetBytes(++tranId), none);
        }
        else if (request == 7 || request == 8)
        {
            inTran = false;
            Exec(request == 7 ? "COMMIT" : "ROLLBACK");
            Env((byte)(request == 7 ? 9 : 10), none, id);
        }
    }

    // As in SQL Server, a failing statement is undone alone: inside a transaction it gets a savepoint.
    void Run(Action statement)
    {
        Exec(inTran ? "SAVEPOINT s" : "BEGIN");
        try
        {
            statement();
        }
        catch
        {
            Exec(inTran ? "ROLLBACK TO SAVEPOINT s; RELEASE SAVEPOINT s" : "ROLLBACK");
            throw;
        }
        Exec(inTran ? "RELEASE SAVEPOINT s" : "COMMIT");
    }

    // A procedure is the function of that name: its integer result is the RETURN value, and the rows
    // it changed (told by this transaction's table statistics) are the statement's row count.
    void Call(string name, string arguments, List<object> values)
    {
        const string changed = "SELECT coalesce(sum(n_tup_ins + n_tup_upd + n_tup_del), 0)::bigint FROM pg_stat_xact_user_tables";
        long before = (long)new NpgsqlCommand(changed, pg).ExecuteScalar();
        var cmd = new NpgsqlCommand("SELECT dbo." + name + "(" + arguments + ")", pg);
        foreach (object v in values)
        {
            cmd.Parameters.Add(new NpgsqlParameter { Value = v });
        }
        object result = cmd.ExecuteScalar();
        Done(0xFF, More | Count, (long)new NpgsqlCommand(changed, pg).ExecuteScalar() - before);
        w.Write((byte)0x79);
        w.Write(result is int || result is long ? Convert.ToInt32(result) : 0);
    }

    void Query(NpgsqlCommand cmd, byte done)
    {
        using (var rd = cmd.ExecuteReader())
        {
            long rows = 0;
            if (rd.FieldCount > 0)
            {
                w.Write((byte)0x81);
                w.Write((ushort)rd.FieldCount);
                for (int i = 0; i < rd.FieldCount; i++)
                {
                    w.Write(0);
                    w.Write((ushort)1);
                    Type t = rd.GetFieldType(i);
                    // Only integers and dates keep their types; every other column, bit or decimal
                    // alike, is described as nvarchar(max) text, whereas SQL Server reports each
                    // column's own type.
                    if (t == typeof(int) || t == typeof(long))
                    {
                        w.Write(new byte[] { 0x26, (byte)(t == typeof(long) ? 8 : 4) });
                    }
                    else if (t == typeof(DateTime))
                    {
                        w.Write(new byte[] { 0x6F, 8 });
                    }
                    else
                    {
                        w.Write(new byte[] { 0xE7, 0xFF, 0xFF });
                        w.Write(collation);
                    }
                    // PostgreSQL folds names to lower case; they come back as the SQL or the schema writes them.
                    Match m = Regex.Match(cmd.CommandText + "\n" + schema, @"\b" + Regex.Escape(rd.GetName(i)) + @"\b", RegexOptions.IgnoreCase);
                    BVar(w, m.Success ? m.Value : rd.GetName(i));
                }
                while (rd.Read())
                {
                    w.Write((byte)0xD1);
                    for (int i = 0; i < rd.FieldCount; i++)
                    {
                        Write(rd.GetFieldType(i), rd.GetValue(i));
                    }
                    rows++;
                }
            }
            while (rd.NextResult())
            {
            }
            Done(done, More | Count, rd.FieldCount > 0 ? rows : rd.RecordsAffected, rd.FieldCount > 0 ? (ushort)0xC1 : (ushort)0);
        }
    }

    void Write(Type t, object v)
    {
        bool isNull = v is DBNull;
        if (t == typeof(int) || t == typeof(long))
        {
            w.Write((byte)(isNull ? 0 : t == typeof(long) ? 8 : 4));
            if (!isNull && t == typeof(long))
            {
                w.Write((long)v);
            }
            else if (!isNull)
            {
                w.Write(Convert.ToInt32(v));
            }
        }
        else if (t == typeof(DateTime))
        {
            w.Write((byte)(isNull ? 0 : 8));
            if (!isNull)
            {
                // Days since 1900-01-01, then three-hundredths of a second since midnight.
                var d = (DateTime)v;
                w.Write((d.Date - new DateTime(1900, 1, 1)).Days);
                w.Write((uint)Math.Round(d.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0)));
            }
        }
        else if (isNull)
        {
            w.Write(ulong.MaxValue);
        }
        else
        {
            // nvarchar(max): the whole length, one chunk, then a zero-length chunk.
            byte[] s = Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
            w.Write((ulong)s.Length);
            if (s.Length > 0)
            {
                w.Write(s.Length);
                w.Write(s);
            }
            w.Write(0);
        }
    }

    static object Value(BinaryReader r)
    {
        byte type = r.ReadByte();
        if (type == 0x26 || type == 0x6F)
        {
            r.ReadByte();
            byte[] b = r.ReadBytes(r.ReadByte());
            if (b.Length == 0)
            {
                return null;
            }
            if (type == 0x6F)
            {
                return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0)).AddTicks((long)Math.Round(BitConverter.ToUInt32(b, 4) * (TimeSpan.TicksPerSecond / 300.0)));
            }
            return b.Length == 8 ? BitConverter.ToInt64(b, 0) : (object)BitConverter.ToInt32(b, 0);
        }
        bool unicode = type == 0xE7 || type == 0xEF || type == 0x63;
        byte[] data;
        if (type == 0x23 || type == 0x63)
        {
            r.ReadBytes(9);
            int n = r.ReadInt32();
            data = n < 0 ? null : r.ReadBytes(n);
        }
        else if (r.ReadUInt16() == 0xFFFF)
        {
            r.ReadBytes(5);
            data = r.ReadUInt64() == ulong.MaxValue ? null : Plp(r);
        }
        else
        {
            r.ReadBytes(5);
            ushort n = r.ReadUInt16();
            data = n == 0xFFFF ? null : r.ReadBytes(n);
        }
        return data == null ? null : (unicode ? Encoding.Unicode : ansi).GetString(data);
    }

    static byte[] Plp(BinaryReader r)
    {
        var all = new MemoryStream();
        for (int n = r.ReadInt32(); n != 0; n = r.ReadInt32())
        {
            all.Write(r.ReadBytes(n));
        }
        return all.ToArray();
    }

    void Exec(string sql)
    {
        new NpgsqlCommand(sql, pg).ExecuteNonQuery();
    }

    byte[] Read(out byte type, out byte status)
    {
        var all = new MemoryStream();
        var header = new byte[8];
        status = 0;
        do
        {
            stream.ReadExactly(header);
            type = header[0];
            status |= header[1];
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(body);
            all.Write(body);
        } while ((header[1] & 1) == 0);
        return all.ToArray();
    }

    void Send()
    {
        byte[] data = buffer.ToArray();
        int at = 0;
        do
        {
            int n = Math.Min(4088, data.Length - at);
            stream.Write(new byte[] { 4, (byte)(at + n == data.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, packetId++, 0 });
            stream.Write(data, at, n);
            at += n;
        } while (at < data.Length);
        buffer.SetLength(0);
    }

    void Token(byte token, Action<BinaryWriter> body)
    {
        var part = new MemoryStream();
        body(new BinaryWriter(part));
        w.Write(token);
        w.Write((ushort)part.Length);
        w.Write(part.ToArray());
    }

    void Env(byte type, byte[] now, byte[] before)
    {
        Token(0xE3, b =>
        {
            b.Write(type);
            b.Write((byte)now.Length);
            b.Write(now);
            b.Write((byte)before.Length);
            b.Write(before);
        });
    }

    void Error(string message, int number)
    {
        Token(0xAA, b =>
        {
            b.Write(number);
            b.Write((byte)1);
            b.Write((byte)16);
            b.Write((ushort)message.Length);
            b.Write(Encoding.Unicode.GetBytes(message));
            BVar(b, "");
            BVar(b, "");
            b.Write(1);
        });
    }

    void Done(byte token, ushort status, long count, ushort command = 0)
    {
        w.Write(token);
        w.Write(status);
        w.Write(command);
        w.Write(count);
    }

    static void BVar(BinaryWriter b, string s)
    {
        b.Write((byte)s.Length);
        b.Write(Encoding.Unicode.GetBytes(s));
    }
}
