// Stand-in for SQL Server used on this machine, handing every statement to PostgreSQL: turns the T-SQL forms the service uses into PostgreSQL.
using System.Text;

namespace SqlServerStandIn;

/// <summary>One PostgreSQL statement: its text with $n placeholders, and for each $n the index of the client's parameter.</summary>
sealed record PgStatement(string Sql, List<int> Args, string Verb);

static class TSql
{
    enum T { Space, Comment, Word, Str, Ident, Param, Num, Punct }
    sealed record Tok(T Kind, string Text)
    {
        public bool Is(string word) => Kind == T.Word && Text.Equals(word, StringComparison.OrdinalIgnoreCase);
        public bool Blank => Kind is T.Space or T.Comment;
    }

    /// <summary>Splits a T-SQL batch into PostgreSQL statements. paramNames are the client's parameter names ("@x"), matched case-insensitively.</summary>
    public static List<PgStatement> Translate(string tsql, IReadOnlyList<string> paramNames)
    {
        var result = new List<PgStatement>();
        foreach (var stmt in Split(Lex(tsql)))
        {
            var s = Rewrite(stmt, paramNames, out var args);
            if (s != null) result.Add(new PgStatement(s, args, FirstWord(stmt)));
        }
        return result;
    }

    /// <summary>A stored procedure called by name becomes a call of the PostgreSQL function of that name, with named arguments.</summary>
    public static PgStatement ProcedureCall(string procName, IReadOnlyList<string> paramNames)
    {
        var name = procName.Split('.').Last().Trim('[', ']', '"').ToLowerInvariant();
        var args = new List<string>();
        for (int i = 0; i < paramNames.Count; i++)
        {
            var p = paramNames[i].TrimStart('@').ToLowerInvariant();
            args.Add(p.Length == 0 ? $"${i + 1}" : $"{p} => ${i + 1}");
        }
        return new PgStatement($"select * from {name}({string.Join(", ", args)})", Enumerable.Range(0, paramNames.Count).ToList(), "select");
    }

    static List<Tok> Lex(string s)
    {
        var toks = new List<Tok>();
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            int start = i;
            if (char.IsWhiteSpace(c)) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; toks.Add(new(T.Space, s[start..i])); }
            else if (c == '-' && At(s, i + 1) == '-') { while (i < s.Length && s[i] != '\n') i++; toks.Add(new(T.Comment, s[start..i])); }
            else if (c == '/' && At(s, i + 1) == '*')
            {
                int depth = 0;
                do
                {
                    if (s[i] == '/' && At(s, i + 1) == '*') { depth++; i += 2; }
                    else if (s[i] == '*' && At(s, i + 1) == '/') { depth--; i += 2; }
                    else i++;
                } while (depth > 0 && i < s.Length);
                toks.Add(new(T.Comment, s[start..Math.Min(i, s.Length)]));
            }
            else if (c == '\'' || ((c == 'N' || c == 'n') && At(s, i + 1) == '\''))
            {
                if (c != '\'') { i++; start = i; } // N'..' is just a string in PostgreSQL
                i++;
                while (i < s.Length) { if (s[i] == '\'') { if (At(s, i + 1) == '\'') i += 2; else { i++; break; } } else i++; }
                toks.Add(new(T.Str, s[start..i]));
            }
            else if (c == '"' || (c == '[' && !(toks.Count > 0 && (toks[^1].Kind == T.Word || toks[^1].Text is ")" or "]"))))
            {
                char close = c == '[' ? ']' : '"'; // [x] after a word or ')' is PostgreSQL's subscript, not a T-SQL name
                var sb = new StringBuilder();
                i++;
                while (i < s.Length) { if (s[i] == close) { if (At(s, i + 1) == close) { sb.Append(close); i += 2; } else { i++; break; } } else sb.Append(s[i++]); }
                var name = sb.ToString();
                bool simple = name.Length > 0 && !char.IsDigit(name[0]) && name.All(ch => char.IsLetterOrDigit(ch) || ch == '_');
                // T-SQL identifiers are case-insensitive; PostgreSQL folds unquoted ones to lower case.
                toks.Add(simple ? new(T.Word, name) : new(T.Ident, "\"" + name.ToLowerInvariant().Replace("\"", "\"\"") + "\""));
            }
            else if (c == '$' && DollarTag(s, i) is string tag)
            {
                int end = s.IndexOf(tag, i + tag.Length, StringComparison.Ordinal);
                i = end < 0 ? s.Length : end + tag.Length;
                toks.Add(new(T.Str, s[start..i]));
            }
            else if (c == '@' && At(s, i + 1) != '@' && IsIdent(At(s, i + 1)))
            {
                i++;
                while (i < s.Length && IsIdent(s[i])) i++;
                toks.Add(new(T.Param, s[start..i]));
            }
            else if (c == '@' && At(s, i + 1) == '@') { i += 2; while (i < s.Length && IsIdent(s[i])) i++; toks.Add(new(T.Word, s[start..i])); }
            else if (char.IsDigit(c)) { while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++; toks.Add(new(T.Num, s[start..i])); }
            else if (IsIdent(c)) { while (i < s.Length && (IsIdent(s[i]) || s[i] == '$')) i++; toks.Add(new(T.Word, s[start..i])); }
            else if (c == ':' && At(s, i + 1) == ':') { i += 2; toks.Add(new(T.Punct, "::")); }
            else { i++; toks.Add(new(T.Punct, c.ToString())); }
        }
        return toks;
    }

    static char At(string s, int i) => i < s.Length ? s[i] : '\0';
    static bool IsIdent(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '#';
    static string DollarTag(string s, int i)
    {
        int j = i + 1;
        while (j < s.Length && (char.IsLetterOrDigit(s[j]) || s[j] == '_')) j++;
        return j < s.Length && s[j] == '$' && (j == i + 1 || !char.IsDigit(s[i + 1])) ? s[i..(j + 1)] : null;
    }

    static readonly string[] NewlineStarts = { "insert", "update", "delete" };
    static readonly string[] NoSplitAfter = { "do", "or", "of", "instead", "then", "before", "after", "for", "on" };

    /// <summary>Splits at ';' and, as SQL Server allows, before an insert/update/delete that begins a new line.</summary>
    static List<List<Tok>> Split(List<Tok> toks)
    {
        var stmts = new List<List<Tok>>();
        var cur = new List<Tok>();
        int depth = 0;
        for (int i = 0; i < toks.Count; i++)
        {
            var t = toks[i];
            if (t.Kind == T.Punct && t.Text == "(") depth++;
            if (t.Kind == T.Punct && t.Text == ")") depth--;
            if (depth == 0 && t.Kind == T.Punct && t.Text == ";") { stmts.Add(cur); cur = new(); continue; }
            if (depth == 0 && t.Kind == T.Word && NewlineStarts.Any(t.Is) && i > 0 && toks[i - 1].Kind == T.Space && toks[i - 1].Text.Contains('\n')
                && FirstWord(cur) is "select" or "insert" or "update" or "delete"
                && !NoSplitAfter.Any(w => LastWord(cur)?.Is(w) == true))
            { stmts.Add(cur); cur = new(); }
            cur.Add(t);
        }
        stmts.Add(cur);
        return stmts;
    }

    static string FirstWord(List<Tok> s) => s.FirstOrDefault(t => !t.Blank) is { Kind: T.Word } w ? w.Text.ToLowerInvariant() : "";
    static Tok LastWord(List<Tok> s) => s.LastOrDefault(t => !t.Blank);

    static int Next(List<Tok> s, int i) { i++; while (i < s.Count && s[i].Blank) i++; return i; }

    /// <summary>Index of the ')' closing the '(' at i, or -1.</summary>
    static int Close(List<Tok> s, int i)
    {
        for (int d = 0; i < s.Count; i++)
        {
            if (s[i].Kind == T.Punct && s[i].Text == "(") d++;
            if (s[i].Kind == T.Punct && s[i].Text == ")" && --d == 0) return i;
        }
        return -1;
    }

    static string Rewrite(List<Tok> s, IReadOnlyList<string> paramNames, out List<int> args)
    {
        args = new();
        // Trailing blanks and comments go, so that an appended clause is not commented out.
        while (s.Count > 0 && s[^1].Blank) s.RemoveAt(s.Count - 1);
        while (s.Count > 0 && s[0].Blank) s.RemoveAt(0);
        if (s.Count == 0) return null;
        var words = s.Where(t => !t.Blank).ToList();
        // SET NOCOUNT ON and the like: session options PostgreSQL has no use for.
        if (words.Count == 3 && words[0].Is("set") && words[1].Kind == T.Word && (words[2].Is("on") || words[2].Is("off"))) return null;

        string verb = FirstWord(s);
        string suffix = "";
        for (int i = 0; i < s.Count; i++)
        {
            var t = s[i];
            if (t.Kind != T.Word) continue;
            int n = Next(s, i);
            bool call = n < s.Count && s[n].Text == "(";
            if (t.Is("dbo") && n < s.Count && s[n].Text == ".") { s.RemoveRange(i, n + 1 - i); i--; continue; }
            // SQL Server's GETDATE returns a datetime rounded to about a three-hundredth of a
            // second, but here it gets the same microsecond value as SYSDATETIME.
            if (call && (t.Is("getdate") || t.Is("sysdatetime") || t.Is("getutcdate")))
            {
                int c = Close(s, n);
                if (c < 0) continue;
                s.RemoveRange(i, c + 1 - i);
                s.Insert(i, new(T.Word, t.Is("getutcdate") ? "(statement_timestamp() at time zone 'UTC')" : "(statement_timestamp()::timestamp)"));
                continue;
            }
            // SQL Server's ISNULL returns the type of its first argument and cuts a longer
            // replacement to fit it, while coalesce picks a type common to all its arguments.
            if (call && t.Is("isnull")) s[i] = new(T.Word, "coalesce");
            // SQL Server's LEN does not count trailing spaces, but PostgreSQL's length on text
            // does, so 'ab  ' gives 2 under SQL Server and 4 here.
            if (call && t.Is("len")) s[i] = new(T.Word, "length");
            if (call && t.Is("format"))
            {
                int c = Close(s, n), comma = -1;
                for (int j = n + 1, d = 0; j < c; j++)
                {
                    if (s[j].Text == "(") d++; else if (s[j].Text == ")") d--;
                    else if (d == 0 && s[j].Text == ",") comma = j;
                }
                int f = comma < 0 ? -1 : Next(s, comma);
                if (f >= 0 && f < c && s[f].Kind == T.Str)
                {
                    s[i] = new(T.Word, "to_char");
                    s[f] = new(T.Str, "'" + DotNetFormatToPg(s[f].Text[1..^1].Replace("''", "'")).Replace("'", "''") + "'");
                }
            }
        }

        // select [distinct] top N ...  ->  select [distinct] ... limit N
        if (verb == "select")
        {
            int i = Next(s, -1);
            int j = Next(s, i);
            if (j < s.Count && (s[j].Is("distinct") || s[j].Is("all"))) j = Next(s, j);
            // Only the count moves into limit. A PERCENT or WITH TIES after TOP stays where it is,
            // whereas SQL Server reads both as part of TOP.
            if (j < s.Count && s[j].Is("top"))
            {
                int k = Next(s, j), end;
                List<Tok> count;
                if (k < s.Count && s[k].Text == "(") { end = Close(s, k); count = s.GetRange(k, end - k + 1); }
                else { end = k; count = s.GetRange(k, 1); }
                s.RemoveRange(j, end + 1 - j);
                suffix += " limit " + Render(count, paramNames, args);
            }
        }
        // insert/update/delete ... output inserted.x ...  ->  ... returning x
        if (verb is "insert" or "update" or "delete")
        {
            int depth = 0, o = -1;
            for (int i = 0; i < s.Count; i++)
            {
                if (s[i].Text == "(") depth++; else if (s[i].Text == ")") depth--;
                else if (depth == 0 && s[i].Is("output")) { o = i; break; }
            }
            if (o >= 0)
            {
                int e = o + 1;
                for (depth = 0; e < s.Count; e++)
                {
                    if (s[e].Text == "(") depth++; else if (s[e].Text == ")") depth--;
                    else if (depth == 0 && (s[e].Is("values") || s[e].Is("select") || s[e].Is("where") || s[e].Is("from") || s[e].Is("default"))) break;
                }
                var clause = s.GetRange(o + 1, e - o - 1);
                // Both prefixes are simply dropped. In an update, deleted.x therefore yields the
                // row's new value under PostgreSQL's returning, while SQL Server's OUTPUT gives
                // the old one.
                for (int i = clause.Count - 2; i >= 0; i--)
                    if ((clause[i].Is("inserted") || clause[i].Is("deleted")) && clause[i + 1].Text == ".") clause.RemoveRange(i, 2);
                s.RemoveRange(o, e - o);
                suffix += " returning " + Render(clause, paramNames, args).Trim();
            }
        }
        return Render(s, paramNames, args) + suffix;
    }

    /// <summary>Renders tokens, turning @name parameters into $n.</summary>
    static string Render(List<Tok> toks, IReadOnlyList<string> paramNames, List<int> args)
    {
        var sb = new StringBuilder();
        foreach (var t in toks)
        {
            if (t.Kind == T.Param)
            {
                int p = -1;
                for (int i = 0; i < paramNames.Count && p < 0; i++) if (string.Equals(paramNames[i], t.Text, StringComparison.OrdinalIgnoreCase)) p = i;
                if (p >= 0)
                {
                    int k = args.IndexOf(p);
                    if (k < 0) { args.Add(p); k = args.Count - 1; }
                    sb.Append('$').Append(k + 1);
                    continue;
                }
            }
            sb.Append(t.Text);
        }
        return sb.ToString();
    }

    /// <summary>A .NET date format ('yyyyMMddHHmmssfff') as a PostgreSQL to_char pattern ('YYYYMMDDHH24MISSFF3').</summary>
    public static string DotNetFormatToPg(string f)
    {
        var map = new (string Net, string Pg)[]
        {
            ("yyyy", "YYYY"), ("yy", "YY"), ("MMMM", "FMMonth"), ("MMM", "Mon"), ("MM", "MM"), ("M", "FMMM"), ("dddd", "FMDay"), ("ddd", "Dy"),
            ("dd", "DD"), ("d", "FMDD"), ("HH", "HH24"), ("H", "FMHH24"), ("hh", "HH12"), ("h", "FMHH12"), ("mm", "MI"), ("m", "FMMI"),
            ("ss", "SS"), ("s", "FMSS"), ("ffffff", "FF6"), ("fffff", "FF5"), ("ffff", "FF4"), ("fff", "FF3"), ("ff", "FF2"), ("f", "FF1"), ("tt", "AM"),
        };
        var sb = new StringBuilder();
        for (int i = 0; i < f.Length;)
        {
            var m = map.FirstOrDefault(x => string.CompareOrdinal(f, i, x.Net, 0, x.Net.Length) == 0);
            if (m.Net != null) { sb.Append(m.Pg); i += m.Net.Length; }
            else if (char.IsLetter(f[i])) { sb.Append('"').Append(f[i]).Append('"'); i++; }
            else sb.Append(f[i++]);
        }
        return sb.ToString();
    }
}
