// Stands in for SQL Server's wire protocol (MS-TDS 7.4) as Mono's System.Data.SqlClient speaks it:
// reading request payloads and RPC parameters, and encoding reply tokens (COLMETADATA, ROW, DONE, ERROR, ...).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;

namespace Akte.Stubs.TdsServer;

/// <summary>How a value travels: result columns and OUTPUT parameters use these TDS types.</summary>
enum ColKind { Int1, Int2, Int4, Int8, Bit, Float4, Float8, Decimal, DateTime, DateTime2, Date, Time, Guid, NVarChar, NVarCharMax, VarBinary, VarBinaryMax }

sealed class Column
{
    public string Name;
    public ColKind Kind;
    public byte Precision = 38, Scale;
}

/// <summary>One RPC parameter as the client sent it.</summary>
sealed class TdsParam
{
    public string Name;
    public bool Output;
    public byte Type;
    public int MaxLen;
    public byte Precision, Scale;
    public object Value; // null for NULL
    public bool IsText => Type is 0xA7 or 0xAF or 0xE7 or 0xEF or 0x23 or 0x63;

    /// <summary>The TDS type an OUTPUT value goes back as: the one the parameter was declared with.</summary>
    public Column AsColumn() => new Column
    {
        Name = Name, Precision = Precision == 0 ? (byte)38 : Precision, Scale = Scale,
        Kind = Type switch
        {
            0x30 => ColKind.Int1, 0x34 => ColKind.Int2, 0x38 => ColKind.Int4, 0x7F => ColKind.Int8,
            0x26 => MaxLen switch { 1 => ColKind.Int1, 2 => ColKind.Int2, 8 => ColKind.Int8, _ => ColKind.Int4 },
            0x32 or 0x68 => ColKind.Bit,
            0x3B => ColKind.Float4, 0x3E => ColKind.Float8, 0x6D => MaxLen == 4 ? ColKind.Float4 : ColKind.Float8,
            0x6A or 0x6C or 0x3C or 0x7A or 0x6E => ColKind.Decimal,
            0x3D or 0x3A or 0x6F => ColKind.DateTime, 0x2A or 0x2B => ColKind.DateTime2, 0x28 => ColKind.Date, 0x29 => ColKind.Time,
            0x24 => ColKind.Guid,
            0xA5 or 0xAD or 0x22 => MaxLen == 0xFFFF ? ColKind.VarBinaryMax : ColKind.VarBinary,
            _ => MaxLen == 0xFFFF ? ColKind.NVarCharMax : ColKind.NVarChar,
        },
    };
}

/// <summary>Reads a request payload (little-endian, UCS-2 strings).</summary>
sealed class PayloadReader(byte[] b)
{
    static readonly Encoding Ansi = Encoding.GetEncoding(1252); // the collation announced at login
    public int Pos;
    public bool End => Pos >= b.Length;
    public byte Peek => b[Pos];
    public byte U8() => b[Pos++];
    public ushort U16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(Pos)); Pos += 2; return v; }
    public uint U32() { var v = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(Pos)); Pos += 4; return v; }
    public ulong U64() { var v = BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(Pos)); Pos += 8; return v; }
    public byte[] Bytes(int n) { var v = b.AsSpan(Pos, n).ToArray(); Pos += n; return v; }
    public string Ucs2(int chars) { var s = Encoding.Unicode.GetString(b, Pos, chars * 2); Pos += chars * 2; return s; }
    public string BVarChar() => Ucs2(U8());
    public string Rest() => Ucs2((b.Length - Pos) / 2);
    /// <summary>SQL_BATCH, RPC and transaction-manager requests start with ALL_HEADERS.</summary>
    public void SkipAllHeaders() { int start = Pos; Pos = start + (int)U32(); }

    ulong ULe(int n) { ulong v = 0; for (int i = 0; i < n; i++) v |= (ulong)b[Pos + i] << (8 * i); Pos += n; return v; }

    public TdsParam ReadParam()
    {
        var p = new TdsParam { Name = BVarChar() };
        p.Output = (U8() & 1) != 0;
        byte t = p.Type = U8();
        switch (t)
        {
            case 0x1F: return p; // NULLTYPE
            case 0x30: p.MaxLen = 1; p.Value = U8(); return p;
            case 0x32: p.Value = U8() != 0; return p;
            case 0x34: p.MaxLen = 2; p.Value = (short)U16(); return p;
            case 0x38: p.MaxLen = 4; p.Value = (int)U32(); return p;
            case 0x7F: p.MaxLen = 8; p.Value = (long)U64(); return p;
            case 0x3B: p.Value = BitConverter.Int32BitsToSingle((int)U32()); return p;
            case 0x3E: p.Value = BitConverter.Int64BitsToDouble((long)U64()); return p;
            case 0x3D: p.Value = DateTimeValue(8); return p;
            case 0x3A: p.Value = DateTimeValue(4); return p;
            case 0x3C: p.Value = MoneyValue(8); return p;
            case 0x7A: p.Value = MoneyValue(4); return p;
            case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24:
            {
                p.MaxLen = U8();
                int len = U8();
                if (len == 0) return p;
                p.Value = t switch
                {
                    0x26 => len switch { 1 => U8(), 2 => (short)U16(), 4 => (int)U32(), _ => (object)(long)U64() },
                    0x68 => U8() != 0,
                    0x6D => len == 4 ? BitConverter.Int32BitsToSingle((int)U32()) : BitConverter.Int64BitsToDouble((long)U64()),
                    0x6E => MoneyValue(len),
                    0x6F => DateTimeValue(len),
                    _ => new Guid(Bytes(16)),
                };
                return p;
            }
            case 0x6A: case 0x6C:
            {
                p.MaxLen = U8(); p.Precision = U8(); p.Scale = U8();
                int len = U8();
                if (len == 0) return p;
                bool positive = U8() == 1;
                var mant = new BigInteger(Bytes(len - 1), isUnsigned: true);
                var d = (decimal)mant / (decimal)BigInteger.Pow(10, p.Scale);
                p.Value = positive ? d : -d;
                return p;
            }
            case 0x28: { int len = U8(); if (len > 0) p.Value = DateTime.MinValue.AddDays(ULe(3)); return p; }
            case 0x29: { p.Scale = U8(); int len = U8(); if (len > 0) p.Value = new TimeSpan(Ticks(len, p.Scale)); return p; }
            case 0x2A: case 0x2B:
            {
                p.Scale = U8();
                int len = U8();
                if (len == 0) return p;
                int timeLen = len - 3 - (t == 0x2B ? 2 : 0);
                long ticks = Ticks(timeLen, p.Scale);
                var dt = DateTime.MinValue.AddDays(ULe(3)).AddTicks(ticks);
                // The two-byte offset is read and dropped, and the value is kept as a UTC
                // DateTime. An OUTPUT datetimeoffset therefore goes back as datetime2 without its
                // offset, unlike SQL Server, which keeps the offset.
                if (t == 0x2B) { U16(); p.Value = DateTime.SpecifyKind(dt, DateTimeKind.Utc); }
                else p.Value = dt;
                return p;
            }
            case 0xA7: case 0xAF: case 0xE7: case 0xEF: case 0xA5: case 0xAD:
            {
                p.MaxLen = U16();
                // The five collation bytes are skipped here, and Decode reads every non-Unicode
                // string as code page 1252 whatever collation the client sent, unlike SQL Server,
                // which decodes by the collation given with the parameter.
                if (t is 0xA7 or 0xAF or 0xE7 or 0xEF) Pos += 5; // collation
                byte[] data;
                if (p.MaxLen == 0xFFFF) data = Plp();
                else { int len = U16(); data = len == 0xFFFF ? null : Bytes(len); }
                if (data != null) p.Value = Decode(t, data);
                return p;
            }
            case 0x23: case 0x63: case 0x22:
            {
                p.MaxLen = (int)U32();
                if (t != 0x22) Pos += 5;
                int len = (int)U32();
                if (len != -1) p.Value = Decode(t, Bytes(len));
                return p;
            }
            default: throw new NotSupportedException($"parameter {p.Name}: TDS type 0x{t:X2} is not supported by the stand-in");
        }
    }

    static object Decode(byte t, byte[] data) => t switch
    {
        0xE7 or 0xEF or 0x63 => Encoding.Unicode.GetString(data),
        0xA7 or 0xAF or 0x23 => Ansi.GetString(data),
        _ => data,
    };

    byte[] Plp()
    {
        ulong total = U64();
        if (total == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        for (uint n; (n = U32()) != 0;) { ms.Write(b, Pos, (int)n); Pos += (int)n; }
        return ms.ToArray();
    }

    long Ticks(int len, int scale)
    {
        long v = (long)ULe(len);
        for (int i = scale; i < 7; i++) v *= 10;
        return v;
    }

    DateTime DateTimeValue(int len)
    {
        if (len == 4) { int days4 = U16(); int minutes = U16(); return new DateTime(1900, 1, 1).AddDays(days4).AddMinutes(minutes); }
        int days = (int)U32();
        long t300 = U32();
        return new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds((t300 * 10 + 1) / 3);
    }

    decimal MoneyValue(int len)
    {
        long v = len == 4 ? (int)U32() : ((long)(int)U32() << 32) | U32();
        return v / 10000m;
    }
}

/// <summary>Builds a reply token stream; Packets() splits it into TDS packets.</summary>
sealed class TokenWriter
{
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS, code page 1252
    readonly MemoryStream ms = new();
    public void Append(TokenWriter other) => other.ms.WriteTo(ms);

    public void U8(int v) => ms.WriteByte((byte)v);
    public void U16(int v) { U8(v); U8(v >> 8); }
    public void U32(uint v) { U16((int)v); U16((int)(v >> 16)); }
    public void U64(ulong v) { U32((uint)v); U32((uint)(v >> 32)); }
    public void Bytes(byte[] b) => ms.Write(b, 0, b.Length);
    void ULe(ulong v, int n) { for (int i = 0; i < n; i++) U8((int)(v >> (8 * i))); }
    public void BVarChar(string s) { U8(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    void UsVarChar(string s) { U16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    /// <summary>A token with a u16 length prefix.</summary>
    void Sized(int token, Action<TokenWriter> body)
    {
        var inner = new TokenWriter();
        body(inner);
        U8(token); U16((int)inner.ms.Length); inner.ms.WriteTo(ms);
    }

    public void Done(int token, int status, int curCmd, long count) { U8(token); U16(status); U16(curCmd); U64((ulong)Math.Max(count, 0)); }

    public void EnvChange(int type, byte[] newValue, byte[] oldValue) =>
        Sized(0xE3, w => { w.U8(type); w.U8(newValue.Length); w.Bytes(newValue); w.U8(oldValue.Length); w.Bytes(oldValue); });

    public void EnvChange(int type, string newValue, string oldValue) =>
        Sized(0xE3, w => { w.U8(type); w.BVarChar(newValue); w.BVarChar(oldValue); });

    public void Error(int number, int cls, string message) => Sized(0xAA, w =>
    {
        w.U32((uint)number); w.U8(1); w.U8(cls);
        w.UsVarChar(message.Length > 4000 ? message[..4000] : message);
        w.BVarChar("AKTE-TDS"); w.BVarChar(""); w.U32(1);
    });

    public void LoginAck() => Sized(0xAD, w =>
    {
        // The login acknowledgment always announces the same interface, TDS version, product name
        // and program version, unlike a real server, which reports its own.
        w.U8(1); w.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        w.BVarChar("Microsoft SQL Server");
        w.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
    });

    public void ReturnStatus(int v) { U8(0x79); U32((uint)v); }

    public void ColMetadata(IList<Column> cols)
    {
        U8(0x81); U16(cols.Count);
        // Every column goes out with user type 0 and flags 0x0001, which marks it nullable
        // whatever its source, unlike SQL Server, which reports each column's real nullability and
        // other flags.
        foreach (var c in cols) { U32(0); U16(0x0001); TypeInfo(c); BVarChar(c.Name); }
    }

    public void Row(IList<Column> cols, object[] values)
    {
        U8(0xD1);
        for (int i = 0; i < cols.Count; i++) Value(cols[i], values[i]);
    }

    public void ReturnValue(int ordinal, TdsParam p, object value)
    {
        var c = p.AsColumn();
        if (c.Kind == ColKind.NVarChar && value is string s && s.Length > 4000) c.Kind = ColKind.NVarCharMax;
        U8(0xAC); U16(ordinal); BVarChar(p.Name); U8(1); U32(0); U16(0x0001);
        TypeInfo(c); Value(c, value);
    }

    void TypeInfo(Column c)
    {
        switch (c.Kind)
        {
            case ColKind.Int1: U8(0x26); U8(1); break;
            case ColKind.Int2: U8(0x26); U8(2); break;
            case ColKind.Int4: U8(0x26); U8(4); break;
            case ColKind.Int8: U8(0x26); U8(8); break;
            case ColKind.Bit: U8(0x68); U8(1); break;
            case ColKind.Float4: U8(0x6D); U8(4); break;
            case ColKind.Float8: U8(0x6D); U8(8); break;
            // Decimals always carry 17-byte values whatever their precision, unlike SQL Server,
            // which sizes them by precision as 5, 9, 13 or 17 bytes.
            case ColKind.Decimal: U8(0x6A); U8(17); U8(c.Precision); U8(c.Scale); break;
            case ColKind.DateTime: U8(0x6F); U8(8); break;
            // datetime2 and time always go out at scale 7, and nvarchar and varbinary with a
            // maximum length of 8000 bytes, whatever was declared, unlike SQL Server, which sends
            // the declared scale and length.
            case ColKind.DateTime2: U8(0x2A); U8(7); break;
            case ColKind.Date: U8(0x28); break;
            case ColKind.Time: U8(0x29); U8(7); break;
            case ColKind.Guid: U8(0x24); U8(16); break;
            case ColKind.NVarChar: U8(0xE7); U16(8000); Bytes(Collation); break;
            case ColKind.NVarCharMax: U8(0xE7); U16(0xFFFF); Bytes(Collation); break;
            case ColKind.VarBinary: U8(0xA5); U16(8000); break;
            case ColKind.VarBinaryMax: U8(0xA5); U16(0xFFFF); break;
        }
    }

    void Value(Column c, object v)
    {
        if (v == null || v is DBNull)
        {
            if (c.Kind is ColKind.NVarChar or ColKind.VarBinary) U16(0xFFFF);
            else if (c.Kind is ColKind.NVarCharMax or ColKind.VarBinaryMax) U64(ulong.MaxValue);
            else U8(0);
            return;
        }
        var inv = CultureInfo.InvariantCulture;
        // DateTimeOffset values are turned into local time and lose their offset, because no reply
        // kind here is datetimeoffset, unlike SQL Server, which can return datetimeoffset columns
        // with their offset.
        v = v switch { DateOnly d => d.ToDateTime(default), TimeOnly t => t.ToTimeSpan(), DateTimeOffset o => o.LocalDateTime, _ => v };
        switch (c.Kind)
        {
            case ColKind.Int1: U8(1); U8(Convert.ToByte(v, inv)); break;
            case ColKind.Int2: U8(2); U16(Convert.ToInt16(v, inv)); break;
            case ColKind.Int4: U8(4); U32((uint)Convert.ToInt32(v, inv)); break;
            case ColKind.Int8: U8(8); U64((ulong)Convert.ToInt64(v, inv)); break;
            case ColKind.Bit: U8(1); U8(Convert.ToBoolean(v, inv) ? 1 : 0); break;
            case ColKind.Float4: U8(4); U32((uint)BitConverter.SingleToInt32Bits(Convert.ToSingle(v, inv))); break;
            case ColKind.Float8: U8(8); U64((ulong)BitConverter.DoubleToInt64Bits(Convert.ToDouble(v, inv))); break;
            case ColKind.Decimal:
            {
                var d = Math.Round(Convert.ToDecimal(v, inv), Math.Min((int)c.Scale, 28));
                int[] bits = decimal.GetBits(d);
                var mant = new BigInteger((uint)bits[0]) | new BigInteger((uint)bits[1]) << 32 | new BigInteger((uint)bits[2]) << 64;
                mant *= BigInteger.Pow(10, c.Scale - ((bits[3] >> 16) & 0xFF));
                var bytes = new byte[16];
                mant.TryWriteBytes(bytes, out _, isUnsigned: true);
                U8(17); U8(d < 0 ? 0 : 1); Bytes(bytes);
                break;
            }
            case ColKind.DateTime:
            {
                var dt = (DateTime)v;
                var day = new DateTime(1900, 1, 1);
                U8(8); U32((uint)(int)(dt.Date - day).TotalDays);
                U32((uint)(dt.TimeOfDay.TotalMilliseconds * 0.3 + 0.5));
                break;
            }
            case ColKind.DateTime2: { var dt = (DateTime)v; U8(8); ULe((ulong)dt.TimeOfDay.Ticks, 5); ULe((ulong)(dt.Ticks / TimeSpan.TicksPerDay), 3); break; }
            case ColKind.Date: { var dt = (DateTime)v; U8(3); ULe((ulong)(dt.Ticks / TimeSpan.TicksPerDay), 3); break; }
            case ColKind.Time: { var ts = (TimeSpan)v; U8(5); ULe((ulong)ts.Ticks, 5); break; }
            case ColKind.Guid: { U8(16); Bytes(v is Guid g ? g.ToByteArray() : Guid.Parse(v.ToString()).ToByteArray()); break; }
            case ColKind.NVarChar: { var b = Encoding.Unicode.GetBytes(Text(v)); U16(b.Length); Bytes(b); break; }
            case ColKind.VarBinary: { var b = (byte[])v; U16(b.Length); Bytes(b); break; }
            case ColKind.NVarCharMax: Plp(Encoding.Unicode.GetBytes(Text(v))); break;
            case ColKind.VarBinaryMax: Plp((byte[])v); break;
        }
    }

    public static string Text(object v) => v switch
    {
        string s => s,
        bool b => b ? "1" : "0",
        DateTime dt => dt.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v.ToString(),
    };

    void Plp(byte[] b)
    {
        U64((ulong)b.Length);
        if (b.Length > 0) { U32((uint)b.Length); Bytes(b); }
        U32(0);
    }

    /// <summary>The token stream cut into reply packets (type 4) of at most packetSize bytes.</summary>
    public IEnumerable<byte[]> Packets(int packetSize)
    {
        var data = ms.ToArray();
        int chunk = packetSize - 8, id = 1;
        for (int off = 0; ; off += chunk)
        {
            int n = Math.Min(chunk, data.Length - off);
            bool last = off + n >= data.Length;
            var p = new byte[n + 8];
            p[0] = 4; p[1] = (byte)(last ? 1 : 0);
            BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(2), (ushort)(n + 8));
            p[5] = 51; p[6] = (byte)id++;
            Array.Copy(data, off, p, 8, n);
            yield return p;
            if (last) yield break;
        }
    }
}
