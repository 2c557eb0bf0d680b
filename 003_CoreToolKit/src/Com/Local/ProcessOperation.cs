/*
 * Runs an external process with redirected standard output and error, and returns its exit code
 * and captured text. Both streams are drained concurrently from the moment of start, while the
 * exit is polled against a deadline linked to the caller's token. On a timeout, cancellation,
 * output overflow or other failure, the process is killed. Its streams are closed and the original
 * exception is rethrown only after exit is confirmed within 5 seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CoreToolKit.Com.Local {
    public sealed class ProcessOperationResult {
        public int ExitCode { get; internal set; }
        public string Output { get; internal set; } = "";
        public string Error { get; internal set; } = "";
    }

    public static class ProcessOperation {
        public static async Task<ProcessOperationResult> RunAsync(ProcessStartInfo startInfo,
            TimeSpan timeout, int maximumCharacters = 1000000,
            CancellationToken cancellationToken = default) {
            // Redirection needs UseShellExecute false. The timeout must fit in int milliseconds
            // for CancelAfter.
            if (startInfo == null || startInfo.UseShellExecute || timeout <= TimeSpan.Zero ||
                timeout.TotalMilliseconds > int.MaxValue || maximumCharacters < 1)
                throw new ArgumentException("ProcessOperationInvalid");
            // Overwrites these settings on the caller's ProcessStartInfo object.
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.CreateNoWindow = true;
            using (var deadline = CancellationTokenSource
                .CreateLinkedTokenSource(cancellationToken))
            using (var process = new Process { StartInfo = startInfo }) {
                deadline.CancelAfter(timeout);
                // Fails before starting anything if the caller's token is already cancelled.
                deadline.Token.ThrowIfCancellationRequested();
                process.Start();
                // Reading starts right after Start so neither pipe fills up and stalls the child
                // while it runs.
                var output = ReadAsync(process.StandardOutput, maximumCharacters);
                var error = ReadAsync(process.StandardError, maximumCharacters);
                try {
                    // Polls every 100 ms. A fired deadline makes Delay throw, which sends control
                    // to the kill path.
                    while (!process.HasExited)
                        await Task.Delay(100, deadline.Token).ConfigureAwait(false);
                    var captured = Task.WhenAll(output, error);
                    var cancelled = new TaskCompletionSource<bool>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    // After exit, the readers may still be finishing. This waits for them but
                    // stops waiting if the deadline fires first.
                    using (deadline.Token.Register(() => cancelled.TrySetResult(true))) {
                        if (await Task.WhenAny(captured, cancelled.Task).ConfigureAwait(false)
                            != captured) deadline.Token.ThrowIfCancellationRequested();
                    }
                    var results = await captured.ConfigureAwait(false);
                    return new ProcessOperationResult { ExitCode = process.ExitCode,
                        Output = results[0], Error = results[1] };
                } catch {
                    if (!process.HasExited) {
                        // Uses Kill(bool) to end the whole process tree when that overload exists
                        // at runtime, and falls back to Kill() otherwise.
                        var kill = typeof(Process).GetMethod("Kill", new[] { typeof(bool) });
                        if (kill != null) kill.Invoke(process, new object[] { true });
                        else process.Kill();
                    }
                    // Closing the readers unblocks the pending reads so the Task.WhenAll below can
                    // finish.
                    process.StandardOutput.Dispose(); process.StandardError.Dispose();
                    if (!process.WaitForExit(5000))
                        throw new IOException("ProcessTerminationNotConfirmed");
                    // Read errors caused by the closed streams are ignored, so the exception that
                    // led here is the one rethrown.
                    try { await Task.WhenAll(output, error).ConfigureAwait(false); }
                    catch (Exception stream) when (stream is IOException
                        || stream is ObjectDisposedException) { }
                    throw;
                }
            }
        }
        static async Task<string> ReadAsync(StreamReader reader, int maximum) {
            var result = new StringBuilder();
            var buffer = new char[4096];
            bool exceeded = false;
            int read;
            while ((read = await reader.ReadAsync(buffer, 0, buffer.Length)
                .ConfigureAwait(false)) != 0) {
                // Past the limit, reading continues without storing, so the child is not stalled
                // on a full pipe. With a 5000 limit and two 4096-character reads, the second is
                // dropped and the method throws once the stream ends.
                if (result.Length + read <= maximum) result.Append(buffer, 0, read);
                else exceeded = true;
            }
            if (exceeded) throw new IOException("ProcessOutputLimitExceeded");
            return result.ToString();
        }
    }
}
