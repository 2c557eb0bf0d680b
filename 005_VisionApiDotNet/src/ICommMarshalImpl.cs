/*
 * Defines the in-process counterpart of the communication service: an interface for sending
 * requests, managing connections and event subscriptions, and exchanging fieldbus I/O buffers. It
 * reports events through .NET events rather than a WCF callback contract. Also declares client
 * kinds and a logger interface with handlers for three severities.
 */
using System;

namespace VisionApiDotNet
{
    public delegate void VeControllerLogCallBackDelegate(int requestId, CommRequestObject request, CommResponseObject response, bool bStart);

    public interface ICommMarshalImpl : IDisposable
    {
        string[] ConnectedServers { get; }
        int[] ConnectedResults { get; }

        event CommEventHandler EventRaised;
        event ConnectionLostEventHandler SessionLostRaised;

        int Process(CommRequestObject request, out CommResponseObject response);
        int Connect(ConnectParam param);
        ConnectResult ConnectAuth(ConnectParam param);
        int Disconnect(ConnectParam param);

        int SubscribeToEvent(EventSubscribeCondObject targetEvent);
        int UnsubscribeToEvent(EventSubscribeCondObject targetEvent);

        /// <summary>
        /// By default the output buffer is cleared after reading and 496 bytes are requested.
        /// </summary>
        byte[] GetOutputData(IoProtocolType protocolType, bool bClearBuffer = true, int bufferSize = 496);
        void InputDataTo(IoProtocolType protocolType, byte[] inputBuffer);
        void AddIoDataListener(IoProtocolType protocolType);
        void RemoveIoDataListener(IoProtocolType protocolType);
        void ResetInputDataUpdated(IoProtocolType protocolType);
        void ResetOutputDataUpdated(IoProtocolType protocolType);
        /// <summary>
        /// These flags pair with the Reset methods: a caller polls for an update, reads or writes
        /// the data, then resets the flag.
        /// </summary>
        bool IsUpdateInputData(IoProtocolType protocolType);
        bool IsUpdateOutputData(IoProtocolType protocolType);

        void SetVeControllerLogCallBack(VeControllerLogCallBackDelegate callback);
        void UpdateVeControllerCallBackExecuteFlag(bool bOn);
        void WaitEventVeControllerLog();
        void GetVisionDebugInformation(out VisionDebugInformation information);
        void GetFirmwareVersionInformation(out VisionDebugInformation information);

        void SetSessionLostCallback(int connectionIndex);
    }

    public enum ClientType
    {
        CommTester,
        APITester,
        Controller,
        USER_INTERFACE,
    }

    /// <summary>
    /// Each property holds a handler for one severity, fatal, normal or error, and receives the
    /// exception wrapped in NotifyLoggerArgs.
    /// </summary>
    public interface IVisionEngineServerLogger
    {
        NotifyLoggerHandler NotifyLoggerFatal { get; set; }

        NotifyLoggerHandler NotifyLoggerNormal { get; set; }

        NotifyLoggerHandler NotifyLoggerError { get; set; }
    }
}
