/*
 * Puts the simulator at an address into run mode. A loopback address is handled in this process by
 * a SimulatorClient that logs in, then ensures run mode. Any other address starts the Mode helper
 * next to the application and reads its confirmation from standard output. Failure, timeout and
 * cancellation all end as an IOException with a localized message.
 */
using System.Diagnostics;
using System.IO;
using System.Text;

namespace VsSimulatorDiag.Services;

internal static class SimulatorMode
{
    internal static async Task EnterRunAsync(System.Net.IPAddress address, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Loopback needs no helper process; the client is disposed asynchronously when this block
        // exits.
        if (System.Net.IPAddress.IsLoopback(address))
        {
            await using var same = new SimulatorClient(address);
            await same.Login(token);
            await same.EnsureRun(token);
            return;
        }

        var package = Path.Combine(AppContext.BaseDirectory, "Mode", "VsSimulatorDiag.Mode.exe");
        var start = new ProcessStartInfo(package)
        {
            WorkingDirectory = Path.GetDirectoryName(package)!,
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardErrorEncoding = Encoding.UTF8, StandardOutputEncoding = Encoding.UTF8
        };
        // The helper gets the current UI culture name, so its messages match the interface
        // language.
        start.Environment["VSSIMULATORDIAG_UI_LANGUAGE"] = Resources.UiLanguage.Current.Culture.Name;
        start.ArgumentList.Add("enter-run");
        start.ArgumentList.Add(address.ToString());
        using var process = Process.Start(start) ?? throw new IOException(Resources.ResDiagnostic.SdkStartFailed);
        // Both streams are read before waiting, so a full output pipe cannot keep the helper from
        // exiting.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(20));
        try { await process.WaitForExitAsync(deadline.Token); }
        catch (OperationCanceledException)
        {
            if (!process.HasExited) process.Kill();
            await process.WaitForExitAsync(CancellationToken.None);
            await Task.WhenAll(stdout, stderr);
            // The caller's token tells a user cancellation apart from the 20-second deadline
            // running out.
            throw new IOException(token.IsCancellationRequested
                ? Resources.ResDiagnostic.ModeCancelled
                : Resources.ResDiagnostic.ModeTimeout);
        }
        var output = (await stdout).Trim();
        var error = (await stderr).Trim();
        // Success needs exit code 0 and trimmed output exactly RUN; otherwise stderr text, if any,
        // becomes the message.
        if (process.ExitCode != 0 || output != "RUN")
            throw new IOException(error.Length == 0 ? Resources.ResDiagnostic.ModeNotConfirmed : error);
    }
}
