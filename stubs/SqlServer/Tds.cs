// Stand-in for SQL Server used on this machine, handing every statement to PostgreSQL: the TDS 7.4 wire format (packets, tokens, types).
using System.Buffers.Binary;
using System.Numerics;
using System.Text;
using NpgsqlTypes;

namespace SqlServerStandIn;

/// <summary>One client message: the payload of one or more packets up to the end-of-message bit.</summary>
sealed record TdsMessage(byte Type, byte Status, byte[] Data);

static class Tds
{
    // Packet types (client side) and header status bits.
    public const byte SqlBatch = 1, Rpc = 3, Reply = 4, Attention = 6, TransMgr = 14, Login7 = 16, PreLogin = 18;
    public const byte StatusEom = 1, StatusReset = 8, StatusResetSkipTran = 16;
    // DONE status bits and tokens.
    public const ushort DoneMore = 1, DoneError = 2, DoneInXact = 4, DoneCount = 0x10, DoneAttn = 0x20;
    public const byte TokDone = 0xFD, TokDoneProc = 0xFE, TokDoneInProc = 0xFF;
    /// <summary>Latin1_General, case-insensitive, accent-sensitive (LCID 0x409, sort id 52, code page 1252).</summary>
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    /// <summary>Reads one whole message, or null when the client has gone.</summary>
    public static TdsMessage ReadMessage(Stream s)
    {
        var body = new MemoryStream();
        var header = new byte[8];
        byte type = 0, status = 0;
        bool first = true;
        while (true)
        {
            if (!ReadExactly(s, header, 8)) return null;
            int len = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
            if (len < 8) throw new IOException("bad TDS packet length " + len);
            var payload = new byte[len - 8];
            if (!ReadExactly(s, payload, payload.Length)) return null;
            if (first) { type = header[0]; status = header[1]; first = false; }
            body.Write(payload);
            if ((header[1] & StatusEom) != 0) return new TdsMessage(type, status, body.ToArray());
        }
    }

    static bool ReadExactly(Stream s, byte[] buf, int n)
    {
        for (int got = 0; got < n;)
        {
            int k = s.Read(buf, got, n - got);
            if (k <= 0) return false;
            got += k;
        }
        return true;
    }
}

/// <summary>Reads the little-endian fields of a client message.</summary>
sealed class TdsReader(byte[] data, int pos = 0)
{
    public int Pos = pos;
    public readonly byte[] Data = data;
    public bool More => Pos < Data.Length;
    public byte Byte() => Data[Pos++];
    public ushort UShort() { var v = BinaryPrimitives.ReadUInt16LittleEndian(Data.AsSpan(Pos)); Pos += 2; return v; }
    public int Int() { var v = BinaryPrimitives.ReadInt32LittleEndian(Data.AsSpan(Pos)); Pos += 4; return v; }
    public uint UInt() => (uint)Int();
    public long Long() { var v = BinaryPrimitives.ReadInt64LittleEndian(Data.AsSpan(Pos)); Pos += 8; return v; }
    public byte[] Bytes(int n) { var b = Data.AsSpan(Pos, n).ToArray(); Pos += n; return b; }
    public string Unicode(int chars) { var s = Encoding.Unicode.GetString(Data, Pos, chars * 2); Pos += chars * 2; return s; }
    public string BVarChar() => Unicode(Byte());
    public ulong ULongN(int n) { ulong v = 0; for (int i = 0; i < n; i++) v |= (ulong)Data[Pos++] << (8 * i); return v; }

    /// <summary>Skips ALL_HEADERS (its transaction descriptor is not needed: each client connection has one PostgreSQL connection).</summary>
    public void SkipAllHeaders() { int total = BinaryPrimitives.ReadInt32LittleEndian(Data.AsSpan(Pos)); Pos += total; }

    /// <summary>Reads one RPC parameter's TYPE_INFO and value, as a CLR value with the Npgsql type to send it as.</summary>
    public (object Value, NpgsqlDbType Type) TypedValue()
    {
        byte t = Byte();
        switch (t)
        {
            // Fixed-length types: no length in TYPE_INFO nor in the value.
            case 0x30: return (Byte(), NpgsqlDbType.Smallint);
            case 0x34: return ((short)UShort(), NpgsqlDbType.Smallint);
            case 0x38: return (Int(), NpgsqlDbType.Integer);
            case 0x7F: return (Long(), NpgsqlDbType.Bigint);
            case 0x32: return (Byte() != 0, NpgsqlDbType.Boolean);
            case 0x3B: return (BitConverter.Int32BitsToSingle(Int()), NpgsqlDbType.Real);
            case 0x3E: return (BitConverter.Int64BitsToDouble(Long()), NpgsqlDbType.Double);
            case 0x3D: return (DateTimeValue(8), NpgsqlDbType.Timestamp);
            case 0x3A: return (DateTimeValue(4), NpgsqlDbType.Timestamp);
            case 0x3C: return (MoneyValue(8), NpgsqlDbType.Numeric);
            case 0x7A: return (MoneyValue(4), NpgsqlDbType.Numeric);
            // Nullable fixed types: a max length in TYPE_INFO, a length byte before the value.
            case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24:
            {
                Byte();
                int n = Byte();
                var nt = t switch { 0x26 => n == 8 ? NpgsqlDbType.Bigint : n == 4 ? NpgsqlDbType.Integer : NpgsqlDbType.Smallint, 0x68 => NpgsqlDbType.Boolean,
                    0x6D => n == 4 ? NpgsqlDbType.Real : NpgsqlDbType.Double, 0x6E => NpgsqlDbType.Numeric, 0x6F => NpgsqlDbType.Timestamp, _ => NpgsqlDbType.Uuid };
                if (t == 0x26 && n == 0) nt = NpgsqlDbType.Integer;
                if (t == 0x6D && n == 0) nt = NpgsqlDbType.Double;
                if (n == 0) return (DBNull.Value, nt);
                object v = t switch
                {
                    0x26 => n switch { 1 => (short)Byte(), 2 => (short)UShort(), 4 => Int(), _ => Long() },
                    0x68 => Byte() != 0,
                    0x6D => n == 4 ? BitConverter.Int32BitsToSingle(Int()) : BitConverter.Int64BitsToDouble(Long()),
                    0x6E => MoneyValue(n),
                    0x6F => DateTimeValue(n),
                    _ => new Guid(Bytes(16)),
                };
                return (v, nt);
            }
            case 0x6A: case 0x6C: // DECIMALN / NUMERICN
            {
                Byte(); Byte(); byte scale = Byte();
                int n = Byte();
                if (n == 0) return (DBNull.Value, NpgsqlDbType.Numeric);
                bool positive = Byte() == 1;
                var mant = new BigInteger(Bytes(n - 1), isUnsigned: true);
                decimal d = mant <= new BigInteger(decimal.MaxValue)
                    ? new decimal((int)(uint)(mant & uint.MaxValue), (int)(uint)((mant >> 32) & uint.MaxValue), (int)(uint)((mant >> 64) & uint.MaxValue), !positive, scale)
                    : throw new OverflowException("decimal parameter out of range");
                return (d, NpgsqlDbType.Numeric);
            }
            case 0x28: // DATE
            {
                int n = Byte();
                return n == 0 ? (DBNull.Value, NpgsqlDbType.Date) : (DateTime.MinValue.AddDays(ULongN(3)), NpgsqlDbType.Date);
            }
            case 0x29: case 0x2A: case 0x2B: // TIME, DATETIME2, DATETIMEOFFSET
            {
                byte scale = Byte();
                int n = Byte();
                var nt = t == 0x29 ? NpgsqlDbType.Time : t == 0x2A ? NpgsqlDbType.Timestamp : NpgsqlDbType.TimestampTz;
                if (n == 0) return (DBNull.Value, nt);
                int timeLen = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
                long ticks = (long)ULongN(timeLen);
                for (int i = scale; i < 7; i++) ticks *= 10;
                if (t == 0x29) return (new TimeSpan(ticks), nt);
                var dt = DateTime.MinValue.AddDays(ULongN(3)).AddTicks(ticks);
                if (t == 0x2A) return (dt, nt);
                Pos += 2; // offset in minutes; the stored date and time are UTC
                return (DateTime.SpecifyKind(dt, DateTimeKind.Utc), nt);
            }
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: // NVARCHAR, NCHAR, VARCHAR, CHAR (strings go untyped: PostgreSQL infers)
            {
                int max = UShort(); Pos += 5;
                var b = max == 0xFFFF ? Plp() : ShortBytes();
                if (b == null) return (DBNull.Value, NpgsqlDbType.Unknown);
                return (t is 0xE7 or 0xEF ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b), NpgsqlDbType.Unknown);
            }
            case 0xA5: case 0xAD: // VARBINARY, BINARY
            {
                int max = UShort();
                var b = max == 0xFFFF ? Plp() : ShortBytes();
                return (b == null ? DBNull.Value : b, NpgsqlDbType.Bytea);
            }
            case 0x23: case 0x63: case 0x22: // TEXT, NTEXT, IMAGE
            {
                Int();
                if (t != 0x22) Pos += 5;
                int n = Int();
                if (n == -1) return (DBNull.Value, t == 0x22 ? NpgsqlDbType.Bytea : NpgsqlDbType.Unknown);
                var b = Bytes(n);
                return t switch { 0x22 => (b, NpgsqlDbType.Bytea), 0x63 => (Encoding.Unicode.GetString(b), NpgsqlDbType.Unknown), _ => (Encoding.Latin1.GetString(b), NpgsqlDbType.Unknown) };
            }
            case 0xF1: // XML
            {
                if (Byte() != 0) { BVarChar(); BVarChar(); Unicode(UShort()); }
                var b = Plp();
                return (b == null ? DBNull.Value : Encoding.Unicode.GetString(b), NpgsqlDbType.Unknown);
            }
            default:
                // Table-valued parameters (0xF3), sql_variant (0x62) and every other type not
                // listed above fail the whole request here, where SQL Server accepts them.
                throw new NotSupportedException($"TDS parameter type 0x{t:X2} is not supported by this stand-in");
        }
    }

    byte[] ShortBytes() { int n = UShort(); return n == 0xFFFF ? null : Bytes(n); }

    byte[] Plp()
    {
        ulong total = (ulong)Long();
        if (total == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        for (int n; (n = Int()) != 0;) ms.Write(Bytes(n));
        return ms.ToArray();
    }

    DateTime DateTimeValue(int n)
    {
        if (n == 4) { int days4 = UShort(), mins = UShort(); return new DateTime(1900, 1, 1).AddDays(days4).AddMinutes(mins); }
        int days = Int(); uint t300 = UInt(); // 1/300 s since midnight, kept to the millisecond as SQL Server shows it
        return new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds(Math.Round(t300 * 10.0 / 3.0));
    }

    decimal MoneyValue(int n) => n == 4 ? Int() / 10000m : (((long)Int() << 32) | UInt()) / 10000m;
}

/// <summary>A result column as sent in COLMETADATA.</summary>
sealed class Col
{
    public enum K { Int2, Int4, Int8, Bit, Flt4, Flt8, Decimal, NVarChar, NVarCharMax, VarBinMax, DateTime2, Date, Time, Guid }
    public string Name;
    public K Kind;
    public int Len;            // NVarChar: max characters
    public byte Prec, Scale;   // Decimal; Scale 255 = unknown until the rows are seen
}

/// <summary>Builds a server response and sends it in packets of the negotiated size.</summary>
sealed class TdsWriter(Stream stream)
{
    public int PacketSize = 4096;
    public ushort Spid = 51;
    readonly MemoryStream buf = new();
    byte packetId = 1;

    public void Byte(byte b) => buf.WriteByte(b);
    public void UShort(int v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)v); buf.Write(b); }
    public void Int(int v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, v); buf.Write(b); }
    public void Long(long v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(b, v); buf.Write(b); }
    public void Bytes(ReadOnlySpan<byte> b) => buf.Write(b);
    public void ULongN(ulong v, int n) { for (int i = 0; i < n; i++) buf.WriteByte((byte)(v >> (8 * i))); }
    public void BVarChar(string s) { s ??= ""; if (s.Length > 255) s = s[..255]; Byte((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void UsVarChar(string s) { s ??= ""; if (s.Length > 32000) s = s[..32000]; UShort(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    /// <summary>Writes a token whose body is preceded by its USHORT length.</summary>
    void Sized(byte token, Action body)
    {
        Byte(token);
        long at = buf.Position; UShort(0);
        body();
        long end = buf.Position;
        buf.Position = at; UShort((int)(end - at - 2)); buf.Position = end;
    }

    public void EnvChange(byte type, string newValue, string oldValue) => Sized(0xE3, () => { Byte(type); BVarChar(newValue); BVarChar(oldValue); });
    public void EnvChangeBytes(byte type, byte[] newValue, byte[] oldValue) => Sized(0xE3, () =>
    {
        Byte(type);
        Byte((byte)newValue.Length); Bytes(newValue);
        Byte((byte)oldValue.Length); Bytes(oldValue);
    });

    public void LoginAck(string progName) => Sized(0xAD, () =>
    {
        Byte(1);                                  // SQL_TSQL
        Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
        BVarChar(progName);
        Bytes(new byte[] { 11, 0, 0x0C, 0x38 });   // reports itself as version 11.0.3128
    });

    public void Message(bool error, int number, byte state, byte cls, string text, string procName = "") => Sized(error ? (byte)0xAA : (byte)0xAB, () =>
    {
        // The server name is fixed and the line number is always 1, unlike SQL Server, which names
        // its instance and reports the line of the batch where the error arose.
        Int(number); Byte(state); Byte(cls); UsVarChar(text); BVarChar("pg-standin"); BVarChar(procName); Int(1);
    });

    public void Done(byte token, ushort status, ushort curCmd, long count) { Byte(token); UShort(status); UShort(curCmd); Long(count); }
    public void ReturnStatus(int v) { Byte(0x79); Int(v); }

    public void ColMetadata(IList<Col> cols)
    {
        Byte(0x81); UShort(cols.Count);
        foreach (var c in cols)
        {
            // Every column is flagged nullable and none as identity, key or updatable, unlike SQL
            // Server, which reports each column's real attributes. Schema readers therefore see
            // every column as allowing nulls.
            Int(0); UShort(0x0001); // user type, flags: nullable
            switch (c.Kind)
            {
                case Col.K.Int2: Byte(0x26); Byte(2); break;
                case Col.K.Int4: Byte(0x26); Byte(4); break;
                case Col.K.Int8: Byte(0x26); Byte(8); break;
                case Col.K.Bit: Byte(0x68); Byte(1); break;
                case Col.K.Flt4: Byte(0x6D); Byte(4); break;
                case Col.K.Flt8: Byte(0x6D); Byte(8); break;
                case Col.K.Decimal: Byte(0x6A); Byte(17); Byte(c.Prec); Byte(c.Scale); break;
                // String columns all carry the one fixed collation from Tds.Collation, unlike SQL
                // Server, which sends each column's own collation.
                case Col.K.NVarChar: Byte(0xE7); UShort(c.Len * 2); Bytes(Tds.Collation); break;
                case Col.K.NVarCharMax: Byte(0xE7); UShort(0xFFFF); Bytes(Tds.Collation); break;
                case Col.K.VarBinMax: Byte(0xA5); UShort(0xFFFF); break;
                case Col.K.DateTime2: Byte(0x2A); Byte(7); break;
                case Col.K.Date: Byte(0x28); break;
                case Col.K.Time: Byte(0x29); Byte(7); break;
                case Col.K.Guid: Byte(0x24); Byte(16); break;
            }
            BVarChar(c.Name);
        }
    }

    public void Row(IList<Col> cols, object[] values)
    {
        Byte(0xD1);
        for (int i = 0; i < cols.Count; i++) Value(cols[i], values[i]);
    }

    void Value(Col c, object v)
    {
        bool isNull = v == null || v is DBNull;
        switch (c.Kind)
        {
            case Col.K.NVarChar:
                if (isNull) UShort(0xFFFF); else { var b = Encoding.Unicode.GetBytes((string)v); UShort(b.Length); Bytes(b); }
                return;
            case Col.K.NVarCharMax:
            case Col.K.VarBinMax:
                if (isNull) { Long(-1); return; }
                var data = v is string s ? Encoding.Unicode.GetBytes(s) : (byte[])v;
                Long(data.Length);
                if (data.Length > 0) { Int(data.Length); Bytes(data); }
                Int(0);
                return;
        }
        if (isNull) { Byte(0); return; }
        switch (c.Kind)
        {
            case Col.K.Int2: Byte(2); UShort((short)v); break;
            case Col.K.Int4: Byte(4); Int((int)v); break;
            case Col.K.Int8: Byte(8); Long((long)v); break;
            case Col.K.Bit: Byte(1); Byte((bool)v ? (byte)1 : (byte)0); break;
            case Col.K.Flt4: Byte(4); Int(BitConverter.SingleToInt32Bits((float)v)); break;
            case Col.K.Flt8: Byte(8); Long(BitConverter.DoubleToInt64Bits((double)v)); break;
            case Col.K.Decimal:
            {
                var d = (decimal)v;
                Byte(17); Byte(d < 0 ? (byte)0 : (byte)1);
                var bytes = Mantissa(d, c.Scale).ToByteArray(isUnsigned: true);
                var b16 = new byte[16]; bytes.AsSpan(0, Math.Min(16, bytes.Length)).CopyTo(b16);
                Bytes(b16);
                break;
            }
            case Col.K.DateTime2: { var dt = (DateTime)v; Byte(8); ULongN((ulong)dt.TimeOfDay.Ticks, 5); ULongN((ulong)(dt.Date - DateTime.MinValue).Days, 3); break; }
            case Col.K.Date: Byte(3); ULongN((ulong)(((DateTime)v).Date - DateTime.MinValue).Days, 3); break;
            case Col.K.Time: Byte(5); ULongN((ulong)((TimeSpan)v).Ticks, 5); break;
            case Col.K.Guid: Byte(16); Bytes(((Guid)v).ToByteArray()); break;
        }
    }

    /// <summary>The absolute value of d as an integer at the given scale (rounded half away from zero).</summary>
    static BigInteger Mantissa(decimal d, int scale)
    {
        var bits = decimal.GetBits(d);
        int s = (bits[3] >> 16) & 0xFF;
        var m = ((BigInteger)(uint)bits[2] << 64) | ((BigInteger)(uint)bits[1] << 32) | (uint)bits[0];
        if (scale >= s) return m * BigInteger.Pow(10, scale - s);
        var div = BigInteger.Pow(10, s - scale);
        var q = BigInteger.DivRem(m, div, out var rem);
        return rem * 2 >= div ? q + 1 : q;
    }

    /// <summary>The scale of a decimal value as PostgreSQL returned it.</summary>
    public static int ScaleOf(decimal d) => (decimal.GetBits(d)[3] >> 16) & 0xFF;

    /// <summary>Sends every full packet held so far (used while streaming rows).</summary>
    public void FlushFull() => Send(false);

    /// <summary>Sends the rest of the response, the last packet marked end-of-message.</summary>
    public void EndMessage() => Send(true);

    void Send(bool eom)
    {
        int payload = PacketSize - 8;
        var data = buf.GetBuffer();
        int len = (int)buf.Length, off = 0;
        while (len - off > payload || (eom && off < len) || (eom && len == 0 && off == 0))
        {
            int n = Math.Min(payload, len - off);
            bool last = eom && off + n == len;
            var header = new byte[8];
            header[0] = Tds.Reply; header[1] = last ? Tds.StatusEom : (byte)0;
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), (ushort)(n + 8));
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(4), Spid);
            header[6] = packetId++; header[7] = 0;
            stream.Write(header);
            stream.Write(data, off, n);
            off += n;
            if (last) break;
        }
        var rest = data.AsSpan(off, len - off).ToArray();
        buf.SetLength(0);
        buf.Write(rest);
        stream.Flush();
    }
}
