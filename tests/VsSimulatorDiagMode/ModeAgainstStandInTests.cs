/*
 * Runs the built mode program against the simulator hosted by the shared VsCreator fixture and
 * checks its exit code, standard output and standard error. Each test first puts the simulator in
 * a known operation mode through its Action call. Tests that need a mode change to be refused open
 * an edit transaction for their own client, then discard it in finally so that later tests in the
 * collection find no privilege held.
 */
using Program.Tests.VsCreator;
using VsCreator;

namespace Program.Tests.VsSimulatorDiagMode;

// The built 007 program against the stand-in VS Creator on 127.0.0.1:8502.
[Collection("VsCreator")]
public class ModeAgainstStandInTests(VsCreatorFixture fixture)
{
    [Fact]
    public void ReadModeAndEnterRunFollowTheSimulator()
    {
        fixture.Host.Simulator.Action(new Client("test", "test"), "Misc.Input.OperationMode.Setup", null);

        Assert.Equal((0, "SETUP\n", ""), Normalise(ModeProgramTests.RunMode(null, "read-mode")));
        Assert.Equal((0, "RUN\n", ""), Normalise(ModeProgramTests.RunMode(null, "enter-run", "127.0.0.1")));
        // Querying the simulator directly confirms that enter-run changed the real mode, not just
        // the printed text.
        Assert.Equal("RunMode", fixture.Host.Simulator.OperationMode(new Client("test", "test")).Mode);
        Assert.Equal((0, "RUN\n", ""), Normalise(ModeProgramTests.RunMode(null, "read-mode", "127.0.0.1")));
    }

    [Fact]
    public void EnterRunInRunSendsNoCommand()
    {
        var client = new Client("test", "test");
        fixture.Host.Simulator.Action(client, "Misc.Input.OperationMode.Run", null);
        // Another client holding the edit privilege would refuse a mode change, so RUN proves none was sent.
        fixture.Host.Simulator.BeginTransaction(client);
        try
        {
            Assert.Equal((0, "RUN\n", ""), Normalise(ModeProgramTests.RunMode("en", "enter-run")));
        }
        finally
        {
            fixture.Host.Simulator.DiscardTransaction(client);
        }
    }

    [Fact]
    public void RefusedRunIsReportedInFrench()
    {
        var client = new Client("test", "test");
        fixture.Host.Simulator.Action(client, "Misc.Input.OperationMode.Setup", null);
        fixture.Host.Simulator.BeginTransaction(client);
        try
        {
            var french = ModeProgramTests.RunMode(null, "enter-run");
            // A null language gives the French message, exit code 1, and the refusal reason the
            // simulator returned, placed after the colon.
            Assert.Equal((1, "Passage en exécution refusé par VS Creator : OtherClientEditing"), (french.ExitCode, french.Error.Trim()));
        }
        finally
        {
            fixture.Host.Simulator.DiscardTransaction(client);
        }
    }

    /// <summary>
    /// Only standard output has CRLF turned into LF, so expected text matches on any platform;
    /// Error is returned unchanged.
    /// </summary>
    static (int, string, string) Normalise((int ExitCode, string Out, string Error) run) =>
        (run.ExitCode, run.Out.Replace("\r\n", "\n"), run.Error);
}
