// Stand-in for SQL Server: one client connection, speaking TDS 7.4 without encryption.
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

public class TdsSession
{
    /// <summary>
    /// The packet size is fixed at 4096 and announced at login whatever size the client's login
    /// asked for. SQL Server instead accepts the size the client requests.
    /// </summary>
    private const int PacketSize = 4096;
    private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    private readonly TcpClient _client;
    private readonly Stream _stream;
    private readonly Catalogs _catalogs;
    private readonly string _user, _password;
    private Engine _engine;

    public TdsSession(TcpClient client, Catalogs catalogs, string user, string password)
    {
        _client = client;
        _stream = client.GetStream();
        _catalogs = catalogs;
        _user = user;
        _password = password;
    }

    public void Run()
    {
        try
        {
            while (Read() is var (type, data) && data != null)
            {
                switch (type)
                {
                    case 0x12: // prelogin: version, encryption not supported, no instance, no MARS
                        Send(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2, 0, 0 });
                        break;
                    case 0x10:
                        if (!Login(data)) return;
                        break;
                    case 0x01: // SQL batch: headers, then the text
                        Execute(Encoding.Unicode.GetString(data, BitConverter.ToInt32(data, 0), data.Length - BitConverter.ToInt32(data, 0)), new(), false);
                        break;
                    case 0x03:
                        Rpc(data);
                        break;
                    case 0x06: // attention
                        var w = new Writer();
                        w.Done(0xFD, 0x20, 0, 0);
                        Send(w.ToArray());
                        break;
                }
            }
        }
        catch (IOException) { }
        finally
        {
            _engine?.Dispose();
            _client.Dispose();
        }
    }

    private bool Login(byte[] d)
    {
        string Text(int at) => Encoding.Unicode.GetString(d, BitConverter.ToUInt16(d, at), BitConverter.ToUInt16(d, at + 2) * 2);
        var pw = d.Skip(BitConverter.ToUInt16(d, 44)).Take(BitConverter.ToUInt16(d, 46) * 2)
            .Select(b => (byte)((b ^ 0xA5) << 4 & 0xF0 | (b ^ 0xA5) >> 4)).ToArray();
        string user = Text(40), database = Text(68);
        database = database.Length == 0 ? "master" : database;
        var w = new Writer();
        if (user != _user || Encoding.Unicode.GetString(pw) != _password)
        {
            w.Error(18456, 14, $"Login failed for user '{user}'.");
        }
        else if (!_catalogs.Exists(database))
        {
            w.Error(4060, 11, $"Cannot open database \"{database}\" requested by the login. The login failed.");
        }
        else
        {
            _engine = new Engine(_catalogs, database);
            w.EnvChange(1, database, "master");
            w.Byte(0xE3); w.Short(8); w.Byte(7); w.Byte(5); w.Bytes(Collation); w.Byte(0);
            var ack = new Writer();
            ack.Byte(1); ack.Bytes(new byte[] { 0x74, 0, 0, 4 }); ack.BText("SQL Server"); ack.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
            w.Byte(0xAD); w.Short(ack.Length); w.Bytes(ack.ToArray());
            w.EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
        }
        w.Done(0xFD, _engine == null ? 2 : 0, 0, 0);
        Send(w.ToArray());
        return _engine != null;
    }

    /// <summary>
    /// Only sp_executesql is served: its first argument is the statement, the second declares the
    /// parameters, and the rest are their values.
    /// </summary>
    private void Rpc(byte[] d)
    {
        int p = BitConverter.ToInt32(d, 0);
        int nameLength = BitConverter.ToUInt16(d, p);
        p += 2;
        string proc = nameLength == 0xFFFF ? (BitConverter.ToUInt16(d, p) == 10 ? "sp_executesql" : "?") : Encoding.Unicode.GetString(d, p, nameLength * 2);
        p += (nameLength == 0xFFFF ? 2 : nameLength * 2) + 2;
        var args = new List<(string Name, object Value)>();
        while (p < d.Length)
        {
            string name = Encoding.Unicode.GetString(d, p + 1, d[p] * 2);
            p += 2 + d[p] * 2;
            args.Add((name, ReadValue(d, ref p)));
        }
        if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || args.Count == 0)
        {
            var w = new Writer();
            w.Error(2812, 16, $"Could not find stored procedure '{proc}'.");
            w.Done(0xFE, 2, 0, 0);
            Send(w.ToArray());
            return;
        }
        Execute((string)args[0].Value, args.Skip(2).ToDictionary(a => a.Name, a => a.Value), true);
    }

    private static object ReadValue(byte[] d, ref int p)
    {
        byte type = d[p++];
        switch (type)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6F: // int, bit, float, datetime
            {
                p++;
                int length = d[p++];
                p += length;
                if (length == 0) return null;
                int at = p - length;
                return type switch
                {
                    0x6D => length == 8 ? BitConverter.ToDouble(d, at) : BitConverter.ToSingle(d, at),
                    0x6F => Engine.ToJulian(new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(d, at)).AddMilliseconds(BitConverter.ToUInt32(d, at + 4) / 0.3)),
                    _ => length switch { 1 => d[at], 2 => BitConverter.ToInt16(d, at), 4 => BitConverter.ToInt32(d, at), _ => (object)BitConverter.ToInt64(d, at) },
                };
            }
            case 0x6A: case 0x6C: // decimal, numeric
            {
                byte scale = d[p + 2];
                int length = d[p + 3];
                p += 4 + length;
                if (length == 0) return null;
                var bytes = new byte[16];
                Array.Copy(d, p - length + 1, bytes, 0, length - 1);
                var value = new decimal(BitConverter.ToInt32(bytes, 0), BitConverter.ToInt32(bytes, 4), BitConverter.ToInt32(bytes, 8), d[p - length] == 0, scale);
                // Decimal and numeric parameters are passed on as double, so digits beyond double
                // precision are lost. SQL Server keeps them as exact decimals.
                return (double)value;
            }
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD: // text and binary
            {
                int max = BitConverter.ToUInt16(d, p);
                p += type >= 0xE7 || type == 0xA7 || type == 0xAF ? 7 : 2;
                byte[] bytes;
                if (max == 0xFFFF)
                {
                    ulong total = BitConverter.ToUInt64(d, p);
                    p += 8;
                    if (total == ulong.MaxValue) return null;
                    var ms = new MemoryStream();
                    for (int chunk; (chunk = BitConverter.ToInt32(d, p)) != 0; p += 4 + chunk) ms.Write(d, p + 4, chunk);
                    p += 4;
                    bytes = ms.ToArray();
                }
                else
                {
                    int length = BitConverter.ToUInt16(d, p);
                    p += 2;
                    if (length == 0xFFFF) return null;
                    bytes = d.AsSpan(p, length).ToArray();
                    p += length;
                }
                return type switch { 0xE7 or 0xEF => Encoding.Unicode.GetString(bytes), 0xA7 or 0xAF => Encoding.Latin1.GetString(bytes), _ => bytes };
            }
            default:
                // Any other parameter type throws here. Run catches only IOException, so the
                // exception leaves Run after the connection is closed. SQL Server accepts these
                // types.
                throw new NotSupportedException($"Parameter type 0x{type:X2} is not served by the stand-in.");
        }
    }

    private void Execute(string sql, Dictionary<string, object> parameters, bool rpc)
    {
        var results = new List<Result>();
        Exception error = null;
        try
        {
            _engine.Execute(sql, parameters, results);
        }
        catch (Exception ex)
        {
            error = ex;
            Console.WriteLine($"ERROR {ex.Message} IN {sql}");
        }
        byte done = rpc ? (byte)0xFF : (byte)0xFD;
        var w = new Writer();
        foreach (var r in results)
        {
            if (r.Names != null)
            {
                w.Columns(r);
                foreach (var row in r.Rows) w.Row(r, row);
                w.Done(done, 0x11, 0xC1, r.Rows.Count);
            }
            else
            {
                w.Done(done, 0x11, 0xC3, r.Count);
            }
        }
        if (error != null)
        {
            // Only two message texts get their own numbers; every other failure is reported as
            // 102. SQL Server gives each kind of failure its own error number.
            int number = error.Message.Contains("no such table") ? 208 : error.Message.Contains("no such column") ? 207 : 102;
            w.Error(number, 16, error.Message);
        }
        if (rpc)
        {
            w.Byte(0x79); w.Int(error == null ? 0 : -6);
            w.Done(0xFE, error == null ? 0 : 2, 0, 0);
        }
        else
        {
            w.Done(0xFD, error == null ? 0 : 2, 0, 0);
        }
        Send(w.ToArray());
    }

    private (byte, byte[]) Read()
    {
        var message = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            if (_stream.ReadAtLeast(header, 8, false) < 8) return (0, null);
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            _stream.ReadExactly(body);
            message.Write(body);
            if ((header[1] & 1) != 0) return (header[0], message.ToArray());
        }
    }

    /// <summary>
    /// Sends a reply as tabular-result packets of the negotiated size.
    /// </summary>
    private void Send(byte[] payload)
    {
        int chunk = PacketSize - 8;
        for (int at = 0, id = 1; at < payload.Length || at == 0; at += chunk, id++)
        {
            int length = Math.Min(chunk, payload.Length - at);
            bool last = at + length >= payload.Length;
            _stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)id, 0 });
            _stream.Write(payload, at, length);
            if (last) break;
        }
    }

    /// <summary>
    /// Builds the token stream of a reply.
    /// </summary>
    private class Writer
    {
        private readonly MemoryStream _ms = new();
        public int Length => (int)_ms.Length;
        public byte[] ToArray() => _ms.ToArray();
        public void Byte(int b) => _ms.WriteByte((byte)b);
        public void Bytes(byte[] b) => _ms.Write(b);
        public void Short(int v) => Bytes(BitConverter.GetBytes((ushort)v));
        public void Int(int v) => Bytes(BitConverter.GetBytes(v));
        public void BText(string s) { Byte(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public void UsText(string s) { Short(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

        public void Done(byte token, int status, int command, long count)
        {
            Byte(token); Short(status); Short(command); Bytes(BitConverter.GetBytes(count));
        }

        public void EnvChange(int type, string value, string old)
        {
            Byte(0xE3); Short(3 + 2 * (value.Length + old.Length)); Byte(type); BText(value); BText(old);
        }

        public void Error(int number, int severity, string message)
        {
            message = message.Length > 2000 ? message[..2000] : message;
            Byte(0xAA); Short(4 + 1 + 1 + 2 + message.Length * 2 + 1 + 2 * 10 + 1 + 4);
            Int(number); Byte(1); Byte(severity); UsText(message); BText("STANDIN123"); Byte(0); Int(1);
        }

        public void Columns(Result r)
        {
            Byte(0x81); Short(r.Names.Length);
            for (int i = 0; i < r.Names.Length; i++)
            {
                Int(0); Short(1);
                switch (r.Types[i])
                {
                    case 'i': Byte(0x26); Byte(4); break;
                    case 'l': Byte(0x26); Byte(8); break;
                    case 'f': Byte(0x6D); Byte(8); break;
                    case 'd': Byte(0x6F); Byte(8); break;
                    default: Byte(0xE7); Short(8000); Bytes(Collation); break;
                }
                BText(r.Names[i]);
            }
        }

        public void Row(Result r, object[] row)
        {
            Byte(0xD1);
            for (int i = 0; i < row.Length; i++)
            {
                var v = row[i];
                if (r.Types[i] == 's')
                {
                    if (v == null) { Short(0xFFFF); continue; }
                    var text = Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
                    // Text longer than 4000 characters is cut, and every text column is described
                    // with a fixed 8000-byte length. SQL Server returns longer values in full.
                    var bytes = Encoding.Unicode.GetBytes(text.Length > 4000 ? text[..4000] : text);
                    Short(bytes.Length); Bytes(bytes);
                }
                else if (v == null) Byte(0);
                else if (r.Types[i] == 'i') { Byte(4); Int(Convert.ToInt32(v)); }
                else if (r.Types[i] == 'l') { Byte(8); Bytes(BitConverter.GetBytes(Convert.ToInt64(v))); }
                else if (r.Types[i] == 'f') { Byte(8); Bytes(BitConverter.GetBytes(Convert.ToDouble(v))); }
                else
                {
                    var date = v is string s ? DateTime.Parse(s) : Engine.FromJulian(Convert.ToDouble(v));
                    Byte(8); Int((date.Date - new DateTime(1900, 1, 1)).Days); Int((int)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3));
                }
            }
        }
    }
}
