/*
 * Exposes static entry points that connect to vision devices, discover them on the network and set
 * a connection limit, translating CommunicationService and DeviceConnector results into the public
 * VS status types. Connect makes one synchronous attempt and, when the option asks for it, starts
 * background reconnection after a session loss, rebinding the same VSDevice. ConnectAuto instead
 * registers an auto-connect whose callback builds a new VSDevice on each successful session. Every
 * reconnecting path installs an explicit-disconnect action that cancels auto-connect for the
 * device's IP address, so a user disconnect stops further attempts.
 */
namespace Keyence.VSSdk;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using Keyence.VSSdk.Comm;
using Keyence.VSSdk.Comm.Auth;
using Keyence.VSSdk.Comm.Connection.Data;
using Keyence.VSSdk.Comm.Data;
using Keyence.VSSdk.Comm.Search.Data;
using Keyence.VSSdk.Infrastructure;

/// <summary>
/// Static facade for device discovery and connection lifecycle.
/// </summary>
public static class VSDeviceManager
{
    public static VSSetupStatus SetMaxConnectionCount(int maxCount)
    {
        // Zero or negative counts are rejected before reaching CommunicationService; a false reply
        // from it is reported as AlreadyInitialized.
        if (maxCount < 1) return VSSetupStatus.InvalidParameter;
        return CommunicationService.SetMaxConnectionCount(maxCount)
            ? VSSetupStatus.Success
            : VSSetupStatus.AlreadyInitialized;
    }

    public static VSConnectStatus Connect(VSDeviceParam deviceParam, out VSDevice? device, VSLoginParam? credential = null, VSConnectOption? option = null)
    {
        // With no option, Connect does not reconnect, whereas ConnectAuto keeps reconnecting when
        // its option is null.
        var autoReconnect = option != null && option.AutoReconnect;
        // Stays null until the connection succeeds. The disconnect handler reads it through the
        // closure, so a disconnect reported before assignment does nothing.
        VSDevice? capturedDevice = null;

        Action onDisconnected = () =>
        {
            if (capturedDevice == null) return;
            capturedDevice.MarkDisconnected();
            if (autoReconnect)
            {
                // Reconnection rebinds this same VSDevice, so the reference handed to the caller
                // stays usable.
                DoReconnectDevice(deviceParam, capturedDevice, credential, option);
            }
        };

        var connector = new DeviceConnector();
        // Any negotiation outcome other than Allowed returns its mapped status with device set to
        // null.
        var status = ToConnectStatus(connector.ConnectDevice(deviceParam, onDisconnected, credential));
        if (status != VSConnectStatus.Success)
        {
            device = null;
            return status;
        }
        capturedDevice = new VSDevice(connector);
        if (autoReconnect)
        {
            // As in ConnectAuto, an explicit disconnect cancels a reconnection under way.
            capturedDevice.SetExplicitDisconnectAction(() => CommunicationService.CancelAutoConnect(deviceParam.IPAddress));
        }
        device = capturedDevice;
        return VSConnectStatus.Success;
    }

    public static void ConnectAuto(VSDeviceParam param, Action<VSConnectStatus, VSDevice?> onConnected, VSLoginParam? credential = null, VSConnectOption? option = null)
    {
        // Ensure CommunicationService is initialized
        CommunicationService.Initialize(new SetupParam(SetupParam.SetupMode.LiteComm, SetupParam.SetupPurpose.ForRelease));

        var authRequest = ToAuthRequest(credential);
        var connectRequest = ConnectRequest.ForRealDevice(param.IPAddress, authRequest);

        // Replaced on each successful auto-connect and cleared on session loss, so only the latest
        // device is marked disconnected, and only once.
        VSDevice? currentDevice = null;

        System.Action<ConnectionId> onDisconnected = connectionId =>
        {
            if (currentDevice != null)
            {
                currentDevice.MarkDisconnected();
                currentDevice = null;
            }
        };

        // Keep auto-connect active after a disconnect unless the option disables auto-reconnect.
        var keepAutoConnect = option == null || option.AutoReconnect;

        // The callback can run repeatedly. Each success creates a fresh VSDevice and passes it to
        // onConnected, and each failure passes the mapped status with null.
        CommunicationService.RegisterAutoConnect(
            connectRequest,
            (status, connectionId) =>
            {
                if (status.IsSuccess())
                {
                    var connector = DeviceConnector.FromExistingConnection(connectionId);
                    currentDevice = new VSDevice(connector);
                    currentDevice.SetExplicitDisconnectAction(() =>
                    {
                        CommunicationService.CancelAutoConnect(param.IPAddress);
                    });
                    onConnected(VSConnectStatus.Success, currentDevice);
                }
                else
                {
                    onConnected(ToConnectStatus(status), null);
                }
            },
            onSessionLost: onDisconnected,
            autoReconnect: keepAutoConnect);
    }

    /// <summary>
    /// Cancellation is keyed by IP address alone, so it stops whichever auto-connect is registered
    /// for that address.
    /// </summary>
    public static void CancelAutoConnect(VSDeviceParam param)
    {
        CommunicationService.CancelAutoConnect(param.IPAddress);
    }

    private static VSConnectStatus ToConnectStatus(NegotiationStatus negotiationStatus)
    {
        // Kept apart from ConnectionLimitOver below: a client-side limit becomes
        // ClientConnectionLimitReached, while the device-side limit becomes
        // ServerConnectionLimitReached.
        if (negotiationStatus == NegotiationStatus.ClientConnectionLimitOver)
        {
            return VSConnectStatus.ClientConnectionLimitReached;
        }
        // VersionMismatch and UnknownRomVersion both map to UnsupportedClientVersion. Any status
        // not listed becomes ConnectionFailed.
        return negotiationStatus switch
        {
            NegotiationStatus.SessionAlreadyExist => VSConnectStatus.AlreadyConnected,
            NegotiationStatus.AuthMismatch => VSConnectStatus.AuthenticationFailed,
            NegotiationStatus.VersionMismatch => VSConnectStatus.UnsupportedClientVersion,
            NegotiationStatus.UnsupportedRomVersion => VSConnectStatus.UnsupportedServerVersion,
            NegotiationStatus.UnknownRomVersion => VSConnectStatus.UnsupportedClientVersion,
            NegotiationStatus.ConnectionLimitOver => VSConnectStatus.ServerConnectionLimitReached,
            NegotiationStatus.Allowed => VSConnectStatus.Success,
            _ => VSConnectStatus.ConnectionFailed
        };
    }

    private static AuthRequest? ToAuthRequest(VSLoginParam? credential)
    {
        // No credential yields a null auth request, so the connect request carries no account or
        // password.
        if (credential == null) return null;
        return new AuthRequest(
            new Keyence.VSSdk.Comm.Auth.Account(credential.UserName),
            new Keyence.VSSdk.Comm.Auth.Password(credential.Password));
    }

    /// <summary>
    /// Registers an auto-connect for a device that Connect created and that has since lost its
    /// session. On success the callback rebinds the existing VSDevice to the new connection instead
    /// of creating another one.
    /// </summary>
    private static void DoReconnectDevice(VSDeviceParam param, VSDevice device, VSLoginParam? credential, VSConnectOption? option)
    {
        CommunicationService.Initialize(new SetupParam(SetupParam.SetupMode.LiteComm, SetupParam.SetupPurpose.ForRelease));
        var authRequest = ToAuthRequest(credential);
        var connectRequest = ConnectRequest.ForRealDevice(param.IPAddress, authRequest);

        System.Action<ConnectionId> reconnectDisconnectedCallback = _ =>
        {
            device.MarkDisconnected();
        };

        CommunicationService.RegisterAutoConnect(
            connectRequest,
            (status, connectionId) =>
            {
                // Failed attempts are dropped without any status reaching the caller; the
                // registration stays in place for later attempts.
                if (!status.IsSuccess()) return;
                var connector = DeviceConnector.FromExistingConnection(connectionId);
                device.Reinitialize(connector);
                device.SetExplicitDisconnectAction(() =>
                {
                    CommunicationService.CancelAutoConnect(param.IPAddress);
                });
            },
            onSessionLost: reconnectDisconnectedCallback,
            autoReconnect: option != null && option.AutoReconnect);
    }

    public static IReadOnlyList<VSDeviceInfo> Search(VSSearchParam param)
    {
        CommunicationService.Initialize(new SetupParam(SetupParam.SetupMode.LiteComm, SetupParam.SetupPurpose.ForRelease));
        CommunicationService.SearchDevices(
            new DeviceSearchCondition(param.Timeout),
            out var results);
        // When the search produces no result list, an empty list is returned instead of null.
        if (results == null) return new List<VSDeviceInfo>();
        return results.Select(d => new VSDeviceInfo(d)).ToList();
    }

}
