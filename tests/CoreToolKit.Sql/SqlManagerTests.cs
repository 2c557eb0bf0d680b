using CoreToolKit.Com;
using Microsoft.Data.SqlClient;
using Program.Tests.CoreToolKitCom;
using SqlServerStandIn;

namespace Program.Tests.CoreToolKitSql;

public sealed class SqlManagerTests : IDisposable
{
    private const string CreateItems = "CREATE TABLE [shop].dbo.[items] (id INT PRIMARY KEY, name NVARCHAR(50), qty INT)";
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "cc-sql-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Clearing the pools closes pooled connections first. A deletion that still fails with
        // IOException, for instance on a file that is still open, is ignored rather than failing
        // the test.
        SqlConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// SqlClient takes the port after a comma in the server name. ConnectTimeout of 5 keeps the
    /// tests against a dead port short.
    /// </summary>
    private static SqlConnectionOptions Options(int port, string user = "sa", string password = "sa-password") => new()
    {
        Server = "127.0.0.1," + port, Database = "shop", UserId = user, Password = password, Encrypt = false, ConnectTimeout = 5
    };

    /// <summary>
    /// Managers created with the same file name share one persisted queue, which the tests use to
    /// read back what another manager saved.
    /// </summary>
    private SqlManager Manager(int port, string pending = "pending.json") => new(Options(port), Path.Combine(_dir, pending));

    private async Task<SqlManager> ConnectedWithItems(TdsServer server)
    {
        var manager = Manager(server.Port);
        Assert.True(await manager.ConnectAsync());
        await manager.ExecuteQueryAsync(CreateItems);
        return manager;
    }

    /// <summary>
    /// ToDictionary throws ArgumentException if a key is given twice.
    /// </summary>
    private static Dictionary<string, object> Row(params (string Key, object Value)[] values) => values.ToDictionary(v => v.Key, v => v.Value);

    /// <summary>
    /// Convert.ToInt64 accepts whichever integer type the id column comes back as.
    /// </summary>
    private static async Task<List<long>> Ids(SqlManager manager) =>
        (await manager.SelectAsync("SELECT id FROM [shop].dbo.[items] ORDER BY id")).Select(r => Convert.ToInt64(r["id"])).ToList();

    [Fact]
    public async Task ConnectsAndWritesReadsWithParameters()
    {
        using var server = new TdsServer(0, _dir);
        var manager = await ConnectedWithItems(server);
        Assert.True(manager.IsConnected);

        Assert.Equal(1, await manager.InsertAsync("shop", "items", Row(("id", 1), ("name", "pomme"), ("qty", 3))));
        // The apostrophe checks that values travel as parameters, not pasted into the SQL text.
        Assert.Equal(1, await manager.InsertAsync("shop", "items", Row(("id", 2), ("name", "it's"), ("qty", 4))));
        // Id 3 is new, so this merge inserts. The next merge finds id 1 and updates its qty from 3
        // to 7, which the reads below confirm.
        Assert.Equal(1, await manager.MergeAsync("shop", "items", Row(("id", 3), ("name", "poire"), ("qty", 5)), "id"));
        Assert.Equal(1, await manager.MergeAsync("shop", "items", Row(("id", 1), ("name", "pomme"), ("qty", 7)), "id"));
        Assert.Equal(1, await manager.UpdateAsync("shop", "items", Row(("id", 3)), Row(("qty", 6))));
        // Deleting by name removes id 2. That leaves ids 1 and 3, with qty 7 and 6.
        Assert.Equal(1, await manager.DeleteAsync("shop", "items", Row(("name", "it's"))));

        var rows = await manager.SelectAsync("shop", "items", Row(("id", 1)));
        Assert.Equal("pomme", Assert.Single(rows)["name"]);
        Assert.Equal(7L, Convert.ToInt64(rows[0]["qty"]));
        Assert.Equal(6L, Convert.ToInt64(Assert.Single(await manager.SelectAsync("shop", "items", Row(("name", "poire"))))["qty"]));
        Assert.Equal(new List<long> { 1, 3 }, await Ids(manager));
    }

    [Fact]
    public async Task QueryRules()
    {
        using var server = new TdsServer(0, _dir);
        var manager = await ConnectedWithItems(server);
        await manager.InsertAsync("shop", "items", Row(("id", 1), ("name", "a"), ("qty", 1)));
        await manager.InsertAsync("shop", "items", Row(("id", 2), ("name", "b"), ("qty", 2)));

        // Conditions joined by the given connectors.
        Assert.Equal(2, (await manager.SelectAsync("shop", "items", Row(("name", "a"), ("qty", 2)), new[] { "OR", "AND" })).Count);
        Assert.Empty(await manager.SelectAsync("shop", "items", Row(("name", "a"), ("qty", 2))));

        // ExecuteQueryAsync refuses data statements, runs the others and returns the first value.
        Assert.Null(await manager.ExecuteQueryAsync("DELETE FROM [shop].dbo.[items]"));
        Assert.Equal(2, (await Ids(manager)).Count);
        // A statement starting with WITH is allowed and yields its first value, here the count 2.
        Assert.Equal(2L, Convert.ToInt64(await manager.ExecuteQueryAsync("WITH c AS (SELECT COUNT(*) AS n FROM [shop].dbo.[items]) SELECT n FROM c")));

        // A failed write returns 0 and, unless asked, queues nothing.
        Assert.Equal(0, await manager.InsertAsync("shop", "items", Row(("id", 1), ("name", "dup"), ("qty", 0))));
        Assert.Empty(manager.GetQueries());
        Assert.Equal(0, await manager.InsertAsync("shop", "items", Row(("id", 1), ("name", "dup"), ("qty", 0)), storeOnFailure: true));
        Assert.Single(manager.GetQueries());
        manager.ClearPendingQueries();
        // Clearing also empties the file, since a new manager over the same pending.json reads no
        // queries.
        Assert.Empty(Manager(server.Port).GetQueries());

        // MergeAsync throws ArgumentException when the key column "id" is not in the row.
        await Assert.ThrowsAsync<ArgumentException>(() => manager.MergeAsync("shop", "items", Row(("name", "c")), "id"));
    }

    [Fact]
    public async Task ConnectFailsWhenNothingListens()
    {
        // The port is free, so nothing listens on it.
        var manager = Manager(Loopback.FreePort());
        Assert.False(await manager.ConnectAsync());
        Assert.False(manager.IsConnected);
        // The synchronous Connect does not throw on failure; it only leaves IsConnected false.
        manager.Connect();
        Assert.False(manager.IsConnected);
        await Assert.ThrowsAsync<SqlException>(() => manager.ConnectOrThrowAsync());
        // A transaction needs an open connection, so it throws InvalidOperationException before
        // the delegate runs.
        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.ExecuteInTransactionAsync((c, t, ct) => Task.CompletedTask));
        // Account changes report failure when nothing could run.
        Assert.False(await manager.CreateLoginAndUserAsync("bob", "S3cret!", "shop"));
        Assert.False(await manager.ChangeUserPasswordAsync("bob", "x"));
        Assert.False(await manager.DeleteUserAsync("bob"));
        Assert.False(await manager.UpdateUserRoleAsync("bob", "shop", "db_datawriter"));
    }

    [Fact]
    public async Task WatchedConnectionIsOpenedAgainAfterTheWatchWasStopped()
    {
        using var server = new TdsServer(0, _dir);
        var manager = Manager(server.Port);
        manager.WatchConnection = true;
        // With the watch on, the manager connects without any Connect call from the test.
        await Loopback.Until(() => manager.IsConnected);
        manager.WatchConnection = false;
        // The watch is turned off before Disconnect, so the test shows that turning it on again
        // reconnects a connection that was closed by hand.
        manager.Disconnect();
        manager.WatchConnection = true;
        await Loopback.Until(() => manager.IsConnected);
    }

    [Fact]
    public async Task PendingWritesAreSavedAndReplayedAfterReconnect()
    {
        int port = Loopback.FreePort();
        var offline = Manager(port);
        Assert.False(await offline.ConnectAsync());
        // The last argument is storeOnFailure. Every offline write returns 0 and is queued, which
        // makes five queued writes.
        Assert.Equal(0, await offline.InsertAsync("shop", "items", Row(("id", 1), ("name", "a"), ("qty", 1)), true));
        Assert.Equal(0, await offline.InsertAsync("shop", "items", Row(("id", 2), ("name", "b"), ("qty", 2)), true));
        Assert.Equal(0, await offline.MergeAsync("shop", "items", Row(("id", 3), ("name", "c"), ("qty", 3)), "id", true));
        Assert.Equal(0, await offline.UpdateAsync("shop", "items", Row(("id", 1)), Row(("qty", 9)), null, true));
        Assert.Equal(0, await offline.DeleteAsync("shop", "items", Row(("id", 2)), null, true));

        using var server = new TdsServer(port, _dir);
        SqlConnection.ClearAllPools(); // else SqlClient's pool hands back the failure for a few seconds
        // The setup manager uses its own file, so its table creation leaves the queue in
        // pending.json untouched.
        var setup = Manager(port, "setup.json");
        Assert.True(await setup.ConnectAsync());
        await setup.ExecuteQueryAsync(CreateItems);

        // A new manager reads the saved file and replays it on connect.
        var restarted = Manager(port);
        Assert.Equal(5, restarted.GetQueries().Count());
        // The replay runs in order: insert 1 and 2, merge inserts 3, qty of 1 becomes 9, and 2 is
        // deleted. That leaves ids 1 and 3.
        restarted.Connect();
        Assert.True(restarted.IsConnected);
        Assert.Empty(restarted.GetQueries());
        Assert.Equal(new List<long> { 1, 3 }, await Ids(restarted));
        Assert.Equal(9L, Convert.ToInt64(Assert.Single(await restarted.SelectAsync("shop", "items", Row(("id", 1))))["qty"]));
        // The replay also empties the saved file.
        Assert.Empty(Manager(port).GetQueries());
    }

    [Fact]
    public async Task AWriteThatFailsAgainOnReplayWaitsForTheNextReconnect()
    {
        using var server = new TdsServer(0, _dir);
        var manager = Manager(server.Port);
        Assert.True(await manager.ConnectAsync());
        // The table "missing" does not exist, so the insert fails and is queued.
        Assert.Equal(0, await manager.InsertAsync("shop", "missing", Row(("id", 1)), true));
        manager.Disconnect();

        manager.Connect();
        Assert.True(manager.IsConnected);
        // The replay on reconnect fails again. The query stays queued with a positive Attempt,
        // both in memory and, as the second manager reads, in the file.
        Assert.True(Assert.Single(manager.GetQueries()).Attempt > 0);
        Assert.True(Assert.Single(Manager(server.Port).GetQueries()).Attempt > 0);
    }

    [Fact]
    public async Task TransactionCommitsOrRollsBackOnException()
    {
        using var server = new TdsServer(0, _dir);
        var manager = await ConnectedWithItems(server);
        // The factory returns a transaction delegate that inserts one item with the given id on
        // the connection and transaction it receives.
        Func<int, Func<SqlConnection, SqlTransaction, CancellationToken, Task>> insert = id => async (connection, transaction, token) =>
        {
            using var command = new SqlCommand("INSERT INTO [shop].dbo.[items] (id, name, qty) VALUES (@id, 'x', 0)", connection, transaction);
            command.Parameters.AddWithValue("@id", id);
            await command.ExecuteNonQueryAsync(token);
        };

        await manager.ExecuteInTransactionAsync(insert(1));
        // The second transaction inserts id 2 and then throws. The manager must roll back and let
        // the same TimeoutException out, so only id 1 remains.
        await Assert.ThrowsAsync<TimeoutException>(() => manager.ExecuteInTransactionAsync(async (c, t, ct) =>
        {
            await insert(2)(c, t, ct);
            throw new TimeoutException();
        }));
        Assert.Equal(new List<long> { 1 }, await Ids(manager));
    }

    [Fact]
    public void ConnectionOptionsRoundTripAndRejectStrict()
    {
        var options = Options(1433);
        options.TrustServerCertificate = true;
        var parsed = new SqlConnectionOptions();
        // ToString followed by Parse must give back every option that was set.
        parsed.Parse(options.ToString());
        Assert.Equal((options.Server, options.Database, options.UserId, options.Password, options.Encrypt, options.TrustServerCertificate, options.ConnectTimeout),
            (parsed.Server, parsed.Database, parsed.UserId, parsed.Password, parsed.Encrypt, parsed.TrustServerCertificate, parsed.ConnectTimeout));

        var integrated = new SqlConnectionOptions { Server = "db", IntegratedSecurity = true, UserId = "u", Password = "p" };
        // With integrated security, parsing yields Encrypt true and an empty user and password,
        // even though both were set.
        parsed.Parse(integrated.ToString());
        Assert.True(parsed.IntegratedSecurity && parsed.Encrypt);
        Assert.Equal("", parsed.UserId + parsed.Password);

        // The "Strict" encrypt mode is rejected with NotSupportedException.
        Assert.Throws<NotSupportedException>(() => parsed.Parse("Server=db;Encrypt=Strict"));
    }

    [Fact]
    public async Task AdministersLoginsUsersAndRoles()
    {
        using var server = new TdsServer(0, _dir);
        var admin = await ConnectedWithItems(server);
        async Task<bool> LogsIn(string password)
        {
            // Without clearing, SqlClient's pool would hand back a recent login failure, or a connection already logged in.
            SqlConnection.ClearAllPools();
            // Only error 18456, a failed login, counts as a refusal. Any other SqlException still
            // fails the test.
            try { return await new SqlManager(Options(server.Port, "bob", password), Path.Combine(_dir, "bob.json")).ConnectOrThrowAsync(); }
            catch (SqlException e) when (e.Number == 18456) { return false; }
        }

        Assert.True(await admin.CreateLoginAndUserAsync("bob", "S3cret!", "shop"));
        Assert.True(await LogsIn("S3cret!"));
        Assert.False(await LogsIn("wrong"));
        // A second creation leaves the existing login as it is.
        Assert.True(await admin.CreateLoginAndUserAsync("bob", "Other1", "shop"));
        Assert.False(await LogsIn("Other1"));

        // The quote in the password checks that the new password is passed through intact.
        Assert.True(await admin.ChangeUserPasswordAsync("bob", "N3w'pw"));
        Assert.True(await LogsIn("N3w'pw"));
        Assert.False(await LogsIn("S3cret!"));
        Assert.True(await admin.UpdateUserRoleAsync("bob", "shop", "db_datawriter"));
        // A user that was never created makes the role change report false.
        Assert.False(await admin.UpdateUserRoleAsync("nobody", "shop", "db_datawriter"));

        // Once dropped, the login can be created again with another password.
        Assert.True(await admin.DeleteUserAsync("bob"));
        // A password that failed before would meet the pool's blocking period, so another one is used.
        Assert.True(await admin.CreateLoginAndUserAsync("bob", "Again2", "shop"));
        Assert.True(await LogsIn("Again2"));
        Assert.False(await LogsIn("N3w'pw"));
        // Changing the password of a login that does not exist reports false.
        Assert.False(await admin.ChangeUserPasswordAsync("nobody", "x"));
    }
}
