/*
 * Checks the ClamAV stream scanner against ClamdStandIn, a loopback daemon whose signature date
 * and daily number the tests control. It also covers the update-status file, the update policy and
 * the check mailbox. Scans give Clean, Suspect or Unavailable. Health comes from the signature
 * age, or, when a policy and a status reader are supplied, from the status file judged by
 * ClamAvUpdatePolicy. The mailbox tests write request and result files by hand into two folders
 * under a per-test temporary directory, to pin down which results are accepted.
 */
using System.IO;
using System.Net;
using ClamAvStandIn;
using CoreToolKit.IO;
using Program.Tests.CoreToolKitCom;

namespace Program.Tests.CoreToolKitClamAv;

public sealed class ClamAvTests : IDisposable
{
    /// <summary>
    /// The standard EICAR antivirus test string, which scanners report as a detection although it
    /// is harmless.
    /// </summary>
    private const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cc-clam-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 bytes, far above any file written here unless a smaller limit is
    /// passed.
    /// </summary>
    private static ClamAvStreamScanner Scanner(int port, long maximumBytes = 1 << 20) =>
        new(IPAddress.Loopback, port, maximumBytes, TimeSpan.FromSeconds(5), TimeSpan.FromDays(1));

    private string WriteFile(string name, string text)
    {
        string path = Path.Combine(_dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public async Task ScansCleanAndEicarFilesReportsHealthAndReloads()
    {
        // The 27000 matches the daily number that WriteStatus puts in status files, and the date
        // is the daemon's signature time, here two hours old.
        using var daemon = new ClamdStandIn(0, 27000, DateTime.UtcNow.AddHours(-2));
        var scanner = Scanner(daemon.Port);

        Assert.Equal(ClamAvUpdateHealth.Healthy, await scanner.GetUpdateHealthAsync());
        Assert.Equal(MalwareScanVerdict.Clean, await scanner.ScanAsync(WriteFile("clean.txt", "Rapport du lot 42")));
        Assert.Equal(MalwareScanVerdict.Suspect, await scanner.ScanAsync(WriteFile("eicar.txt", "début " + Eicar + " fin")));
        Assert.True(await scanner.ReloadDatabasesAsync());
    }

    [Fact]
    public async Task HealthFollowsTheSignatureAgeAndOnlyAUsableVersionLetsAScanRun()
    {
        using var daemon = new ClamdStandIn(0, 27000, DateTime.UtcNow.AddDays(-3));
        var scanner = Scanner(daemon.Port);
        string clean = WriteFile("clean.txt", "Rapport");

        // Old signatures give a warning but the file is still scanned.
        Assert.Equal(ClamAvUpdateHealth.Warning, await scanner.GetUpdateHealthAsync());
        Assert.Equal(MalwareScanVerdict.Clean, await scanner.ScanAsync(clean));

        // A signature date more than a day ahead is unusable: no scan.
        daemon.SignaturesTime = DateTime.UtcNow.AddDays(2);
        Assert.Equal(ClamAvUpdateHealth.Unavailable, await scanner.GetUpdateHealthAsync());
        Assert.Equal(MalwareScanVerdict.Unavailable, await scanner.ScanAsync(clean));
    }

    [Fact]
    public async Task NothingListeningIsUnavailableAndAFileOverTheLimitIsSuspect()
    {
        string clean = WriteFile("clean.txt", new string('a', 100));
        // Loopback.FreePort gives a port with nothing listening, so both health and scan fail to
        // connect and report Unavailable instead of throwing.
        var offline = Scanner(Loopback.FreePort());
        Assert.Equal(ClamAvUpdateHealth.Unavailable, await offline.GetUpdateHealthAsync());
        Assert.Equal(MalwareScanVerdict.Unavailable, await offline.ScanAsync(clean));

        using var daemon = new ClamdStandIn(0, 27000, DateTime.UtcNow);
        // The file is exactly 100 bytes: a limit of 99 marks it Suspect, while a limit of 100 lets
        // it through to a Clean verdict, so the limit is inclusive.
        Assert.Equal(MalwareScanVerdict.Suspect, await Scanner(daemon.Port, 99).ScanAsync(clean));
        Assert.Equal(MalwareScanVerdict.Clean, await Scanner(daemon.Port, 100).ScanAsync(clean));
        // A non-loopback address is refused at construction.
        Assert.Throws<ArgumentException>(() => new ClamAvStreamScanner(IPAddress.Parse("10.0.0.1"), 3310, 1, TimeSpan.FromSeconds(1), TimeSpan.FromDays(1)));
    }

    /// <summary>
    /// In a $$ raw string the {{...}} pairs are interpolation holes and single braces stay literal
    /// JSON; the check time is written in round-trip O format.
    /// </summary>
    private string WriteStatus(long daily, DateTimeOffset checkedAt, int schemaVersion = 1) =>
        WriteFile("status.json", $$"""{"SchemaVersion":{{schemaVersion}},"CheckedAtUtc":"{{checkedAt:O}}","DailyVersion":{{daily}},"MainVersion":62,"BytecodeVersion":335}""");

    [Fact]
    public async Task UpdateStatusFileDecidesHealthWithThePolicy()
    {
        using var daemon = new ClamdStandIn(0, 27000, DateTime.UtcNow.AddDays(-10));
        string status = WriteStatus(27000, DateTimeOffset.UtcNow.AddHours(-1));
        // The status file says daily 27000, checked an hour ago, which the policy (warning after
        // one day, block after seven) finds fresh even though the daemon's signatures are ten days
        // old.
        var scanner = new ClamAvStreamScanner(IPAddress.Loopback, daemon.Port, 1 << 20, TimeSpan.FromSeconds(5),
            new ClamAvUpdatePolicy(TimeSpan.FromDays(1), TimeSpan.FromDays(7)), token => ClamAvUpdateStatus.ReadAsync(status, token));

        // The policy, not the daemon's signature date, decides.
        Assert.Equal(ClamAvUpdateHealth.Healthy, await scanner.GetUpdateHealthAsync());
        Assert.Equal(MalwareScanVerdict.Suspect, await scanner.ScanAsync(WriteFile("eicar.txt", Eicar)));

        // After a reload the daemon's daily number no longer matches the status file: no scan.
        Assert.True(await scanner.ReloadDatabasesAsync());
        Assert.Equal(ClamAvUpdateHealth.VersionMismatch, await scanner.GetUpdateHealthAsync());
        Assert.Equal(MalwareScanVerdict.Unavailable, await scanner.ScanAsync(WriteFile("clean.txt", "Rapport")));
    }

    [Fact]
    public async Task UpdatePolicyRules()
    {
        var now = DateTimeOffset.UtcNow;
        var policy = new ClamAvUpdatePolicy(TimeSpan.FromDays(1), TimeSpan.FromDays(7));
        async Task<ClamAvUpdateStatus> Read(long daily, DateTimeOffset checkedAt, int schema = 1) =>
            await ClamAvUpdateStatus.ReadAsync(WriteStatus(daily, checkedAt, schema));

        // With a one-day warning and a seven-day block, a check two days old warns and one eight
        // days old blocks.
        Assert.Equal(ClamAvUpdateHealth.Warning, policy.Evaluate(await Read(5, now.AddDays(-2)), 5, now));
        Assert.Equal(ClamAvUpdateHealth.Blocked, policy.Evaluate(await Read(5, now.AddDays(-8)), 5, now));
        // A mismatch is reported before the age.
        Assert.Equal(ClamAvUpdateHealth.VersionMismatch, policy.Evaluate(await Read(5, now.AddDays(-8)), 6, now));
        // A schema version of 2, a check time an hour in the future and a missing status each give
        // Unavailable.
        Assert.Equal(ClamAvUpdateHealth.Unavailable, policy.Evaluate(await Read(5, now.AddHours(-1), 2), 5, now));
        Assert.Equal(ClamAvUpdateHealth.Unavailable, policy.Evaluate(await Read(5, now.AddHours(1)), 5, now));
        Assert.Equal(ClamAvUpdateHealth.Unavailable, policy.Evaluate(null, 5, now));

        // An administrative reset newer than the check restarts the age clock; one in the future is refused.
        var reset = new ClamAvUpdatePolicy(TimeSpan.FromDays(1), TimeSpan.FromDays(7), now.AddHours(-2));
        // The reset two hours ago is newer than the eight-day-old check, so health reads
        // ManualReset; a check one hour old, newer than the reset, is Healthy again.
        Assert.Equal(ClamAvUpdateHealth.ManualReset, reset.Evaluate(await Read(5, now.AddDays(-8)), 5, now));
        Assert.Equal(ClamAvUpdateHealth.Healthy, reset.Evaluate(await Read(5, now.AddHours(-1)), 5, now));
        var future = new ClamAvUpdatePolicy(TimeSpan.FromDays(1), TimeSpan.FromDays(7), now.AddHours(1));
        Assert.Equal(ClamAvUpdateHealth.Unavailable, future.Evaluate(await Read(5, now.AddHours(-1)), 5, now));
        // Warning and block spans must differ, so two equal seven-day spans are rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => new ClamAvUpdatePolicy(TimeSpan.FromDays(7), TimeSpan.FromDays(7)));

        await Assert.ThrowsAsync<FileNotFoundException>(() => ClamAvUpdateStatus.ReadAsync(Path.Combine(_dir, "missing.json")));
        // A status file of 16385 characters is refused as invalid data.
        await Assert.ThrowsAsync<InvalidDataException>(() => ClamAvUpdateStatus.ReadAsync(WriteFile("big.json", new string(' ', 16385))));
    }

    private (ClamAvCheckMailbox Mailbox, string Requests, string Results) Mailbox()
    {
        string requests = Directory.CreateDirectory(Path.Combine(_dir, "requests")).FullName;
        string results = Directory.CreateDirectory(Path.Combine(_dir, "results")).FullName;
        return (new ClamAvCheckMailbox(requests, results), requests, results);
    }

    /// <summary>
    /// A null failure writes a JSON null, and any other value writes a quoted code; the finish time
    /// uses round-trip format.
    /// </summary>
    private static string Result(string id, bool succeeded, string? failure, DateTimeOffset finished) =>
        $$"""{"RequestId":"{{id}}","Succeeded":{{(succeeded ? "true" : "false")}},"FinishedAtUtc":"{{finished:O}}","FailureCode":{{(failure == null ? "null" : "\"" + failure + "\"")}}}""";

    [Fact]
    public async Task CheckMailboxQueuesARequestAndReadsItsResult()
    {
        var (mailbox, requests, results) = Mailbox();
        var id = Guid.NewGuid();
        string name = id.ToString("N");

        // Enqueuing the same id twice is accepted, and the request file is named after the id in N
        // format and contains exactly that text.
        mailbox.Enqueue(id);
        mailbox.Enqueue(id);
        Assert.Equal(name, File.ReadAllText(Path.Combine(requests, name + ".request")));
        // With no result file yet, ReadResultAsync gives null instead of throwing.
        Assert.Null(await mailbox.ReadResultAsync(id));

        // A failed result with the Cooldown code, finished a minute ago, is accepted and read
        // back.
        File.WriteAllText(Path.Combine(results, name + ".json"), Result(name, false, "Cooldown", DateTimeOffset.UtcNow.AddMinutes(-1)));
        var result = await mailbox.ReadResultAsync(id);
        Assert.False(result!.Succeeded);
        Assert.Equal("Cooldown", result.FailureCode);
    }

    [Fact]
    public async Task CheckMailboxRules()
    {
        var (mailbox, requests, results) = Mailbox();
        var now = DateTimeOffset.UtcNow.AddMinutes(-1);
        // Writes a result under a fresh id, replaces the ID placeholder with that id, and returns
        // whatever ReadResultAsync threw, or null.
        async Task<Exception?> Read(string json)
        {
            var id = Guid.NewGuid();
            File.WriteAllText(Path.Combine(results, id.ToString("N") + ".json"), json.Replace("ID", id.ToString("N")));
            return await Record.ExceptionAsync(() => mailbox.ReadResultAsync(id));
        }

        // A result already there, or a request marked active, queues nothing.
        var done = Guid.NewGuid();
        File.WriteAllText(Path.Combine(results, done.ToString("N") + ".json"), Result(done.ToString("N"), true, null, now));
        mailbox.Enqueue(done);
        var active = Guid.NewGuid();
        File.WriteAllText(Path.Combine(requests, active.ToString("N") + ".active"), "");
        mailbox.Enqueue(active);
        Assert.Empty(Directory.GetFiles(requests, "*.request"));
        Assert.True((await mailbox.ReadResultAsync(done))!.Succeeded);

        // Each of the cases below breaks one rule: a RequestId other than the file's id, a success
        // carrying a failure code, an unknown failure code, a finish time an hour ahead, and a
        // file of 4097 characters.
        Assert.IsType<InvalidDataException>(await Read(Result(Guid.NewGuid().ToString("N"), true, null, now)));
        Assert.IsType<InvalidDataException>(await Read(Result("ID", true, "Cooldown", now)));
        Assert.IsType<InvalidDataException>(await Read(Result("ID", false, "Other", now)));
        Assert.IsType<InvalidDataException>(await Read(Result("ID", true, null, DateTimeOffset.UtcNow.AddHours(1))));
        Assert.IsType<InvalidDataException>(await Read(new string(' ', 4097)));
        Assert.Throws<ArgumentException>(() => mailbox.Enqueue(Guid.Empty));
        // The results folder passed here sits inside the requests folder passed, and the pair is
        // refused.
        Assert.Throws<InvalidDataException>(() => new ClamAvCheckMailbox(_dir, requests));
    }
}
