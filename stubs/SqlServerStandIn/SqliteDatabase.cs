// Stand-in for a Microsoft SQL Server database: one SQLite file, T-SQL lightly rewritten onto
// SQLite, and the catalog (INFORMATION_SCHEMA, sys views, OBJECT_ID, COLUMNPROPERTY) derived from
// SQLite's own catalog when queried.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace CyroDex.Stubs.SqlServer;

internal sealed class SqliteDatabase : IDisposable
{
    // Every table lives in schema dbo; constraint names are made from the table names.
    private const string CatalogViews = """
        CREATE TEMP VIEW cat_tables AS SELECT rowid AS oid, name FROM main.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite!_%' ESCAPE '!';
        CREATE TEMP VIEW cat_pk AS SELECT t.name tbl, c.name col, c.pk pos FROM cat_tables t JOIN pragma_table_info(t.name) c WHERE c.pk > 0;
        CREATE TEMP VIEW cat_fk AS SELECT t.name tbl, f.* FROM cat_tables t JOIN pragma_foreign_key_list(t.name) f;
        CREATE TEMP VIEW INFORMATION_SCHEMA_TABLES AS SELECT 'dbo' TABLE_SCHEMA, name TABLE_NAME, 'BASE TABLE' TABLE_TYPE FROM cat_tables;
        CREATE TEMP VIEW INFORMATION_SCHEMA_COLUMNS AS SELECT 'dbo' TABLE_SCHEMA, t.name TABLE_NAME, c.name COLUMN_NAME,
            c.cid + 1 ORDINAL_POSITION, c.dflt_value COLUMN_DEFAULT, CASE WHEN c."notnull" OR c.pk THEN 'NO' ELSE 'YES' END IS_NULLABLE,
            sqltype(c.type, 0) DATA_TYPE, sqltype(c.type, 1) CHARACTER_MAXIMUM_LENGTH, sqltype(c.type, 2) NUMERIC_PRECISION,
            sqltype(c.type, 3) NUMERIC_SCALE FROM cat_tables t JOIN pragma_table_info(t.name) c;
        CREATE TEMP VIEW INFORMATION_SCHEMA_TABLE_CONSTRAINTS AS
            SELECT DISTINCT 'dbo' CONSTRAINT_SCHEMA, 'PK_' || tbl CONSTRAINT_NAME, 'dbo' TABLE_SCHEMA, tbl TABLE_NAME, 'PRIMARY KEY' CONSTRAINT_TYPE FROM cat_pk
            UNION ALL SELECT DISTINCT 'dbo', 'FK_' || tbl || '_' || id, 'dbo', tbl, 'FOREIGN KEY' FROM cat_fk;
        CREATE TEMP VIEW INFORMATION_SCHEMA_KEY_COLUMN_USAGE AS
            SELECT 'dbo' CONSTRAINT_SCHEMA, 'PK_' || tbl CONSTRAINT_NAME, 'dbo' TABLE_SCHEMA, tbl TABLE_NAME, col COLUMN_NAME, pos ORDINAL_POSITION FROM cat_pk
            UNION ALL SELECT 'dbo', 'FK_' || tbl || '_' || id, 'dbo', tbl, "from", seq + 1 FROM cat_fk;
        CREATE TEMP VIEW INFORMATION_SCHEMA_REFERENTIAL_CONSTRAINTS AS SELECT DISTINCT 'dbo' CONSTRAINT_SCHEMA, 'FK_' || tbl || '_' || id CONSTRAINT_NAME,
            'dbo' UNIQUE_CONSTRAINT_SCHEMA, 'PK_' || "table" UNIQUE_CONSTRAINT_NAME, on_update UPDATE_RULE, on_delete DELETE_RULE FROM cat_fk;
        CREATE TEMP VIEW sys_columns AS SELECT t.oid object_id, c.cid + 1 column_id, c.name name FROM cat_tables t JOIN pragma_table_info(t.name) c;
        CREATE TEMP VIEW sys_indexes AS SELECT t.oid object_id, i.seq + 1 index_id, i.name name, i."unique" is_unique,
            CASE i.origin WHEN 'pk' THEN 1 ELSE 2 END type, i.origin = 'pk' is_primary_key FROM cat_tables t JOIN pragma_index_list(t.name) i;
        CREATE TEMP VIEW sys_index_columns AS SELECT t.oid object_id, i.seq + 1 index_id, k.cid + 1 column_id, k.seqno + 1 key_ordinal
            FROM cat_tables t JOIN pragma_index_list(t.name) i JOIN pragma_index_info(i.name) k;
        PRAGMA foreign_keys = ON;
        """;

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly SqliteConnection _conn;
    private readonly Dictionary<string, long> _objectIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<(long, string)> _identityColumns = [];

    public SqliteDatabase(string path)
    {
        _conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        _conn.Open();
        _conn.CreateFunction("sqltype", (string? decl, long part) => SqlType(decl, part));
        _conn.CreateFunction("OBJECT_ID", (string? name) =>
            name != null && _objectIds.TryGetValue(name.Split('.')[^1].Trim('[', ']', '"'), out var id) ? id : (long?)null);
        _conn.CreateFunction("COLUMNPROPERTY", (long? id, string? column, string? property) =>
            id == null || !"IsIdentity".Equals(property, StringComparison.OrdinalIgnoreCase) ? (long?)null
                : _identityColumns.Contains((id.Value, column?.ToLowerInvariant() ?? "")) ? 1 : 0);
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = CatalogViews;
        cmd.ExecuteNonQuery();
    }

    public void Dispose() => _conn.Dispose();

    /// <summary>
    /// SQL Server's name and sizes of a declared column type: part 0 the lower-cased type name,
    /// 1 the character length (-1 for MAX), 2 the numeric precision, 3 the numeric scale.
    /// </summary>
    private static object? SqlType(string? decl, long part)
    {
        var m = Regex.Match(decl ?? "", @"^\s*(\w+)\s*(?:\(\s*(-?\d+)\s*(?:,\s*(\d+)\s*)?\))?");
        var name = m.Groups[1].Value.ToLowerInvariant();
        long? a = m.Groups[2].Success ? long.Parse(m.Groups[2].Value) : null, b = m.Groups[3].Success ? long.Parse(m.Groups[3].Value) : null;
        bool chars = name.Contains("char") || name.Contains("binary"), exact = name is "decimal" or "numeric";
        long? intPrecision = name switch { "tinyint" => 3, "smallint" => 5, "int" => 10, "bigint" => 19, _ => null };
        return part switch
        {
            0 => name,
            1 => chars ? a ?? 1 : null,
            2 => exact ? a ?? 18 : intPrecision,
            _ => exact ? b ?? 0 : intPrecision.HasValue ? 0 : null
        };
    }

    /// <summary>
    /// Reads table ids and IDENTITY columns (kept in the declared type text) for OBJECT_ID and
    /// COLUMNPROPERTY.
    /// </summary>
    private void LoadCatalog()
    {
        _objectIds.Clear();
        _identityColumns.Clear();
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = "SELECT t.oid, t.name, c.name, c.type FROM cat_tables t JOIN pragma_table_info(t.name) c";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            _objectIds[r.GetString(1)] = r.GetInt64(0);
            if (r.GetString(3).Contains("IDENTITY", StringComparison.OrdinalIgnoreCase))
                _identityColumns.Add((r.GetInt64(0), r.GetString(2).ToLowerInvariant()));
        }
    }

    /// <summary>
    /// The T-SQL this project sends, rewritten for SQLite: SET statements dropped, catalog view names, dbo. dropped,
    /// string + as ||, (MAX) as (-1), no CLUSTERED keywords, N'' literals, TOP (n) as LIMIT n.
    /// </summary>
    private static string Translate(string sql)
    {
        const RegexOptions ic = RegexOptions.IgnoreCase;
        // SET options (IDENTITY_INSERT among them) are dropped: SQLite takes explicit ids as they come.
        sql = Regex.Replace(sql, @"(?<=^|;)\s*SET\s+\w+[^;\r\n]*;?", "", ic | RegexOptions.Multiline);
        // INFORMATION_SCHEMA.X and sys.X become the temp views INFORMATION_SCHEMA_X and sys_X made
        // in the constructor, so only those few views answer, not SQL Server's full catalog.
        sql = Regex.Replace(sql, @"\b(INFORMATION_SCHEMA|sys)\s*\.\s*(\w+)", "$1_$2", ic);
        sql = Regex.Replace(sql, @"(\[dbo\]|\bdbo)\s*\.\s*", "", ic);
        sql = Regex.Replace(sql, @"'\s*\+|\+\s*'", m => m.Value[0] == '\'' ? "' ||" : "|| '");
        sql = Regex.Replace(sql, @"\(\s*max\s*\)", "(-1)", ic);
        sql = Regex.Replace(sql, @"\b(NON)?CLUSTERED\b", "", ic);
        sql = Regex.Replace(sql, @"(?<![\w'])N'", "'");
        // TOP is rewritten only when the whole batch is one SELECT starting with TOP; a TOP
        // elsewhere reaches SQLite unchanged and fails, where SQL Server accepts it.
        return Regex.Replace(sql, @"^\s*SELECT\s+TOP\s*\(?\s*(@?\w+)\s*\)?(.*?);?\s*$", "SELECT$2 LIMIT $1", ic | RegexOptions.Singleline);
    }

    /// <summary>
    /// Runs a batch and writes its tokens: per result set COLMETADATA, ROWs and a DONE (DONEINPROC
    /// inside an RPC) with the row count, then the final DONE/DONEPROC, or an ERROR token.
    /// </summary>
    public void Execute(string sql, List<(string Name, object? Value)> args, bool rpc, BinaryWriter w)
    {
        byte inner = rpc ? (byte)0xFF : (byte)0xFD, final = rpc ? (byte)0xFE : (byte)0xFD;
        try
        {
            var text = Translate(sql);
            if (text.Trim() == "") { Tds.Done(w, final, 0, 0); return; }
            // Table ids and IDENTITY columns are reread only when the statement names OBJECT_ID,
            // so a COLUMNPROPERTY call alone sees the last reread; SQL Server's catalog is always
            // current.
            if (sql.Contains("OBJECT_ID", StringComparison.OrdinalIgnoreCase)) LoadCatalog();
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = text;
            foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
            using var r = cmd.ExecuteReader();
            do
            {
                if (r.FieldCount == 0) continue;
                var decls = Enumerable.Range(0, r.FieldCount).Select(i => { try { return r.GetDataTypeName(i); } catch { return null; } }).ToArray();
                var rows = new List<object[]>();
                while (r.Read())
                {
                    var row = new object[r.FieldCount];
                    r.GetValues(row);
                    rows.Add(row);
                }
                var cols = Enumerable.Range(0, r.FieldCount).Select(i => Pick(r.GetName(i), decls[i], rows.Select(x => x[i]).ToList())).ToArray();
                // Written aside first, so a value that cannot be converted leaves no half result set.
                var part = new MemoryStream();
                var pw = new BinaryWriter(part);
                pw.Write((byte)0x81);
                pw.Write((ushort)cols.Length);
                foreach (var c in cols)
                {
                    pw.Write(0); // user type
                    pw.Write((ushort)1); // nullable
                    WriteTypeInfo(pw, c);
                    pw.Write(Tds.BVar(c.Name));
                }
                foreach (var row in rows)
                {
                    pw.Write((byte)0xD1);
                    for (var i = 0; i < cols.Length; i++) WriteValue(pw, cols[i], row[i]);
                }
                Tds.Done(pw, inner, 0x11, rows.Count); // more results follow, count valid
                part.WriteTo(w.BaseStream);
            } while (r.NextResult());
            if (rpc)
            {
                w.Write((byte)0x79); // RETURNSTATUS 0
                w.Write(0);
            }
            Tds.Done(w, final, r.RecordsAffected >= 0 ? 0x10 : 0, Math.Max(r.RecordsAffected, 0));
        }
        catch (Exception e)
        {
            // Every failure becomes one error numbered 50000 at severity 16 with SQLite's message,
            // unlike SQL Server's specific error numbers.
            Tds.Error(w, e.Message);
            Tds.Done(w, final, 2, 0);
        }
    }

    private sealed record Column(string Name, byte Type, byte Length, byte Scale);

    /// <summary>
    /// The wire type of a result column: from its declared type when SQLite knows it, otherwise from
    /// the storage class of its first non-null value.
    /// </summary>
    private static Column Pick(string name, string? decl, List<object> values)
    {
        var word = Regex.Match(decl ?? "", @"^\s*(\w+)").Groups[1].Value.ToLowerInvariant();
        var present = values.Where(v => v is not DBNull).ToList();
        if (word is "" or "integer" or "real" or "text" or "blob")
            word = present.FirstOrDefault() switch { long => "bigint", double => "float", byte[] => "varbinary", _ => "nvarchar" };
        return word switch
        {
            "int" => new(name, 0x26, 4, 0),
            "smallint" => new(name, 0x26, 2, 0),
            "tinyint" => new(name, 0x26, 1, 0),
            "bigint" => new(name, 0x26, 8, 0),
            "bit" => new(name, 0x68, 1, 0),
            "float" or "double" => new(name, 0x6D, 8, 0),
            "decimal" or "numeric" or "money" or "smallmoney" => new(name, 0x6A, 17,
                (byte)present.Select(v => decimal.GetBits(Convert.ToDecimal(v, Inv))[3] >> 16 & 0xFF).DefaultIfEmpty(0).Max()),
            "uniqueidentifier" => new(name, 0x24, 16, 0),
            "varbinary" or "binary" or "image" => new(name, 0xA5, 0, 0),
            _ when word.StartsWith("date") || word == "smalldatetime" => new(name, 0x2A, 8, 7),
            _ => new(name, 0xE7, 0, 0)
        };
    }

    private static void WriteTypeInfo(BinaryWriter w, Column c)
    {
        w.Write(c.Type);
        switch (c.Type)
        {
            // Decimal and money columns share this type with precision 38 and the largest scale
            // among the returned values, where SQL Server reports each declared type, precision
            // and scale.
            case 0x6A: w.Write(c.Length); w.Write((byte)38); w.Write(c.Scale); break;
            // Columns declared date, datetime, datetime2 or smalldatetime all get this one type at
            // scale 7, where SQL Server sends each with its own type.
            case 0x2A: w.Write(c.Scale); break;
            // Every character column is described as nvarchar(max) with one fixed collation,
            // whatever its declared type and length, unlike SQL Server.
            case 0xE7: w.Write((ushort)0xFFFF); w.Write(Tds.Collation); break; // nvarchar(max)
            // Every binary column is likewise described as varbinary(max), whatever was declared.
            case 0xA5: w.Write((ushort)0xFFFF); break; // varbinary(max)
            default: w.Write(c.Length); break;
        }
    }

    private static void WriteValue(BinaryWriter w, Column c, object v)
    {
        if (c.Type is 0xE7 or 0xA5)
        {
            if (v is DBNull) { w.Write(ulong.MaxValue); return; }
            var bytes = c.Type == 0xA5
                ? v as byte[] ?? System.Text.Encoding.UTF8.GetBytes(Convert.ToString(v, Inv)!)
                : System.Text.Encoding.Unicode.GetBytes(v is byte[] raw ? Convert.ToHexString(raw) : Convert.ToString(v, Inv)!);
            w.Write((ulong)bytes.Length);
            if (bytes.Length > 0) { w.Write(bytes.Length); w.Write(bytes); }
            w.Write(0);
            return;
        }
        if (v is DBNull) { w.Write((byte)0); return; }
        w.Write(c.Length);
        switch (c.Type)
        {
            case 0x26: w.Write(BitConverter.GetBytes(Convert.ToInt64(v, Inv)), 0, c.Length); break;
            case 0x68: w.Write((byte)(Convert.ToDouble(v, Inv) != 0 ? 1 : 0)); break;
            case 0x6D: w.Write(Convert.ToDouble(v, Inv)); break;
            case 0x6A:
                // Adding a zero of the column's scale brings the value to exactly that scale.
                var bits = decimal.GetBits(decimal.Round(Convert.ToDecimal(v, Inv), c.Scale) + new decimal(0, 0, 0, false, c.Scale));
                w.Write((byte)(bits[3] < 0 ? 0 : 1));
                w.Write(bits[0]); w.Write(bits[1]); w.Write(bits[2]); w.Write(0);
                break;
            case 0x2A:
                var dt = Convert.ToDateTime(v, Inv);
                w.Write(BitConverter.GetBytes(dt.TimeOfDay.Ticks), 0, 5);
                w.Write(BitConverter.GetBytes((int)(dt.Date.Ticks / TimeSpan.TicksPerDay)), 0, 3);
                break;
            case 0x24: w.Write(v as byte[] ?? Guid.Parse(Convert.ToString(v, Inv)!).ToByteArray()); break;
        }
    }
}
