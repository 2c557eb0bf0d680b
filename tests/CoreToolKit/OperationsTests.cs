/*
 * Exercises the toolkit's logging, trace, decimal math, network and batch-runner helpers, with
 * each test building its own inputs and checking results only through public calls. Loggers and
 * the trace write into a TempDir that is deleted when the test ends. The batch test pairs an
 * in-memory checkpoint with a scripted executor and runs one plan twice against the same
 * checkpoint. The second run must pick up the step states that the first run saved.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using CoreToolKit.Logging;
using CoreToolKit.MathUtilities;
using CoreToolKit.Network;
using CoreToolKit.Operations;

namespace Program.Tests.CoreToolKit;

/// <summary>
/// Placed in the non-parallel timing collection because the network test opens loopback sockets and
/// the trace test resets the static DiagnosticTrace state.
/// </summary>
[Collection(TimingCollection.Name)]
public class OperationsTests
{
    [Fact]
    public void EventAndExceptionLoggers_WriteFileKeepLimitAndSnapshot()
    {
        using var dir = new TempDir();
        string file = Path.Combine(dir.Path, "logs", "events.log");
        // Capacity 2: the in-memory list keeps at most two entries, so logging a third event
        // pushes out "one".
        var events = new EventLogger(file, 2);
        var raised = new List<DataLog>();
        events.NewEventLogged += (_, log) => raised.Add(log);
        events.LogEvent("one");
        events.LogEvent("two", LogLevel.Warning, 7);
        // The snapshot is taken before the third event, so it must still hold the first two
        // messages.
        var snapshot = events.GetDataLogsSnapshot();
        events.LogEvent("three", LogLevel.Critical);
        Assert.Equal(new[] { "one", "two" }, snapshot.Select(l => l.Message));       // a copy, not the live list
        Assert.Equal(new[] { "two", "three" }, events.GetDataLogsSnapshot().Select(l => l.Message));
        Assert.Equal(LogLevel.Critical, raised.Last().Level);
        Assert.Contains("three", File.ReadAllText(file));
        // CallerName is filled with the name of the method that called LogEvent, here this test.
        Assert.Equal(nameof(EventAndExceptionLoggers_WriteFileKeepLimitAndSnapshot), raised[0].CallerName);

        string errors = Path.Combine(dir.Path, "errors.log");
        var exceptions = new ExceptionLogger(errors);
        // Arguments are the exception, 3 and a context string; the context becomes the entry's
        // Message, while the exception text goes to the file.
        exceptions.LogException(new InvalidOperationException("boom"), 3, "contexte");
        var entry = exceptions.GetDataLogsSnapshot().Single();
        Assert.Equal(LogLevel.Error, entry.Level);
        Assert.Equal("contexte", entry.Message);
        Assert.Contains("boom", File.ReadAllText(errors));
        // ParseLogToException rebuilds an exception from the last written entry, and its message
        // still carries the original text.
        Assert.Contains("boom", exceptions.ParseLogToException(exceptions.LastLogEntry).Message);
    }

    [Fact] // diagnostic trace
    public void DiagnosticTrace_WritesOnlyWhileInitialized()
    {
        using var dir = new TempDir();
        // DiagnosticTrace is static, so it is closed first in case an earlier test left it open;
        // the result is ignored.
        DiagnosticTrace.TryClose(out _);
        Assert.False(DiagnosticTrace.TryWrite(TraceEventType.Information, "early", null, out var notReady));
        Assert.IsType<InvalidOperationException>(notReady);
        // A name containing a path separator is refused.
        Assert.False(DiagnosticTrace.TryInitialize(dir.Path, "bad/name", out _));
        Assert.True(DiagnosticTrace.TryInitialize(dir.Path, "tests", out _));
        Assert.True(DiagnosticTrace.TryWrite(TraceEventType.Warning, "traced", new Exception("inner"), out _));
        // The path is read before TryClose, and the file is read only after closing.
        string path = DiagnosticTrace.LogFilePath;
        Assert.True(DiagnosticTrace.TryClose(out _));
        string text = File.ReadAllText(path);
        Assert.Contains("traced", text);
        Assert.Contains("inner", text);
    }

    [Fact]
    public void Math_ScaleAndExactDecimals()
    {
        // 5 sits halfway through 0..10, so it maps to 50 in 0..100.
        Assert.Equal(50, Converters.Scale(5, 0, 10, 0, 100));
        // An empty source range (3..3) gives 0 rather than a division by zero.
        Assert.Equal(0, Converters.Scale(5, 3, 3, 0, 100));
        // 0.125*3 + 0.125*1 = 0.5 exactly; rounding each product first would give 0.38 + 0.13 = 0.51
        Assert.Equal(0.50m, ExactDecimalMath.RoundSumOfProducts(new[] { new[] { 0.125m, 3m }, new[] { 0.125m, 1m } }, 2, MidpointRounding.AwayFromZero));
        // 2.5 rounded to zero decimals with ToEven goes to the even neighbour 2, not 3.
        Assert.Equal(2m, ExactDecimalMath.RoundSumOfProducts(new[] { new[] { 2.5m } }, 0, MidpointRounding.ToEven));
        // 1/3 = 0.333… rounds to 0.33, and on the next line -2/3 = -0.666… rounds to -0.67.
        Assert.Equal(0.33m, ExactDecimalMath.RoundProductRatio(new[] { 1m }, new[] { 3m }, 2, MidpointRounding.ToEven));
        Assert.Equal(-0.67m, ExactDecimalMath.RoundProductRatio(new[] { -2m }, new[] { 3m }, 2, MidpointRounding.ToEven));
        // A zero denominator raises DivideByZeroException, and a single product of 17 factors is
        // refused with ArgumentException.
        Assert.Throws<DivideByZeroException>(() => ExactDecimalMath.RoundProductRatio(new[] { 1m }, new[] { 0m }, 2, MidpointRounding.ToEven));
        Assert.Throws<ArgumentException>(() => ExactDecimalMath.RoundSumOfProducts(new[] { Enumerable.Repeat(1m, 17) }, 2, MidpointRounding.ToEven));
    }

    [Fact]
    public void NetworkTools_ProbeLoopbackPortAndCheckAddresses()
    {
        // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        Assert.True(NetworkTools.IsPortOpen("127.0.0.1", port));
        listener.Stop();
        // After Stop nothing listens, so the same port reads as closed.
        Assert.False(NetworkTools.IsPortOpen("127.0.0.1", port));
        Assert.True(NetworkTools.IsIP("192.168.1.10"));
        // 256 exceeds the 0–255 range of an IPv4 octet.
        Assert.False(NetworkTools.IsIP("256.1.1.1"));
        Assert.Throws<ArgumentException>(() => NetworkTools.Ping("host.example"));
    }

    [Fact]
    public void PublicWebContent_RulesAndTextExtraction()
    {
        Assert.True(PublicWebContent.IsAllowedUri(new Uri("https://example.org/page")));
        Assert.False(PublicWebContent.IsAllowedUri(new Uri("http://example.org/")));
        Assert.False(PublicWebContent.IsAllowedUri(new Uri("https://127.0.0.1/")));
        Assert.False(PublicWebContent.IsAllowedUri(new Uri("https://10.1.2.3/")));
        Assert.False(PublicWebContent.IsAllowedUri(new Uri("https://user:pw@example.org/")));
        Assert.True(PublicWebContent.IsPublicAddress(IPAddress.Parse("8.8.8.8")));
        Assert.False(PublicWebContent.IsPublicAddress(IPAddress.Parse("172.20.0.1")));
        // Tags, the script body and the comment are dropped, and entities are decoded, so "&lt;"
        // becomes "<".
        Assert.Equal("Titre a < b", PublicWebContent.ExtractText("<h1>Titre</h1><script>x()</script><!-- c --> a &lt; b"));
        Assert.Throws<ArgumentException>(() => PublicWebContent.ExtractText("<p>long text</p>", 3));
    }

    sealed class MemoryCheckpoint : IExactBatchCheckpoint
    {
        /// <summary>
        /// The last saved snapshot; it is null until the first SaveAsync.
        /// </summary>
        public ExactBatchSnapshot? Stored;
        /// <summary>
        /// A MemoryStream serves as the disposable handed back for the plan lock; nothing else is
        /// held.
        /// </summary>
        public Task<IDisposable> AcquireAsync(Guid planId, CancellationToken token) => Task.FromResult<IDisposable>(new MemoryStream());
        public Task<ExactBatchSnapshot> ReadAsync(Guid planId, CancellationToken token) => Task.FromResult(Stored!);
        /// <summary>
        /// Optimistic save: expectedRevision must equal the stored revision, counting 0 before any
        /// save, or it throws. The new state replaces any with the same CommandId, and the revision
        /// rises by one per save, e.g. 0→1→2.
        /// </summary>
        public Task<long> SaveAsync(Guid planId, string fingerprint, ExactBatchStepState state, long expectedRevision, CancellationToken token)
        {
            if ((Stored?.Revision ?? 0) != expectedRevision) throw new InvalidOperationException("revision");
            var states = (Stored?.States ?? Array.Empty<ExactBatchStepState>()).Where(s => s.CommandId != state.CommandId).Append(state);
            Stored = new ExactBatchSnapshot(planId, fingerprint, expectedRevision + 1, states);
            return Task.FromResult(Stored.Revision);
        }
    }

    /// <summary>
    /// Records each dispatch together with its mayAlreadyHaveRun flag, then answers with the
    /// supplied function.
    /// </summary>
    sealed class ScriptedExecutor(Func<ExactBatchStep, bool, ExactBatchOutcome> run) : IExactBatchExecutor
    {
        public List<(string Payload, bool MayAlreadyHaveRun)> Calls { get; } = new();
        public Task<ExactBatchOutcome> ExecuteAsync(ExactBatchStep step, bool mayAlreadyHaveRun, CancellationToken token)
        { Calls.Add((step.Payload, mayAlreadyHaveRun)); return Task.FromResult(run(step, mayAlreadyHaveRun)); }
    }

    [Fact]
    public async Task ExactBatch_RunsInOrderBlocksDependentsAndResumesUnknown()
    {
        Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid();
        // B depends on A; C depends on nothing.
        var plan = new ExactBatchPlan(Guid.NewGuid(), new[] { new ExactBatchStep(a, "A"), new ExactBatchStep(b, "B", new[] { a }), new ExactBatchStep(c, "C") });
        var checkpoint = new MemoryCheckpoint();
        // A throws TimeoutException, so its state is Unknown because it may have run. B is Blocked
        // behind it, and C still succeeds.
        var first = new ScriptedExecutor((step, _) => step.Payload == "A" ? throw new TimeoutException() : new ExactBatchOutcome(ExactBatchState.Success, "ok", "r-" + step.Payload));
        var run1 = await ExactBatchRunner.RunAsync(plan, plan.Fingerprint, checkpoint, first);
        Assert.Equal(new[] { "A", "C" }, first.Calls.Select(x => x.Payload));
        Assert.Equal(new[] { ExactBatchState.Unknown, ExactBatchState.Blocked, ExactBatchState.Success }, run1.Snapshot.States.Select(s => s.State));
        Assert.IsType<TimeoutException>(Assert.Single(run1.Errors).Exception);

        var second = new ScriptedExecutor((step, _) => new ExactBatchOutcome(ExactBatchState.Success));
        // The second run uses the same checkpoint: A is re-sent flagged as possibly already run,
        // and B, now unblocked, goes out unflagged.
        var run2 = await ExactBatchRunner.RunAsync(plan, plan.Fingerprint, checkpoint, second);
        Assert.Equal(new[] { ("A", true), ("B", false) }, second.Calls);           // C is never dispatched again
        Assert.All(run2.Snapshot.States, s => Assert.Equal(ExactBatchState.Success, s.State));
        // Attempts counts both dispatches of A.
        Assert.Equal(2, run2.Snapshot.States.First().Attempts);

        // A fingerprint that differs from the saved one is refused, and a plan in which A and B
        // depend on each other is rejected at construction.
        await Assert.ThrowsAsync<ArgumentException>(() => ExactBatchRunner.RunAsync(plan, "changed", checkpoint, second));
        Assert.Throws<ArgumentException>(() => new ExactBatchPlan(Guid.NewGuid(), new[] { new ExactBatchStep(a, "A", new[] { b }), new ExactBatchStep(b, "B", new[] { a }) }));
    }
}
