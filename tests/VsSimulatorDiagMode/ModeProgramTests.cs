/*
 * Launches the built mode apphost as a child process with given arguments and a UI language
 * variable, and checks its usage, address and connection failures. It also calls
 * RunTransition.EnsureRun directly with fake poll and command delegates. These show that it
 * returns true once a poll confirms, returns false after the timeout, and lets a command's
 * exception escape.
 */
using System;
using System.Diagnostics;
using System.IO;
using VsSimulatorDiag.Mode;

namespace Program.Tests.VsSimulatorDiagMode;

// 007: the console verbs' usage and failure paths, run as the built program, and the Run
// transition's confirmation loop.
public class ModeProgramTests
{
    internal static (int ExitCode, string Out, string Error) RunMode(string? language, params string[] args)
    {
        // The apphost is expected next to the test assembly; on Windows it carries the .exe
        // suffix.
        var apphost = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "VsSimulatorDiag.Mode.exe" : "VsSimulatorDiag.Mode");
        var start = new ProcessStartInfo(apphost) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // Callers pass null for French messages and "en" for English ones.
        start.Environment["VSSIMULATORDIAG_UI_LANGUAGE"] = language;
        using var process = Process.Start(start)!;
        // Standard output is read asynchronously while standard error is read to the end, so a
        // full pipe on either stream cannot block the child and deadlock the test.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        // The 30-second cap makes a hung program fail the test instead of stalling the run.
        Assert.True(process.WaitForExit(30000));
        return (process.ExitCode, output.Result, error);
    }

    [Fact]
    public void BadUsageExitsWithTwoAndPrintsNothing()
    {
        // enter-setup is not an accepted verb, so the program exits with 2 and writes nothing to
        // either stream.
        Assert.Equal((2, "", ""), RunMode(null, "enter-setup"));
    }

    [Fact]
    public void InvalidAddressFailsWithLocalisedMessage()
    {
        // 300 is outside the IPv4 octet range, so the address is rejected before any connection is
        // tried.
        var french = RunMode(null, "read-mode", "300.1.1.1");
        Assert.Equal(1, french.ExitCode);
        Assert.Equal("Adresse IP de VS Creator invalide.", french.Error.Trim());
        var english = RunMode("en", "enter-run", "not-an-ip");
        Assert.Equal((1, "Invalid VS Creator IP address."), (english.ExitCode, english.Error.Trim()));
    }

    [Fact]
    public void NothingListeningFailsTheConnection()
    {
        // 127.0.0.2 is loopback with no VS Creator on it (the stand-in listens on 127.0.0.1 only).
        var run = RunMode(null, "enter-run", "127.0.0.2");
        // A failed connection leaves standard output empty and names the SDK result on standard
        // error.
        Assert.Equal((1, ""), (run.ExitCode, run.Out));
        Assert.Equal("Connexion SDK à 127.0.0.2 : ConnectionFailed", run.Error.Trim());
    }

    [Fact]
    public void RunTransitionWaitsForConfirmationOrTimesOut()
    {
        var polls = 0;
        var entered = false;
        // Confirmed on the third poll after the command.
        Assert.True(RunTransition.EnsureRun(() => entered && ++polls >= 3, () => entered = true, TimeSpan.FromSeconds(5)));
        // polls ends at exactly 3 because && skips the increment while entered is false, so only
        // polls after the command are counted, and polling stops at the first true.
        Assert.Equal(3, polls);

        var watch = Stopwatch.StartNew();
        Assert.False(RunTransition.EnsureRun(() => false, () => { }, TimeSpan.FromMilliseconds(400)));
        // A poll that never confirms gives false no earlier than the 400 ms timeout; the 5000 ms
        // bound allows for scheduling delay.
        Assert.InRange(watch.ElapsedMilliseconds, 400, 5000);

        // An exception from the command is passed out of EnsureRun rather than turned into false.
        Assert.Throws<InvalidOperationException>(() =>
            RunTransition.EnsureRun(() => false, () => throw new InvalidOperationException("refused"), TimeSpan.FromSeconds(5)));
    }
}
