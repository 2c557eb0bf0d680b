using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;

using Keyence.VSSdk.Infrastructure;

namespace Keyence.VSSdk
{
    /// <summary>
    /// Object that provides the capability of communicating with the device.
    /// When you perform access to, e.g., settings, it is necessary to ensure that the device is exclusively accessed from multiple clients.
    /// </summary>
    public class VSDevice : IDisposable
    {
        /// <summary>
        /// Replaced by Reinitialize, so Disconnect always acts on the connector current at the time
        /// of the call.
        /// </summary>
        private IDeviceConnector _connector;
        private Action _onExplicitDisconnect;
        /// <summary>
        /// Not readonly because Reinitialize swaps in a new subject. Subscriptions made through
        /// LostEvent before a reconnection stay on the old, completed subject, so callers must
        /// subscribe again.
        /// </summary>
        private Subject<VSDevice> _lostSubject = new Subject<VSDevice>();

        internal VSDevice(IDeviceConnector connector)
        {
            _connector = connector;

            // All accessors are built from the same domains. Execution and ResultAccess share one
            // ResultTracker, so both see the same results.
            var visionDomain = connector.CreateVisionDomain();
            var systemDomain = connector.CreateSystemDomain();
            var deviceDomain = connector.CreateDeviceDomain();
            var resultTracker = new ResultTracker(visionDomain);

            Execution = new VSExecution(visionDomain, resultTracker);
            ResultAccess = new VSResultAccess(resultTracker);
            ParamAccess = new VSParamAccess(visionDomain, systemDomain);
            FileAccess = new VSFileAccess(deviceDomain);
            Schema = new VSMnemonicSchema(visionDomain);

            IsConnected = true;
        }

        /// <summary>
        /// Whether the device is connected or not.
        /// </summary>
        public bool IsConnected { get; private set; }

        /// <summary>
        /// Event that notifies the timing that the device's communication status changed to lost state.
        /// </summary>
        public IObservable<VSDevice> LostEvent => _lostSubject.AsObservable();

        /// <summary>
        /// Object that provides the capability related to scan execution of the device.
        /// </summary>
        public VSExecution Execution { get; }

        /// <summary>
        /// Object that provides the capability related to reading of the device's judgments and numerical data.
        /// </summary>
        public VSResultAccess ResultAccess { get; }

        /// <summary>
        /// Object that provides the capability related to reading of the device's settings and operation of the GUI.
        /// </summary>
        public VSParamAccess ParamAccess { get; }

        /// <summary>
        /// Object that provides the capability related to operation the device's data.
        /// </summary>
        public VSFileAccess FileAccess { get; }

        /// <summary>
        /// Object that provides the capability to unified handling of device's scene and flow and orderized mnemonics.
        /// </summary>
        public VSMnemonicSchema Schema { get; }

        /// <summary>
        /// Disconnects the device.
        /// </summary>
        public void Disconnect()
        {
            // The action is cleared before it runs, so a second Disconnect or Dispose does not
            // invoke it again; the connector's Disconnect is still called each time.
            var action = _onExplicitDisconnect;
            _onExplicitDisconnect = null;
            action?.Invoke();
            _connector.Disconnect();
            IsConnected = false;
        }

        internal void SetExplicitDisconnectAction(Action action)
        {
            _onExplicitDisconnect = action;
        }

        /// <summary>
        /// Disconnects the device.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
        }

        internal void MarkDisconnected()
        {
            IsConnected = false;
            // The lost link's slot may go to the next connection, so the connector lets go of it
            // and a later Disconnect cannot close that connection.
            _connector.Disconnect();
            // The notification is sent before completion, so LostEvent fires at most once per
            // connection.
            _lostSubject.OnNext(this);
            _lostSubject.OnCompleted();
        }

        internal void Reinitialize(IDeviceConnector newConnector)
        {
            // A fresh subject is needed because MarkDisconnected completed the previous one, and a
            // completed subject delivers nothing further.
            _lostSubject = new Subject<VSDevice>();
            _connector = newConnector;

            var visionDomain = newConnector.CreateVisionDomain();
            var systemDomain = newConnector.CreateSystemDomain();
            var deviceDomain = newConnector.CreateDeviceDomain();
            var resultTracker = new ResultTracker(visionDomain);

            // The existing accessor objects are rewired in place rather than replaced, so
            // references callers already hold keep working after a reconnection.
            Execution.Reinitialize(visionDomain, resultTracker);
            ResultAccess.Reinitialize(resultTracker);
            ParamAccess.Reinitialize(visionDomain, systemDomain);
            FileAccess.Reinitialize(deviceDomain);
            Schema.Reinitialize(visionDomain);

            IsConnected = true;
        }
    }
}
