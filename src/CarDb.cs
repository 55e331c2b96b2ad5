namespace TELTATRO.CreateAReport.Data;

using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// SQL safety checks for report queries, and turning driver values such as byte[] into plain values.
/// </summary>
internal static class CarDb
{
    // Verbs the service is willing to run. A data lookup is read-only; anything else is refused.
    private static readonly string[] _allowedPrefixes = { "SELECT", "SHOW", "DESCRIBE", "DESC", "EXPLAIN", "WITH" };
    // SQL modes that change how quotes or backslashes are read.
    private static readonly HashSet<string> _quotingSqlModes = new(StringComparer.OrdinalIgnoreCase) { "NO_BACKSLASH_ESCAPES", "ANSI_QUOTES", "ANSI", "DB2", "MAXDB", "MSSQL", "ORACLE", "POSTGRESQL" };

    /// <summary>
    /// Cuts comments and quoted sections out so they can't hide anything from the checks below.
    /// Sets <paramref name="executableComment"/> when a <c>/*! ... */</c> or <c>/*M! ... */</c> body
    /// is met, which MySQL and MariaDB run as SQL even though it is written inside a comment.
    /// </summary>
    private static string Scrub(string sql, out bool executableComment)
    {
        executableComment = false;
        var visible = new StringBuilder(sql.Length);
        var end = sql.Length;
        var index = 0;
        while (index < end)
        {
            var character = sql[index];
            // "--" opens a comment only when followed by whitespace, a control character, DEL or
            // the end of the text. "5--3" stays as SQL.
            if (character == '-' && index + 1 < end && sql[index + 1] == '-' && (index + 2 >= end || sql[index + 2] <= ' ' || sql[index + 2] == 127))
            {
                // A line comment - but "--" with no space after it is subtraction, not a comment.
                while (index < end && sql[index] != '\n') index++;
            }
            else if (character == '#')
            {
                while (index < end && sql[index] != '\n') index++;
            }
            else if (character == '/' && index + 1 < end && sql[index + 1] == '*')
            {
                // MySQL runs "/*!" bodies as SQL, so they are a statement hidden from the safety check. "/*M!" is the MariaDB form of the same thing.
                if (index + 2 < end && (sql[index + 2] == '!' || (index + 3 < end && (sql[index + 2] == 'M' || sql[index + 2] == 'm') && sql[index + 3] == '!')))
                    executableComment = true;
                index += 2;
                while (index + 1 < end && (sql[index] != '*' || sql[index + 1] != '/')) index++;
                index += 2;
                // Stands in for the comment so the words on either side stay apart.
                visible.Append(' ');
            }
            else if (character == '\'' || character == '"' || character == '`')
            {
                var quote = character;
                index++;
                while (index < end)
                {
                    // Backslash escapes the next character inside ' and " quotes but not inside
                    // backticks. A trailing backslash can push the index past the end, which ends
                    // the loop.
                    if (sql[index] == '\\' && quote != '`')
                    {
                        index += 2;
                        continue;
                    }
                    if (sql[index] == quote)
                    {
                        // A doubled quote is an escaped quote and stays inside the quoted section.
                        // For example, 'it''s' is one section.
                        if (index + 1 < end && sql[index + 1] == quote)
                        {
                            index += 2;
                            continue;
                        }
                        index++;
                        break;
                    }
                    index++;
                }
                // Keep something where the quoted section used to be so it can't glue two words together.
                visible.Append("''");
            }
            else
            {
                visible.Append(character);
                index++;
            }
        }
        return visible.ToString();
    }

    /// <summary>
    /// Returns null when the query may run, otherwise the reason it is refused, in words meant for
    /// the caller.
    /// </summary>
    public static string? RejectIfUnsafe(string sql)
    {
        // Scrubbing first means comments and quoted text can neither pass nor dodge the checks
        // below. For example, a ';' or "INTO OUTFILE" inside a string no longer counts.
        var trimmed = Scrub(sql, out var executableComment).Trim();
        if (executableComment)
            return "executable comments (/*! or /*M!) are not allowed";
        if (trimmed.Length == 0)
            return "query is empty after removing comments";

        var startsWithReadKeyword = false;
        foreach (var prefix in _allowedPrefixes)
        {
            if (!trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            // The keyword must stand as a whole word. "SELECTED" is refused, while "SELECT*" and a
            // bare "SHOW" are accepted.
            if (trimmed.Length == prefix.Length || !char.IsLetterOrDigit(trimmed[prefix.Length]))
            {
                startsWithReadKeyword = true;
                break;
            }
        }
        // After WITH and its common table expressions the statement itself must be a SELECT:
        // "WITH a AS (SELECT 1) DELETE FROM t" is refused.
        if (startsWithReadKeyword && trimmed.StartsWith("WITH", StringComparison.OrdinalIgnoreCase))
            startsWithReadKeyword = Regex.IsMatch(AfterCommonTableExpressions(trimmed), @"^[\s(]*SELECT\b", RegexOptions.IgnoreCase);
        if (!startsWithReadKeyword)
            return "only read-only queries are allowed (SELECT/SHOW/DESCRIBE/EXPLAIN/WITH)";

        // One trailing semicolon is allowed. "SELECT 1; SELECT 2" is refused.
        var firstSemicolon = trimmed.IndexOf(';');
        if (firstSemicolon >= 0 && trimmed[(firstSemicolon + 1)..].Trim().Length > 0)
            return "only a single statement is allowed";

        if (Regex.IsMatch(trimmed, @"INTO\s+(OUTFILE|DUMPFILE)\b", RegexOptions.IgnoreCase))
            return "INTO OUTFILE/DUMPFILE is not allowed";

        return null;
    }

    /// <summary>
    /// What follows the common table expressions of a scrubbed WITH query: the text after the first
    /// closing parenthesis at the outer level that neither another definition (",") nor a body
    /// ("AS") follows. Empty when there is none.
    /// </summary>
    private static string AfterCommonTableExpressions(string scrubbed)
    {
        var depth = 0;
        for (var index = 0; index < scrubbed.Length; index++)
        {
            if (scrubbed[index] == '(') depth++;
            else if (scrubbed[index] == ')' && --depth == 0)
            {
                var rest = scrubbed[(index + 1)..].TrimStart();
                if (!rest.StartsWith(',') && !Regex.IsMatch(rest, @"^AS\b", RegexOptions.IgnoreCase)) return rest;
            }
        }
        return "";
    }

    /// <summary>
    /// The comma-separated sql_mode list with the quoting modes taken out.
    /// </summary>
    internal static string WithoutQuotingSqlModes(string? sqlMode)
        => string.Join(',', (sqlMode ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(mode => !_quotingSqlModes.Contains(mode)));

    /// <summary>
    /// DBNull becomes null, byte[] is decoded as UTF-8, and DateTime becomes its round-trip "o"
    /// string. Every other value passes through unchanged.
    /// </summary>
    public static object? Normalize(object? value) => value switch
    {
        DBNull => null,
        byte[] bytes => Encoding.UTF8.GetString(bytes),
        DateTime dt => dt.ToString("o"),
        _ => value
    };
}
