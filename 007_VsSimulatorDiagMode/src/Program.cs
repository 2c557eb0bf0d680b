/*
 * A command-line tool connects through the Keyence VS SDK to VS Creator, at loopback or at a given
 * IP address, and either reports its operation mode or switches it to Run. Main validates the
 * arguments, connects, and disposes the device when it is done. The read-mode verb prints RUN or
 * SETUP once. The enter-run verb passes two delegates to RunTransition.EnsureRun, which checks the
 * state, sends the command only if it is needed, then polls until Run is seen or five seconds
 * pass. Exit codes are 0 on success, 1 on any failure with a message on standard error, and 2 for
 * bad arguments, with no message.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using Keyence.VSSdk;

namespace VsSimulatorDiag.Mode
{
    internal static class Program
    {
        /// <summary>
        /// Only the exact value "en" selects English; unset, "EN" or "en-US" all fall back to
        /// French.
        /// </summary>
        private static readonly bool English =
            string.Equals(
                Environment.GetEnvironmentVariable("VSSIMULATORDIAG_UI_LANGUAGE"),
                "en",
                StringComparison.Ordinal);

        private static string Text(string french, string english)
        {
            return English ? english : french;
        }

        [STAThread]
        private static int Main(string[] args)
        {
            // UTF8Encoding(false) writes no byte order mark, so a caller reading standard output
            // sees exactly RUN or SETUP.
            Console.OutputEncoding = new UTF8Encoding(false);

            // Exactly one or two arguments are accepted, and the first must be one of the two
            // verbs; anything else exits with 2 and prints nothing.
            if (args.Length < 1 || args.Length > 2 ||
                (args[0] != "enter-run" && args[0] != "read-mode")) {
                return 2;
            }

            IPAddress address = IPAddress.Loopback;
            if (args.Length == 2 &&
                !IPAddress.TryParse(args[1], out address)) {
                return Failure(Text(
                    "Adresse IP de VS Creator invalide.",
                    "Invalid VS Creator IP address."));
            }

            try {
                VSDevice device = null;
                VSConnectStatus connectStatus = VSDeviceManager.Connect(
                    new VSDeviceParam(address),
                    out device,
                    null,
                    new VSConnectOption(false));

                // A non-Success status or a null device ends with exit code 1, and the message
                // names both the address and the status.
                if (connectStatus != VSConnectStatus.Success ||
                    device == null) {
                    return Failure(Text(
                        string.Format("Connexion SDK à {0} : {1}",
                                      address,
                                      connectStatus),
                        string.Format("SDK connection to {0}: {1}",
                                      address,
                                      connectStatus)));
                }

                using (device) {
                    if (args[0] == "read-mode") {
                        // This verb never changes the state; an unknown mode makes IsRunning
                        // throw, which reaches the catch below.
                        Console.WriteLine(IsRunning(device)
                                              ? "RUN"
                                              : "SETUP");
                        return 0;
                    }

                    // False means the command was accepted but Run was not observed within 5
                    // seconds; a refusal throws from EnterRunMode instead.
                    if (!RunTransition.EnsureRun(
                            () => IsRunning(device),
                            () => EnterRunMode(device),
                            TimeSpan.FromSeconds(5))) {
                        return Failure(Text(
                            "La commande a été acceptée, mais VS Creator n’a pas confirmé le mode Run.",
                            "The command was accepted, but VS Creator did not confirm Run mode."));
                    }

                    Console.WriteLine("RUN");
                    return 0;
                }
            } catch (Exception exception) {
                // GetBaseException reports the innermost exception, so the message shows the
                // underlying cause rather than a wrapper.
                return Failure(exception.GetBaseException().Message);
            }
        }

        private static bool IsRunning(VSDevice device)
        {
            var state = device.ParamAccess.GetOperationState();

            // Any mode other than Run or SetUp is an error rather than a guess, so the tool never
            // prints a wrong state.
            switch (state.Mode) {
                case VSOperationMode.Run:
                    return true;
                case VSOperationMode.SetUp:
                    return false;
                default:
                    throw new InvalidOperationException(
                        Text("État du simulateur inconnu.",
                             "Unknown simulator state."));
            }
        }

        private static void EnterRunMode(VSDevice device)
        {
            VSOperationStatus status = device.ParamAccess
                                             .EnterRunMode();

            if (status != VSOperationStatus.Ok) {
                throw new InvalidOperationException(Text(
                    string.Format("Passage en exécution refusé par VS Creator : {0}",
                                  status),
                    string.Format("VS Creator refused to enter Run mode: {0}",
                                  status)));
            }
        }

        private static int Failure(string message)
        {
            Console.Error.WriteLine(message);
            return 1;
        }
    }

    internal static class RunTransition
    {
        internal static bool EnsureRun(
            Func<bool> isRunning,
            Action enterRun,
            TimeSpan confirmationTimeout)
        {
            // Checking first skips the command when the simulator is already in Run, so enter-run
            // can be repeated safely.
            if (isRunning()) {
                return true;
            }

            enterRun();

            // Timing starts after enterRun returns, so the command's own duration is not counted.
            // Sleeping 150 ms between checks gives about 34 checks in 5 seconds.
            var confirmation = System.Diagnostics.Stopwatch.StartNew();
            while (true) {
                if (isRunning()) {
                    return true;
                }

                if (confirmation.Elapsed >= confirmationTimeout) {
                    return false;
                }

                Thread.Sleep(150);
            }
        }
    }
}
