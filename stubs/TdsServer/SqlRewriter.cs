// Stands in for SQL Server's T-SQL dialect: rewrites the T-SQL the product sends into PostgreSQL statements
// (shared/inventory/sql.md section 4). What the schema in db/ can provide (sys.tables, functions, collations) is left to it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Akte.Stubs.TdsServer;

/// <summary>An error reported to the client with an SQL Server error number.</summary>
sealed class TdsError(int number, string message) : Exception(message)
{
    public int Number { get; } = number;
}

/// <summary>One PostgreSQL statement; $n is bound to Params[n-1] (a T-SQL parameter name such as "@id").</summary>
sealed class PgStatement
{
    public string Sql;
    public string Verb;
    public List<string> Params = new();
}

static class SqlRewriter
{
    enum K { Word, Quoted, Param, Str, Num, Punct }

    sealed class T(K kind, string text, string lead = " ")
    {
        public K Kind = kind;
        public string Text = text;
        public string Lead = lead;
        public bool Is(string w) => Kind == K.Word && string.Equals(Text, w, StringComparison.OrdinalIgnoreCase);
        public bool P(string p) => Kind == K.Punct && Text == p;
    }

    static readonly HashSet<string> TsqlSetOptions = new(StringComparer.OrdinalIgnoreCase)
    {
        "NOCOUNT", "XACT_ABORT", "ANSI_NULLS", "ANSI_PADDING", "ANSI_WARNINGS", "ANSI_NULL_DFLT_ON", "ANSI_DEFAULTS",
        "QUOTED_IDENTIFIER", "ARITHABORT", "CONCAT_NULL_YIELDS_NULL", "NUMERIC_ROUNDABORT", "DATEFORMAT", "DATEFIRST",
        "LANGUAGE", "TEXTSIZE", "FMTONLY", "NO_BROWSETABLE", "LOCK_TIMEOUT", "DEADLOCK_PRIORITY", "TRANSACTION",
        "IMPLICIT_TRANSACTIONS", "ROWCOUNT", "STATISTICS", "CURSOR_CLOSE_ON_COMMIT",
    };

    static readonly HashSet<string> PgReserved = new(StringComparer.OrdinalIgnoreCase)
    {
        "all", "and", "any", "array", "as", "asc", "both", "case", "cast", "check", "collate", "column", "constraint", "create",
        "default", "desc", "distinct", "do", "else", "end", "except", "false", "fetch", "for", "foreign", "from", "grant",
        "group", "having", "in", "intersect", "into", "is", "leading", "limit", "not", "null", "offset", "on", "only", "or",
        "order", "primary", "references", "returning", "select", "some", "table", "then", "to", "trailing", "true", "union",
        "unique", "user", "using", "when", "where", "window", "with",
    };

    static readonly HashSet<string> NotAlias = new(StringComparer.OrdinalIgnoreCase)
    {
        "INNER", "JOIN", "LEFT", "RIGHT", "FULL", "CROSS", "OUTER", "WHERE", "ON", "WITH", "SET", "ORDER", "GROUP",
    };

    static readonly HashSet<string> TableHints = new(StringComparer.OrdinalIgnoreCase)
    {
        "NOLOCK", "READUNCOMMITTED", "ROWLOCK", "UPDLOCK", "HOLDLOCK", "READPAST", "TABLOCK", "TABLOCKX", "XLOCK", "PAGLOCK", "READCOMMITTED",
    };

    static readonly HashSet<string> OrderByEnd = new(StringComparer.OrdinalIgnoreCase)
    {
        "LIMIT", "OFFSET", "FETCH", "FOR", "OPTION", "UNION", "EXCEPT", "INTERSECT", "ROWS", "RANGE",
    };

    /// <summary>Splits a T-SQL batch into PostgreSQL statements. definedParams are the names the command supplied.</summary>
    public static List<PgStatement> Rewrite(string tsql, ICollection<string> definedParams)
    {
        var result = new List<PgStatement>();
        var stmt = new List<T>();
        int depth = 0;
        // Statements are split only at semicolons outside parentheses, so T-SQL statements
        // separated by whitespace alone, which SQL Server runs one after another, stay together in
        // one PgStatement here.
        foreach (var t in Tokenize(tsql).Append(new T(K.Punct, ";")))
        {
            if (t.P("(")) depth++;
            else if (t.P(")")) depth--;
            if (!(t.P(";") && depth == 0)) { stmt.Add(t); continue; }
            if (stmt.Count > 0 && Statement(stmt, definedParams) is { } s) result.Add(s);
            stmt = new List<T>();
        }
        return result;
    }

    static PgStatement Statement(List<T> t, ICollection<string> defined)
    {
        // USE, PRINT and SET with a listed option yield no statement: the database is not
        // switched, nothing is printed and the option takes no effect, whereas SQL Server carries
        // out each of them.
        if (t[0].Is("USE") || t[0].Is("PRINT") || (t[0].Is("SET") && t.Count > 1 && TsqlSetOptions.Contains(t[1].Text))) return null;
        Functions(t);
        OrderByNulls(t);
        Top(t);
        UpdateFrom(t);

        var st = new PgStatement { Verb = t[0].Text.ToUpperInvariant() };
        var numbers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var x in t.Where(x => x.Kind == K.Param))
        {
            // Only the names the command supplied count as declared, so a variable from a DECLARE
            // in the same batch gives error 137 here, while SQL Server accepts it.
            if (!defined.Contains(x.Text, StringComparer.OrdinalIgnoreCase))
                throw new TdsError(137, $"Must declare the scalar variable \"{x.Text}\".");
            if (!numbers.TryGetValue(x.Text, out int n)) { numbers[x.Text] = n = numbers.Count + 1; st.Params.Add(x.Text); }
            x.Text = "$" + n;
        }
        st.Sql = Render(t);
        return st;
    }

    // ---------------------------------------------------------------- tokens

    static List<T> Tokenize(string s)
    {
        var list = new List<T>();
        string lead = "";
        int i = 0;
        char At(int k) => k < s.Length ? s[k] : '\0';
        while (i < s.Length)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c) || (c == '-' && At(i + 1) == '-') || (c == '/' && At(i + 1) == '*'))
            {
                if (c == '-') while (i < s.Length && s[i] != '\n') i++;
                else if (c == '/')
                {
                    int nest = 0;
                    do
                    {
                        if (i + 1 >= s.Length) throw new TdsError(113, "Missing end comment mark '*/'.");
                        if (s[i] == '/' && s[i + 1] == '*') { nest++; i += 2; }
                        else if (s[i] == '*' && s[i + 1] == '/') { nest--; i += 2; }
                        else i++;
                    } while (nest > 0);
                }
                else i++;
                lead = lead == "\n" || c == '\n' ? "\n" : " ";
                continue;
            }
            int start = i;
            K kind;
            string text;
            if (c == '\'' || ((c == 'N' || c == 'n') && At(i + 1) == '\''))
            {
                if (c != '\'') start = ++i;
                for (i++; ; i++)
                {
                    if (i >= s.Length) throw new TdsError(105, "Unclosed quotation mark after the character string.");
                    if (s[i] == '\'') { if (At(i + 1) == '\'') i++; else break; }
                }
                i++;
                kind = K.Str; text = s[start..i];
            }
            else if (c == '[' || c == '"')
            {
                char close = c == '[' ? ']' : '"';
                var sb = new StringBuilder();
                for (i++; ; i++)
                {
                    if (i >= s.Length) throw new TdsError(105, "Unclosed quoted identifier.");
                    if (s[i] == close) { if (At(i + 1) == close) i++; else break; }
                    sb.Append(s[i]);
                }
                i++;
                kind = K.Quoted; text = sb.ToString();
            }
            else if (char.IsLetter(c) || c == '_' || c == '#' || c == '@')
            {
                for (i++; i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '$' or '#' or '@'); i++) { }
                text = s[start..i];
                kind = c == '@' && !text.StartsWith("@@") ? K.Param : K.Word;
            }
            else if (char.IsDigit(c) || (c == '.' && char.IsDigit(At(i + 1))))
            {
                for (i++; i < s.Length && (char.IsDigit(s[i]) || s[i] == '.' ||
                     ((s[i] is 'e' or 'E') && (char.IsDigit(At(i + 1)) || ((At(i + 1) is '+' or '-') && char.IsDigit(At(i + 2))))) ||
                     ((s[i] is '+' or '-') && (At(i - 1) is 'e' or 'E'))); i++) { }
                kind = K.Num; text = s[start..i];
            }
            else
            {
                string two = s.Substring(i, Math.Min(2, s.Length - i));
                i += two is "<>" or "<=" or ">=" or "!=" or "::" or "||" or "!<" or "!>" ? 2 : 1;
                kind = K.Punct; text = s[start..i];
            }
            list.Add(new T(kind, text, lead));
            lead = "";
        }
        return list;
    }

    static string Render(IEnumerable<T> ts)
    {
        var sb = new StringBuilder();
        foreach (var t in ts)
        {
            if (sb.Length > 0) sb.Append(t.Lead);
            sb.Append(t.Kind != K.Quoted ? t.Text
                : Regex.IsMatch(t.Text, @"^[A-Za-z_]\w*$") && !PgReserved.Contains(t.Text) ? t.Text
                : "\"" + (Regex.IsMatch(t.Text, @"^\w+$") ? t.Text.ToLowerInvariant() : t.Text).Replace("\"", "\"\"") + "\"");
        }
        return sb.ToString();
    }

    static int Match(List<T> t, int open)
    {
        for (int i = open, d = 0; i < t.Count; i++)
        {
            if (t[i].P("(")) d++;
            else if (t[i].P(")") && --d == 0) return i;
        }
        throw new TdsError(102, "Incorrect syntax: a '(' is not closed.");
    }

    /// <summary>Index of the first word w at parenthesis depth 0 from start on, or -1.</summary>
    static int Find(List<T> t, int start, params string[] words)
    {
        for (int i = start, d = 0; i < t.Count; i++)
        {
            if (t[i].P("(")) d++;
            else if (t[i].P(")")) d--;
            else if (d == 0 && words.Any(t[i].Is)) return i;
        }
        return -1;
    }

    /// <summary>Top-level comma-separated argument ranges between the parentheses at open and close.</summary>
    static List<List<T>> Args(List<T> t, int open, int close)
    {
        var args = new List<List<T>> { new() };
        for (int i = open + 1, d = 0; i < close; i++)
        {
            if (t[i].P("(")) d++;
            else if (t[i].P(")")) d--;
            if (d == 0 && t[i].P(",")) args.Add(new List<T>());
            else args[^1].Add(t[i]);
        }
        return args;
    }

    // ---------------------------------------------------------------- rewrites

    /// <summary>Functions, CONVERT/CAST types, LIKE, table hints.</summary>
    static void Functions(List<T> t)
    {
        for (int i = 0; i < t.Count; i++)
        {
            var x = t[i];
            bool call = i + 1 < t.Count && t[i + 1].P("(");
            bool emptyCall = call && i + 2 < t.Count && t[i + 2].P(")");
            // LIKE always becomes ILIKE, so matching ignores case whatever the collation, whereas
            // under a case-sensitive collation SQL Server's LIKE respects case; SCOPE_IDENTITY
            // also becomes lastval, which, unlike SQL Server's SCOPE_IDENTITY, is not limited to
            // the current scope.
            if (x.Is("LIKE")) x.Text = "ILIKE";
            else if (x.Is("@@IDENTITY")) x.Text = "lastval()";
            else if (x.Is("WITH") && call && i + 2 < t.Count && TableHints.Contains(t[i + 2].Text)) { t.RemoveRange(i, Match(t, i + 1) - i + 1); i--; }
            else if (x.Kind != K.Word || !call) continue;
            else if (x.Is("ISNULL")) x.Text = "COALESCE";
            else if (x.Is("DATEFROMPARTS")) x.Text = "make_date";
            else if (x.Is("NEWID")) x.Text = "gen_random_uuid";
            else if (x.Is("SCOPE_IDENTITY")) x.Text = "lastval";
            else if ((x.Is("GETDATE") || x.Is("SYSDATETIME") || x.Is("CURRENT_TIMESTAMP")) && emptyCall) { x.Text = "LOCALTIMESTAMP"; t.RemoveRange(i + 1, 2); }
            else if (x.Is("GETUTCDATE") && emptyCall) { x.Text = "(now() AT TIME ZONE 'UTC')"; t.RemoveRange(i + 1, 2); }
            else if (x.Is("COUNT"))
            {
                // SQL Server's COUNT is int; PostgreSQL's bigint would fail GetInt32 and (int) unboxing.
                int close = Match(t, i + 1);
                if (close + 2 < t.Count && t[close + 1].Is("OVER") && t[close + 2].P("(")) close = Match(t, close + 2);
                t.InsertRange(close + 1, new[] { new T(K.Word, "AS"), new T(K.Word, "integer"), new T(K.Punct, ")", "") });
                t.InsertRange(i, new[] { new T(K.Word, "CAST", x.Lead), new T(K.Punct, "(", "") });
                x.Lead = "";
                i += 2;
            }
            else if (x.Is("CONVERT"))
            {
                int close = Match(t, i + 1);
                var a = Args(t, i + 1, close);
                if (a.Count < 2) throw new TdsError(102, "Incorrect syntax near 'CONVERT'.");
                var repl = new List<T> { new(K.Word, "CAST", x.Lead), new(K.Punct, "(", "") };
                repl.AddRange(a[1]);
                repl.Add(new T(K.Word, "AS"));
                repl.Add(new T(K.Word, PgType(a[0])));
                repl.Add(new T(K.Punct, ")", ""));
                t.RemoveRange(i, close - i + 1);
                t.InsertRange(i, repl);
            }
            else if (x.Is("CAST"))
            {
                int close = Match(t, i + 1);
                int asAt = -1;
                for (int k = i + 2, d = 0; k < close; k++)
                {
                    if (t[k].P("(")) d++;
                    else if (t[k].P(")")) d--;
                    else if (d == 0 && t[k].Is("AS")) asAt = k;
                }
                if (asAt < 0) continue;
                var type = t.GetRange(asAt + 1, close - asAt - 1);
                t.RemoveRange(asAt + 1, close - asAt - 1);
                t.Insert(asAt + 1, new T(K.Word, PgType(type)));
            }
        }
    }

    static string PgType(List<T> ty)
    {
        string name = ty[0].Text.ToLowerInvariant();
        string args = ty.Count > 1 ? Render(ty.Skip(1)).Replace(" ", "") : "";
        bool max = args.Contains("max", StringComparison.OrdinalIgnoreCase);
        return name switch
        {
            "bit" => "boolean",
            "tinyint" => "smallint",
            "int" => "integer",
            "datetime" or "datetime2" or "smalldatetime" => "timestamp",
            "datetimeoffset" => "timestamptz",
            "uniqueidentifier" => "uuid",
            "float" => "double precision",
            "money" or "smallmoney" => "numeric(19,4)",
            "nvarchar" or "varchar" or "sysname" => max || args == "" ? "text" : "varchar" + args,
            "nchar" or "char" => "char" + args,
            "ntext" or "text" => "text",
            "varbinary" or "binary" or "image" => "bytea",
            _ => Render(ty),
        };
    }

    /// <summary>SQL Server sorts NULLs first ascending and last descending; PostgreSQL the other way round.</summary>
    static void OrderByNulls(List<T> t)
    {
        for (int i = 0; i + 1 < t.Count; i++)
        {
            if (!(t[i].Is("ORDER") && t[i + 1].Is("BY"))) continue;
            var ends = new List<int>();
            int j = i + 2, d = 0;
            for (; j < t.Count; j++)
            {
                if (t[j].P("(")) d++;
                else if (t[j].P(")")) { if (d-- == 0) break; }
                else if (d == 0 && t[j].P(",")) ends.Add(j);
                else if (d == 0 && t[j].Kind == K.Word && OrderByEnd.Contains(t[j].Text)) break;
            }
            ends.Add(j);
            for (int e = ends.Count - 1; e >= 0; e--)
            {
                int end = ends[e], begin = e == 0 ? i + 2 : ends[e - 1] + 1;
                if (t.Skip(begin).Take(end - begin).Any(x => x.Is("NULLS"))) continue;
                t.InsertRange(end, new[] { new T(K.Word, "NULLS"), new T(K.Word, t[end - 1].Is("DESC") ? "LAST" : "FIRST") });
            }
            i = j;
        }
    }

    /// <summary>SELECT [DISTINCT] TOP n … becomes SELECT [DISTINCT] … LIMIT n at the end of that query.</summary>
    static void Top(List<T> t)
    {
        for (int i = 1; i < t.Count; i++)
        {
            // TOP is only rewritten after SELECT, DISTINCT or ALL; SQL Server also accepts TOP (n)
            // after UPDATE, DELETE and INSERT, which stays as it is here.
            if (!t[i].Is("TOP") || !(t[i - 1].Is("SELECT") || t[i - 1].Is("DISTINCT") || t[i - 1].Is("ALL"))) continue;
            int last = t[i + 1].P("(") ? Match(t, i + 1) : i + 1;
            var n = t.GetRange(i + 1, last - i);
            t.RemoveRange(i, last - i + 1);
            int j = i, d = 0;
            for (; j < t.Count; j++)
            {
                if (t[j].P("(")) d++;
                else if (t[j].P(")") && d-- == 0) break;
            }
            t.Insert(j, new T(K.Word, "LIMIT"));
            t.InsertRange(j + 1, n);
        }
    }

    /// <summary>
    /// UPDATE t SET … FROM t AS a JOIN b ON c WHERE w (the target repeated under an alias, S43) would be a self-join
    /// in PostgreSQL that updates every row; it becomes UPDATE t AS a SET … FROM b WHERE (c) AND (w).
    /// </summary>
    static void UpdateFrom(List<T> t)
    {
        if (!t[0].Is("UPDATE")) return;
        int set = Find(t, 1, "SET");
        int from = set < 0 ? -1 : Find(t, set + 1, "FROM");
        if (from < 0) { StripSetQualifiers(t); return; }
        int where = Find(t, from + 1, "WHERE"), end = where < 0 ? t.Count : where;
        var target = t.GetRange(1, set - 1);

        int p = from + 1;
        while (p + 2 < end && t[p + 1].P(".")) p += 2;
        var table = t.GetRange(from + 1, p - from);
        p++;
        if (p < end && t[p].Is("AS")) p++;
        string alias = p < end && t[p].Kind is K.Word or K.Quoted && !NotAlias.Contains(t[p].Text) ? t[p++].Text : null;
        bool same = Same(table[^1].Text, target[^1].Text) || (alias != null && target.Count == 1 && Same(alias, target[0].Text));
        if (!same) { StripSetQualifiers(t); return; }

        var rest = t.GetRange(p, end - p);
        List<T> cond = null;
        if (rest.Count > 0 && rest[0].P(",")) rest.RemoveAt(0);
        else if (rest.Count > 0)
        {
            int k = rest[0].Is("INNER") ? 1 : 0;
            if (!rest[k].Is("JOIN")) return; // LEFT/RIGHT/CROSS joins to the target: left as they are
            int on = Find(rest, k + 1, "ON");
            if (on < 0) return;
            int ce = Find(rest, on + 1, "INNER", "LEFT", "RIGHT", "FULL", "CROSS", "JOIN");
            if (ce < 0) ce = rest.Count;
            cond = rest.GetRange(on + 1, ce - on - 1);
            rest = rest.GetRange(k + 1, on - k - 1).Concat(rest.Skip(ce)).ToList();
        }
        var w = where < 0 ? new List<T>() : t.Skip(where + 1).ToList();
        var nu = new List<T> { t[0] };
        nu.AddRange(table);
        if (alias != null) { nu.Add(new T(K.Word, "AS")); nu.Add(new T(K.Word, alias)); }
        nu.AddRange(t.GetRange(set, from - set));
        if (rest.Count > 0) { nu.Add(new T(K.Word, "FROM")); nu.AddRange(rest); }
        if (cond != null || w.Count > 0) nu.Add(new T(K.Word, "WHERE"));
        if (cond != null) { nu.Add(new T(K.Punct, "(")); nu.AddRange(cond); nu.Add(new T(K.Punct, ")")); }
        if (cond != null && w.Count > 0) nu.Add(new T(K.Word, "AND"));
        if (w.Count > 0) { nu.Add(new T(K.Punct, "(")); nu.AddRange(w); nu.Add(new T(K.Punct, ")")); }
        t.Clear();
        t.AddRange(nu);
        StripSetQualifiers(t);
    }

    static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>PostgreSQL does not allow "SET alias.col = …".</summary>
    static void StripSetQualifiers(List<T> t)
    {
        int set = Find(t, 1, "SET");
        if (set < 0) return;
        int end = Find(t, set + 1, "FROM", "WHERE");
        if (end < 0) end = t.Count;
        for (int i = set + 1, d = 0; i + 3 < end; i++)
        {
            bool itemStart = d == 0 && (i == set + 1 || t[i - 1].P(","));
            if (t[i].P("(")) d++;
            else if (t[i].P(")")) d--;
            if (itemStart && t[i + 1].P(".") && t[i + 3].P("=")) { t[i + 2].Lead = t[i].Lead; t.RemoveRange(i, 2); end -= 2; }
        }
    }
}
