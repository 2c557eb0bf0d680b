/*
 * Declares shared enums for payload type, HTTP-style methods and response status. It also defines
 * the WCF service contract through which a client process drives communication, and the duplex
 * callback contract through which the service pushes events back to that client.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace VisionApiDotNet
{
    public enum ContentType
    {
        JSON,
        BMP,
        SVG,
        BINARY,
    }
    public enum CommMethod
    {
        GET,
        POST,
        PUT,
        PATCH,
        DELETE,
    }

    /// <summary>
    /// Most values equal HTTP status codes, so a numeric status can be cast directly. UNDEFINED
    /// (-1) and NONE_ERROR (600) lie outside the HTTP range and are not server responses.
    /// </summary>
    public enum CommResponseStatus
    {
        UNDEFINED = -1,
        OK = 200,
        ACCEPTED = 202,
        NOT_MODIFIED = 304,
        BAD_REQUEST = 400,
        UNAUTHORIZED = 401,
        FORBIDDEN = 403,
        NOT_FOUND = 404,
        METHOD_NOT_ARROWED = 405,
        NOT_ACCEPTABLE = 406,
        REQUEST_TIMEOUT = 408,
        LENGTH_REQUIRED = 411,
        EXPECTATION_FAILED = 417,
        TOO_MANY_REQUESTS = 429,
        INTERNAL_SERVER_ERROR = 500,
        SERVICE_UNAVAILABLE = 503,
        NONE_ERROR = 600,
    }

    //
    // WCF使用用 コールバックインターフェイスの定義
    //
    [ServiceContract]
    public interface ICommMarshalEventProxy
    {
        /// <summary>
        /// One-way operations return as soon as the message is sent, so the service does not wait
        /// for the client to handle a notification, and a client-side failure is not reported back
        /// to it.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnInterprocessValueChanged(CommInterprocessValueChangedEventArgs e);

        [OperationContract(IsOneWay = true)]
        void OnProcessed(CommProcessEventArgs e);

        [OperationContract(IsOneWay = true)]
        void OnEventRaised(CommEventArgs e);
    }

    /// <summary>
    /// A required session ties each client channel to one service session, which the duplex
    /// callback channel needs in order to reach that particular client.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required,
        CallbackContract = typeof(ICommMarshalEventProxy)
       )]
    public interface ICommMarshalObject
    {
        [OperationContract(IsOneWay = true)]
        void SetClientProcessId(int processId);

        [OperationContract(IsOneWay = true)]
        void AddClientProcessId(int processId);

        [OperationContract(IsOneWay = true)]
        void RemoveClientProcessId(int processId);

        [OperationContract]
        int[] GetClientProcessIds();

        [OperationContract]
        int GetClientProcessCount();

        [OperationContract(IsOneWay = true)]
        void SetInterprocessValue(string path, object value);

        [OperationContract]
        object GetInterprocessValue(string path);

        [OperationContract]
        KeyValuePair<string, object>[] GetInterprocessValues();

        [OperationContract]
        string[] GetConnectedServers();

        [OperationContract]
        int[] GetConnectedResults();

        /// <summary>
        /// A request/reply operation: the int result and the out response both come back in the
        /// reply, unlike the one-way setters above whose callers get no result.
        /// </summary>
        [OperationContract]
        int Process(CommRequestObject request, out CommResponseObject response);

        [OperationContract]
        int Connect(ConnectParam param);

        [OperationContract]
        ConnectResult ConnectAuth(ConnectParam param);

        [OperationContract]
        int Disconnect(ConnectParam param);

        [OperationContract]
        int SubscribeToEvent(EventSubscribeCondObject targetEvent);

        [OperationContract]
        int UnsubscribeToEvent(EventSubscribeCondObject targetEvent);

        [OperationContract]
        void SetVeControllerLogCallback();

        [OperationContract]
        void UpdateVeControllerCallBackExecuteFlag(bool bOn);

        [OperationContract]
        void WaitEventVeControllerLog();

        [OperationContract]
        void GetVisionDebugInformation(out VisionDebugInformation information);

        [OperationContract]
        void GetFirmwareVersionInformation(out VisionDebugInformation information);
    }
}
