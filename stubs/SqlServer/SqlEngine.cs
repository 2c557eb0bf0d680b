// Part of the SQL Server stand-in (see TdsServer.cs): runs the T-SQL that CoreToolKit's SqlManager
// sends on SQLite. Each database is a SQLite file attached under its own name; the logins, users and
// role members live in master.db. Statements are taken as given: [db].dbo.[t] names, MERGE,
// IF [NOT] EXISTS (...) BEGIN ... END, USE, CREATE/ALTER/DROP LOGIN, CREATE/DROP USER, ALTER ROLE.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public enum SqlColumnType { Int, BigInt, Bit, Float, DateTime2, Binary, Text }

public sealed class SqlEngineException(int number, string message) : Exception(message)
{
    public int Number { get; } = number;
}

public sealed record StatementResult(IReadOnlyList<(string Name, SqlColumnType Type)>? Columns, List<object?[]>? Rows, int RecordsAffected);

public sealed partial class SqlEngine : IDisposable
{
    private static long _transactions;
    private readonly string _folder;
    private readonly SqliteConnection _connection;
    private readonly HashSet<string> _attached = new(StringComparer.OrdinalIgnoreCase);
    private SqliteTransaction? _transaction;

    public string CurrentDatabase { get; private set; } = "master";
    public long TransactionId { get; private set; }

    public SqlEngine(string folder)
    {
        _folder = folder;
        // Not pooled: a pooled connection would come back with another session's databases attached.
        _connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(folder, "master.db"), DefaultTimeout = 30, Pooling = false }.ToString());
        _connection.Open();
        NonQuery("CREATE TABLE IF NOT EXISTS server_principals (name TEXT PRIMARY KEY COLLATE NOCASE, password TEXT);" +
                 "CREATE TABLE IF NOT EXISTS database_principals (db TEXT COLLATE NOCASE, name TEXT COLLATE NOCASE, login TEXT, PRIMARY KEY (db, name));" +
                 "CREATE TABLE IF NOT EXISTS role_members (db TEXT COLLATE NOCASE, role TEXT COLLATE NOCASE, member TEXT COLLATE NOCASE, PRIMARY KEY (db, role, member));");
    }

    /// <summary>A login named in server_principals must give its password; any other login is let in.</summary>
    public bool Login(string user, string password, string database)
    {
        var stored = Scalar("SELECT password FROM server_principals WHERE name = @n", ("@n", user));
        // SQL Server refuses a login it does not know, with error 18456. This stub lets such a
        // login in, and checks a known login's password by plain string equality.
        if (stored != null && (string)stored != password) return false;
        // Use attaches the database, and SQLite's ATTACH creates a file that is missing. So
        // logging in to, or USE of, a database that does not exist succeeds here, while SQL Server
        // fails.
        Use(database);
        return true;
    }

    public void Begin() { _transaction = _connection.BeginTransaction(); TransactionId = Interlocked.Increment(ref _transactions); }
    public void Commit() { _transaction?.Commit(); _transaction = null; }
    public void Rollback() { _transaction?.Rollback(); _transaction = null; }

    public List<StatementResult> Execute(string sql, Dictionary<string, object?> parameters)
    {
        var results = new List<StatementResult>();
        Run(sql, parameters, results);
        return results;
    }

    private void Run(string sql, Dictionary<string, object?> parameters, List<StatementResult> results)
    {
        var at = 0;
        while (true)
        {
            while (at < sql.Length && (char.IsWhiteSpace(sql[at]) || sql[at] == ';')) at++;
            if (at >= sql.Length) return;
            var rest = sql.Substring(at);
            var conditional = IfExists().Match(rest);
            if (conditional.Success)
            {
                var open = at + conditional.Length - 1;
                var close = Scan(sql, open, untilCloseParen: true);
                var condition = sql.Substring(open + 1, close - open - 1);
                at = close + 1;
                while (at < sql.Length && char.IsWhiteSpace(sql[at])) at++;
                string body;
                if (Word(sql, at, "BEGIN"))
                {
                    var end = Scan(sql, at + 5, untilEnd: true);
                    body = sql.Substring(at + 5, end - at - 5);
                    at = end + 3;
                }
                else
                {
                    var end = Scan(sql, at);
                    body = sql.Substring(at, end - at);
                    at = end;
                }
                var exists = Query(Translate(condition), parameters).Rows!.Count > 0;
                if (exists != conditional.Groups["not"].Success) Run(body, parameters, results);
                continue;
            }
            var stop = Scan(sql, at);
            var statement = sql.Substring(at, stop - at).Trim();
            at = stop;
            var result = Statement(statement, parameters);
            if (result != null) results.Add(result);
        }
    }

    /// <summary>Position of the statement's end: a top-level ';', the closing ')' or the matching END.</summary>
    private static int Scan(string sql, int at, bool untilCloseParen = false, bool untilEnd = false)
    {
        var depth = 0;
        var blocks = 0;
        for (var i = untilCloseParen ? at + 1 : at; i < sql.Length; i++)
        {
            var c = sql[i];
            if (c == '\'' || c == '[' || c == '"')
            {
                var close = c == '[' ? ']' : c;
                for (i++; i < sql.Length; i++)
                    if (sql[i] == close) { if (i + 1 < sql.Length && sql[i + 1] == close) i++; else break; }
                continue;
            }
            if (c == '(') depth++;
            else if (c == ')') { if (depth == 0 && untilCloseParen) return i; depth--; }
            else if (depth == 0 && c == ';' && !untilEnd && !untilCloseParen) return i;
            else if (untilEnd && (Word(sql, i, "BEGIN") || Word(sql, i, "CASE"))) { blocks++; i += 3; }
            else if (untilEnd && Word(sql, i, "END")) { if (blocks == 0) return i; blocks--; i += 2; }
        }
        if (untilCloseParen || untilEnd) throw new SqlEngineException(102, "Incorrect syntax near the end of the batch.");
        return sql.Length;
    }

    private static bool Word(string sql, int at, string word) =>
        at + word.Length <= sql.Length && string.Compare(sql, at, word, 0, word.Length, StringComparison.OrdinalIgnoreCase) == 0
        && (at == 0 || !char.IsLetterOrDigit(sql[at - 1]) && sql[at - 1] != '_')
        && (at + word.Length == sql.Length || !char.IsLetterOrDigit(sql[at + word.Length]) && sql[at + word.Length] != '_');

    private StatementResult? Statement(string statement, Dictionary<string, object?> parameters)
    {
        if (statement.Length == 0) return null;
        Match m;
        if ((m = UseStatement().Match(statement)).Success) { Use(Name(m, "db")); return null; }
        if ((m = MergeStatement().Match(statement)).Success)
        {
            var table = Translate(m.Groups["table"].Value);
            var updated = Query($"UPDATE {table} SET {m.Groups["set"].Value} WHERE {m.Groups["key"].Value} = {m.Groups["param"].Value}", parameters).RecordsAffected;
            if (updated == 0) Query($"INSERT INTO {table} ({m.Groups["cols"].Value}) VALUES ({m.Groups["vals"].Value})", parameters);
            // Only this one MERGE shape is understood, and any other MERGE gets error 102. It
            // reports 1 row affected whatever the update or insert did. SQL Server runs any valid
            // MERGE and counts the rows it touched.
            return new StatementResult(null, null, 1);
        }
        if ((m = LoginStatement().Match(statement)).Success)
        {
            var login = Name(m, "name");
            var password = m.Groups["literal"].Value.Replace("''", "'");
            var exists = Scalar("SELECT 1 FROM server_principals WHERE name = @n", ("@n", login)) != null;
            if (m.Groups["verb"].Value.Equals("CREATE", StringComparison.OrdinalIgnoreCase))
            {
                if (exists) throw new SqlEngineException(15025, $"The server principal '{login}' already exists.");
                NonQuery("INSERT INTO server_principals (name, password) VALUES (@n, @p)", ("@n", login), ("@p", password));
            }
            else
            {
                if (!exists) throw new SqlEngineException(15151, $"Cannot alter the login '{login}', because it does not exist or you do not have permission.");
                NonQuery("UPDATE server_principals SET password = @p WHERE name = @n", ("@n", login), ("@p", password));
            }
            return new StatementResult(null, null, -1);
        }
        if ((m = DropStatement().Match(statement)).Success)
        {
            var name = Name(m, "name");
            var isLogin = m.Groups["kind"].Value.Equals("LOGIN", StringComparison.OrdinalIgnoreCase);
            var removed = isLogin
                ? NonQuery("DELETE FROM server_principals WHERE name = @n", ("@n", name))
                : NonQuery("DELETE FROM database_principals WHERE db = @d AND name = @n", ("@d", CurrentDatabase), ("@n", name));
            if (!isLogin) NonQuery("DELETE FROM role_members WHERE db = @d AND member = @n", ("@d", CurrentDatabase), ("@n", name));
            if (removed == 0 && !m.Groups["ifexists"].Success)
                throw new SqlEngineException(15151, $"Cannot drop the {m.Groups["kind"].Value.ToLowerInvariant()} '{name}', because it does not exist or you do not have permission.");
            return new StatementResult(null, null, -1);
        }
        if ((m = CreateUserStatement().Match(statement)).Success)
        {
            var login = Name(m, "login");
            if (Scalar("SELECT 1 FROM server_principals WHERE name = @n", ("@n", login)) == null)
                throw new SqlEngineException(15007, $"'{login}' is not a valid login or you do not have permission.");
            if (Scalar("SELECT 1 FROM database_principals WHERE db = @d AND name = @n", ("@d", CurrentDatabase), ("@n", Name(m, "name"))) != null)
                throw new SqlEngineException(15023, $"User, group, or role '{Name(m, "name")}' already exists in the current database.");
            NonQuery("INSERT INTO database_principals (db, name, login) VALUES (@d, @n, @l)", ("@d", CurrentDatabase), ("@n", Name(m, "name")), ("@l", login));
            return new StatementResult(null, null, -1);
        }
        if ((m = AlterRoleStatement().Match(statement)).Success)
        {
            var member = Name(m, "member");
            if (Scalar("SELECT 1 FROM database_principals WHERE db = @d AND name = @n", ("@d", CurrentDatabase), ("@n", member)) == null)
                throw new SqlEngineException(15151, $"Cannot add the principal '{member}', because it does not exist or you do not have permission.");
            // The role name is never checked, so adding to or dropping from a role that does not
            // exist succeeds here. SQL Server fails in that case.
            NonQuery(m.Groups["verb"].Value.Equals("ADD", StringComparison.OrdinalIgnoreCase)
                ? "INSERT OR IGNORE INTO role_members (db, role, member) VALUES (@d, @r, @m)"
                : "DELETE FROM role_members WHERE db = @d AND role = @r AND member = @m",
                ("@d", CurrentDatabase), ("@r", Name(m, "role")), ("@m", member));
            return new StatementResult(null, null, -1);
        }
        if (statement.StartsWith("MERGE", StringComparison.OrdinalIgnoreCase))
            throw new SqlEngineException(102, "Incorrect syntax near 'MERGE'.");
        return Query(Translate(statement), parameters);
    }

    private static string Name(Match m, string group) => Unquote(m.Groups[group].Value);

    private static string Unquote(string name) =>
        name.StartsWith('[') ? name[1..^1].Replace("]]", "]") : name;

    private void Use(string database)
    {
        Attach(database);
        CurrentDatabase = database;
    }

    private string Schema(string database)
    {
        Attach(database);
        return database.Equals("master", StringComparison.OrdinalIgnoreCase) ? "main" : "\"" + database.Replace("\"", "\"\"") + "\"";
    }

    private void Attach(string database)
    {
        if (database.Equals("master", StringComparison.OrdinalIgnoreCase) || !_attached.Add(database)) return;
        var file = string.Concat(database.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)) + ".db";
        NonQuery("ATTACH DATABASE @f AS \"" + database.Replace("\"", "\"\"") + "\"", ("@f", Path.Combine(_folder, file)));
    }

    /// <summary>[db].dbo.[t] becomes "db".[t] (dbo.[t] the current database's), sys views become the master tables.</summary>
    private string Translate(string sql)
    {
        sql = ThreePartName().Replace(sql, m => Schema(Unquote(m.Groups["db"].Value)) + ".");
        sql = TwoPartName().Replace(sql, _ => Schema(CurrentDatabase) + ".");
        sql = Regex.Replace(sql, @"\bsys\.server_principals\b", "main.server_principals", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bsys\.database_principals\b",
            "(SELECT name FROM main.database_principals WHERE db = '" + CurrentDatabase.Replace("'", "''") + "')", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bINT\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)", "INTEGER", RegexOptions.IgnoreCase);
        return Regex.Replace(sql, @"(?<![\w'])N'", "'");
    }

    private static object? Value(Dictionary<string, object?> parameters, string name) =>
        parameters.TryGetValue(name, out var value) ? value : throw new SqlEngineException(137, $"Must declare the scalar variable \"{name}\".");

    private StatementResult Query(string sql, Dictionary<string, object?> parameters)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = _transaction;
        command.CommandText = sql;
        foreach (var name in Regex.Matches(sql, @"@\w+").Select(m => m.Value).Distinct(StringComparer.OrdinalIgnoreCase))
            command.Parameters.AddWithValue(name, Stored(Value(parameters, name)));
        using var reader = command.ExecuteReader();
        if (reader.FieldCount == 0)
        {
            reader.Close();
            return new StatementResult(null, null, reader.RecordsAffected);
        }
        var rows = new List<object?[]>();
        var types = new string?[reader.FieldCount];
        while (reader.Read())
        {
            var row = new object?[reader.FieldCount];
            for (var i = 0; i < row.Length; i++)
            {
                row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                types[i] ??= reader.GetDataTypeName(i);
            }
            rows.Add(row);
        }
        // A query that returns no rows leaves every type unset, so all its columns are reported as
        // text. SQL Server reports the declared types.
        var columns = Enumerable.Range(0, reader.FieldCount).Select(i => (reader.GetName(i), ColumnType(types[i] ?? "TEXT"))).ToList();
        return new StatementResult(columns, rows, rows.Count);
    }

    private static SqlColumnType ColumnType(string declared)
    {
        var t = declared.ToUpperInvariant();
        if (t.Contains("BIGINT") || t == "INTEGER") return SqlColumnType.BigInt;
        if (t.Contains("INT")) return SqlColumnType.Int;
        if (t.Contains("BIT")) return SqlColumnType.Bit;
        // DECIMAL, NUMERIC and MONEY columns are reported as float. SQL Server returns them as
        // decimal or money.
        if (t.Contains("REAL") || t.Contains("FLOA") || t.Contains("DOUB") || t.Contains("DECIMAL") || t.Contains("NUMERIC") || t.Contains("MONEY")) return SqlColumnType.Float;
        if (t.Contains("DATE")) return SqlColumnType.DateTime2;
        if (t.Contains("BLOB") || t.Contains("BINARY") || t.Contains("IMAGE")) return SqlColumnType.Binary;
        return SqlColumnType.Text;
    }

    private static object Stored(object? value) => value switch
    {
        null => DBNull.Value,
        bool b => b ? 1L : 0L,
        DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture),
        float f => (double)f,
        byte or short or int => Convert.ToInt64(value),
        _ => value
    };

    private int NonQuery(string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = Command(sql, parameters);
        return command.ExecuteNonQuery();
    }

    private object? Scalar(string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = Command(sql, parameters);
        return command.ExecuteScalar();
    }

    private SqliteCommand Command(string sql, (string Name, object? Value)[] parameters)
    {
        var command = _connection.CreateCommand();
        command.Transaction = _transaction;
        command.CommandText = sql;
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    public void Dispose()
    {
        _transaction?.Dispose();
        _connection.Dispose();
    }

    [GeneratedRegex(@"^IF\s+(?<not>NOT\s+)?EXISTS\s*\(", RegexOptions.IgnoreCase)]
    private static partial Regex IfExists();

    [GeneratedRegex(@"^USE\s+(?<db>\[(?:[^\]]|\]\])+\]|\w+)$", RegexOptions.IgnoreCase)]
    private static partial Regex UseStatement();

    [GeneratedRegex(@"^MERGE\s+INTO\s+(?<table>.+?)\s+AS\s+target\s+USING\s+\(\s*SELECT\s+(?<param>@\w+)\s+AS\s+(?<key>\[(?:[^\]]|\]\])+\])\s*\)\s+AS\s+source\s+ON\s+target\.\k<key>\s*=\s*source\.\k<key>\s+WHEN\s+MATCHED\s+THEN\s+UPDATE\s+SET\s+(?<set>.+?)\s+WHEN\s+NOT\s+MATCHED\s+THEN\s+INSERT\s*\((?<cols>.+?)\)\s*VALUES\s*\((?<vals>.+?)\)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex MergeStatement();

    [GeneratedRegex(@"^(?<verb>CREATE|ALTER)\s+LOGIN\s+(?<name>\[(?:[^\]]|\]\])+\]|\w+)\s+WITH\s+PASSWORD\s*=\s*'(?<literal>(?:[^']|'')*)'$", RegexOptions.IgnoreCase)]
    private static partial Regex LoginStatement();

    [GeneratedRegex(@"^DROP\s+(?<kind>LOGIN|USER)\s+(?<ifexists>IF\s+EXISTS\s+)?(?<name>\[(?:[^\]]|\]\])+\]|\w+)$", RegexOptions.IgnoreCase)]
    private static partial Regex DropStatement();

    [GeneratedRegex(@"^CREATE\s+USER\s+(?<name>\[(?:[^\]]|\]\])+\]|\w+)\s+FOR\s+LOGIN\s+(?<login>\[(?:[^\]]|\]\])+\]|\w+)$", RegexOptions.IgnoreCase)]
    private static partial Regex CreateUserStatement();

    [GeneratedRegex(@"^ALTER\s+ROLE\s+(?<role>\[(?:[^\]]|\]\])+\]|\w+)\s+(?<verb>ADD|DROP)\s+MEMBER\s+(?<member>\[(?:[^\]]|\]\])+\]|\w+)$", RegexOptions.IgnoreCase)]
    private static partial Regex AlterRoleStatement();

    [GeneratedRegex(@"(?<db>\[(?:[^\]]|\]\])+\]|\b[A-Za-z_]\w*)\s*\.\s*(?:\[dbo\]|dbo)?\s*\.", RegexOptions.IgnoreCase)]
    private static partial Regex ThreePartName();

    [GeneratedRegex(@"(?<![\w\].""])(?:\[dbo\]|\bdbo)\.", RegexOptions.IgnoreCase)]
    private static partial Regex TwoPartName();
}
