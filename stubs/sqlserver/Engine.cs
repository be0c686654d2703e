// Stand-in for SQL Server: runs T-SQL batches on SQLite, one database file per catalog.
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>
/// A result set (Names, one type letter per column: i int, l bigint, f float, d datetime,
/// s nvarchar) or the row count of a change.
/// </summary>
public class Result
{
    public string[] Names;
    public char[] Types;
    public List<object[]> Rows = new();
    public int Count;
}

/// <summary>
/// The folder of catalog files; master is the server's own, listing the others.
/// </summary>
public class Catalogs
{
    public string Folder { get; }

    public Catalogs(string folder)
    {
        Folder = folder;
        Directory.CreateDirectory(folder);
    }

    public IEnumerable<string> List() => Directory.GetFiles(Folder, "*.db").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n);

    public string Find(string name) => List().FirstOrDefault(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));

    public bool Exists(string name) => name.Equals("master", StringComparison.OrdinalIgnoreCase) || Find(name) != null;

    public string PathOf(string name) => Path.Combine(Folder, (Find(name) ?? name) + ".db");

    /// <summary>
    /// Removes every catalog, then runs the seed script from master.
    /// </summary>
    public void Seed(string script)
    {
        foreach (var file in Directory.GetFiles(Folder, "*.db")) File.Delete(file);
        using var engine = new Engine(this, "master");
        engine.Execute(script, new(), new List<Result>());
    }
}

public class Engine : IDisposable
{
    private static readonly Regex TokenPattern = new(@"(?<w>\s+|--[^\n]*|/\*.*?\*/)|(?<s>[Nn]?'(?:[^']|'')*')|(?<i>\[[^\]]*\]|""[^""]*"")|(?<n>\d+(?:\.\d*)?|\.\d+)|(?<k>[A-Za-z_@#][\w@#$]*)|(?<o><>|!=|<=|>=|.)", RegexOptions.Singleline);
    private static readonly HashSet<string> Starters = new(StringComparer.OrdinalIgnoreCase) { "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "ALTER", "DROP", "IF", "ELSE", "BEGIN", "END", "USE", "EXEC", "EXECUTE" };
    private static readonly HashSet<string> TextTypes = new(StringComparer.OrdinalIgnoreCase) { "CHAR", "VARCHAR", "NCHAR", "NVARCHAR", "TEXT", "NTEXT" };
    /// <summary>
    /// This sys.columns has only object_id and name; SQL Server's view has many more columns, which
    /// a query here cannot use.
    /// </summary>
    private const string SysColumns = "(SELECT m.rowid AS object_id, p.name AS name FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table')";

    private readonly Catalogs _catalogs;
    private SqliteConnection _db;
    private string _catalog;

    private record Tok(string Text, char Kind, bool Space);

    private class Stmt
    {
        public List<Tok> Tokens, Condition;
        public Stmt Then, Else;
        public List<Stmt> Body;
    }

    public Engine(Catalogs catalogs, string catalog)
    {
        _catalogs = catalogs;
        Use(catalog);
    }

    public void Dispose() => _db?.Dispose();

    public static double ToJulian(DateTime d) => d.ToOADate() + 2415018.5;

    public static DateTime FromJulian(double jd) => DateTime.FromOADate(jd - 2415018.5);

    /// <summary>
    /// Opens the catalog with SQL Server's ways: the default collation (case-insensitive,
    /// trailing spaces ignored), GETUTCDATE and POWER, DYNAMICS attached and master's list of
    /// catalogs.
    /// </summary>
    private void Use(string catalog)
    {
        if (!_catalogs.Exists(catalog)) throw new InvalidOperationException($"Database '{catalog}' does not exist.");
        _db?.Dispose();
        bool master = catalog.Equals("master", StringComparison.OrdinalIgnoreCase);
        _catalog = master ? "master" : _catalogs.Find(catalog);
        // Master opens in memory, so whatever is created in it is lost on the next USE or on
        // Dispose; SQL Server keeps master on disk.
        _db = new SqliteConnection($"Data Source={(master ? ":memory:" : _catalogs.PathOf(catalog))};Pooling=False");
        _db.Open();
        _db.CreateCollation("SQLSRV", (a, b) => string.Compare(a.TrimEnd(' '), b.TrimEnd(' '), StringComparison.OrdinalIgnoreCase));
        // GETUTCDATE returns the number from ToJulian, not a datetime as in SQL Server, so a
        // selected GETUTCDATE() comes back typed f, not d.
        _db.CreateFunction("GETUTCDATE", () => ToJulian(DateTime.UtcNow), false);
        _db.CreateFunction("POWER", (double a, double b) => Math.Pow(a, b));
        if (!_catalog.Equals("DYNAMICS", StringComparison.OrdinalIgnoreCase) && _catalogs.Find("DYNAMICS") != null)
        {
            Run($"ATTACH DATABASE '{_catalogs.PathOf("DYNAMICS")}' AS DYNAMICS");
        }
        Run("CREATE TEMP TABLE sysdatabases(name NVARCHAR(128), dbid INT, crdate DATETIME)");
        int id = 1;
        foreach (var name in new[] { "master" }.Concat(_catalogs.List()))
        {
            // Unlike SQL Server, crdate is the time the catalog was opened here, and dbid follows
            // master first and then name order.
            Run("INSERT INTO temp.sysdatabases VALUES ($n, $id, $d)", new() { ["$n"] = name, ["$id"] = id++, ["$d"] = ToJulian(DateTime.UtcNow) });
        }
    }

    public void Execute(string sql, Dictionary<string, object> parameters, List<Result> results)
    {
        // Kinds: s string, i quoted name, n number, k word, o operator; w (space, comments) is dropped.
        var tokens = TokenPattern.Matches(sql).Where(m => !m.Groups["w"].Success).Select(m => new Tok(m.Value,
            "sink".FirstOrDefault(k => m.Groups[k.ToString()].Success, 'o'),
            m.Index > 0 && (char.IsWhiteSpace(sql[m.Index - 1]) || sql[m.Index - 1] == '/'))).ToList();
        int p = 0;
        foreach (var stmt in ParseList(tokens, ref p, false)) Run(stmt, parameters, results);
    }

    #region Parsing

    private static bool Is(List<Tok> t, int i, string word) => i < t.Count && t[i].Kind == 'k' && t[i].Text.Equals(word, StringComparison.OrdinalIgnoreCase);

    private static string Next(List<Tok> t, int i) => i + 1 < t.Count ? t[i + 1].Text : "";

    private static List<Stmt> ParseList(List<Tok> t, ref int p, bool untilEnd)
    {
        var list = new List<Stmt>();
        while (p < t.Count)
        {
            if (untilEnd && Is(t, p, "END")) { p++; break; }
            if (t[p].Text == ";") { p++; continue; }
            list.Add(ParseStatement(t, ref p));
        }
        return list;
    }

    /// <summary>
    /// IF condition statement [ELSE statement], BEGIN ... END, or one plain statement, which ends
    /// at a semicolon or where the next statement begins.
    /// </summary>
    private static Stmt ParseStatement(List<Tok> t, ref int p)
    {
        if (Is(t, p, "IF"))
        {
            p++;
            var s = new Stmt { Condition = Collect(t, ref p) };
            s.Then = ParseStatement(t, ref p);
            if (Is(t, p, "ELSE")) { p++; s.Else = ParseStatement(t, ref p); }
            return s;
        }
        if (Is(t, p, "BEGIN"))
        {
            p++;
            return new Stmt { Body = ParseList(t, ref p, true) };
        }
        return new Stmt { Tokens = Collect(t, ref p) };
    }

    private static List<Tok> Collect(List<Tok> t, ref int p)
    {
        int start = p, depth = 0, cases = 0;
        bool insert = Is(t, p, "INSERT");
        for (; p < t.Count; p++)
        {
            if (t[p].Text == "(") depth++;
            else if (t[p].Text == ")") depth--;
            else if (depth > 0) continue;
            else if (t[p].Text == ";") break;
            else if (Is(t, p, "CASE")) cases++;
            else if (cases > 0 && Is(t, p, "END")) cases--;
            else if (p > start && cases == 0 && t[p].Kind == 'k' && Starters.Contains(t[p].Text) && !(insert && Is(t, p, "SELECT"))) break;
        }
        return t.GetRange(start, p - start);
    }

    private static int Match(List<Tok> t, int open)
    {
        for (int i = open, depth = 0; i < t.Count; i++)
        {
            depth += t[i].Text == "(" ? 1 : t[i].Text == ")" ? -1 : 0;
            if (depth == 0) return i;
        }
        return t.Count - 1;
    }

    #endregion

    #region Running

    /// <summary>
    /// SET statements, such as SET NOCOUNT ON, are skipped with no effect, whereas SQL Server runs
    /// them.
    /// </summary>
    private void Run(Stmt s, Dictionary<string, object> parameters, List<Result> results)
    {
        if (s.Body != null)
        {
            foreach (var b in s.Body) Run(b, parameters, results);
        }
        else if (s.Condition != null)
        {
            var holds = Command($"SELECT CASE WHEN {Translate(s.Condition)} THEN 1 ELSE 0 END", parameters).ExecuteScalar();
            if (Convert.ToInt64(holds) == 1) Run(s.Then, parameters, results);
            else if (s.Else != null) Run(s.Else, parameters, results);
        }
        else if (s.Tokens.Count == 0 || Is(s.Tokens, 0, "SET"))
        {
        }
        else if (Is(s.Tokens, 0, "USE"))
        {
            Use(s.Tokens[1].Text.Trim('[', ']'));
        }
        else if (Is(s.Tokens, 0, "CREATE") && Is(s.Tokens, 1, "DATABASE"))
        {
            new SqliteConnection($"Data Source={_catalogs.PathOf(s.Tokens[2].Text.Trim('[', ']'))};Pooling=False").Open();
        }
        else if (Is(s.Tokens, 0, "EXEC") || Is(s.Tokens, 0, "EXECUTE"))
        {
            // EXEC sp_executesql N'statement', N'declarations', @name = @value, ...
            var t = s.Tokens;
            var inner = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 6; i + 2 < t.Count; i += 4) inner[t[i].Text] = parameters.GetValueOrDefault(t[i + 2].Text);
            // Every EXEC is run as sp_executesql, with parameters read at fixed token positions in
            // steps of four and the declarations ignored; SQL Server would run the procedure it
            // names.
            Execute(t[2].Text.TrimStart('N', 'n')[1..^1].Replace("''", "'"), inner, results);
        }
        else if (Is(s.Tokens, 0, "SELECT"))
        {
            results.Add(Query(Command(Translate(s.Tokens), parameters)));
        }
        else
        {
            int count = Command(Translate(s.Tokens), parameters).ExecuteNonQuery();
            if (Is(s.Tokens, 0, "INSERT") || Is(s.Tokens, 0, "UPDATE") || Is(s.Tokens, 0, "DELETE")) results.Add(new Result { Count = count });
        }
    }

    private void Run(string sql, Dictionary<string, object> parameters = null) => Command(sql, parameters ?? new()).ExecuteNonQuery();

    private SqliteCommand Command(string sql, Dictionary<string, object> parameters)
    {
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            if (sql.Contains(name, StringComparison.OrdinalIgnoreCase)) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }
        return cmd;
    }

    /// <summary>
    /// Reads the whole result, then types each column: a DATETIME column is a date, whole numbers
    /// are int where they all fit, other numbers float, and the rest text.
    /// </summary>
    private static Result Query(SqliteCommand cmd)
    {
        using var reader = cmd.ExecuteReader();
        var r = new Result { Names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray() };
        var declared = new string[reader.FieldCount];
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            for (int i = 0; i < row.Length; i++)
            {
                row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                declared[i] ??= reader.GetDataTypeName(i);
            }
            r.Rows.Add(row);
        }
        r.Types = Enumerable.Range(0, r.Names.Length).Select(i =>
        {
            var values = r.Rows.Select(row => row[i]).Where(v => v != null).ToList();
            if ((declared[i] ?? "").Contains("DATE", StringComparison.OrdinalIgnoreCase)) return 'd';
            // Column types are guessed from the returned values, not taken from the declared types
            // as SQL Server reports them: a BIGINT column whose values all fit comes back as i,
            // and a non-date column with no non-null values comes back as s.
            if (values.Count > 0 && values.All(v => v is long)) return values.All(v => (long)v is >= int.MinValue and <= int.MaxValue) ? 'i' : 'l';
            if (values.Count > 0 && values.All(v => v is long or double)) return 'f';
            return 's';
        }).ToArray();
        return r;
    }

    /// <summary>
    /// Rewrites T-SQL into SQLite: N'' literals, dbo. and DB.. prefixes, TOP n, alias = (subquery),
    /// OBJECT_ID, sys.columns, IDENTITY and the collation of text columns.
    /// </summary>
    private string Translate(List<Tok> t)
    {
        var sb = new StringBuilder();
        string limit = null;
        bool select = Is(t, 0, "SELECT"), ddl = Is(t, 0, "CREATE") || Is(t, 0, "ALTER"), from = false, space = false;
        int depth = 0;
        for (int i = 0; i < t.Count; i++)
        {
            var tok = t[i];
            string text = tok.Text;
            space |= tok.Space;
            depth += text == "(" ? 1 : text == ")" ? -1 : 0;
            from |= depth == 0 && Is(t, i, "FROM");
            if (tok.Kind == 's' && text[0] != '\'')
            {
                text = text[1..];
            }
            else if ((Is(t, i, "dbo") || text == "[dbo]" || Is(t, i, "master") || Is(t, i, "DYNAMICS") && _catalog == "DYNAMICS" || text == ".") && Next(t, i) == ".")
            {
                while (text != "." && Next(t, i) == ".") i++;
                continue;
            }
            else if (Is(t, i, "sys") && Next(t, i) == "." && Is(t, i + 2, "columns"))
            {
                text = SysColumns;
                i += 2;
            }
            else if (Is(t, i, "OBJECT_ID") && Next(t, i) == "(")
            {
                var name = Regex.Replace(t[i + 2].Text.TrimStart('N', 'n').Trim('\'').Replace("[", "").Replace("]", ""), @"^(\w+\.)?(dbo)?\.", "", RegexOptions.IgnoreCase);
                var cmd = Command("SELECT rowid FROM (SELECT rowid, name, type FROM sqlite_master UNION ALL SELECT -rowid, name, type FROM sqlite_temp_master) WHERE type IN ('table', 'view') AND name = $n COLLATE NOCASE", new() { ["$n"] = name });
                // OBJECT_ID becomes a SQLite rowid at translation time, negated for temp tables,
                // rather than a SQL Server object id; a second argument such as the object type is
                // skipped along with the rest of the parentheses.
                text = Convert.ToString(cmd.ExecuteScalar()) is { Length: > 0 } id ? id : "NULL";
                i = Match(t, i + 1);
            }
            else if (select && i == 1 && Is(t, i, "TOP"))
            {
                bool parens = Next(t, i) == "(";
                limit = t[i + (parens ? 2 : 1)].Text;
                i += parens ? 3 : 1;
                continue;
            }
            else if (select && depth == 0 && !from && tok.Kind == 'k' && Next(t, i) == "=" && Next(t, i + 1) == "(")
            {
                int close = Match(t, i + 2);
                text = "(" + Translate(t.GetRange(i + 3, close - i - 3)) + ") AS " + text;
                i = close;
            }
            else if (ddl && Is(t, i, "INT") && Is(t, i + 1, "IDENTITY"))
            {
                i += Next(t, i + 1) == "(" ? Match(t, i + 2) - i : 1;
                text = "INTEGER" + (Is(t, i + 1, "PRIMARY") ? "" : " PRIMARY KEY");
            }
            else if (ddl && tok.Kind == 'k' && TextTypes.Contains(text))
            {
                if (Next(t, i) == "(")
                {
                    int close = Match(t, i + 1);
                    text += string.Concat(t.GetRange(i + 1, close - i).Select(x => x.Text));
                    i = close;
                }
                text += " COLLATE SQLSRV";
            }
            if (space && sb.Length > 0) sb.Append(' ');
            sb.Append(text);
            space = false;
        }
        if (limit != null) sb.Append(" LIMIT ").Append(limit);
        return sb.ToString();
    }

    #endregion
}
