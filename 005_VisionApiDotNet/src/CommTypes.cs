/*
 * Data-contract types exchanged with the vision API: event subscription conditions and event
 * arguments, connection parameters and the connect result, connection-loss arguments, and version
 * information. Every class carries both Serializable and DataContract, and every property is a
 * DataMember, so each property takes part in DataContractSerializer output. Subscription
 * conditions compare and hash on the target URI, so a set or dictionary holds one condition per
 * URI.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace VisionApiDotNet
{
    /// <summary>
    /// 購読するイベントの条件. TargetURIが同じであれば同じ条件とみなす.
    /// </summary>
    [Serializable]
    [DataContract]
    public class EventSubscribeCondObject
    {
        [DataMember]
        public string TargetURI { get; set; }

        /// <summary>
        /// Method is left out of Equals and GetHashCode, so two conditions on the same URI with
        /// different methods count as one.
        /// </summary>
        [DataMember]
        public CommMethod Method { get; set; }

        public override bool Equals(object obj)
        {
            return obj is EventSubscribeCondObject other && this.TargetURI == other.TargetURI;
        }

        public override int GetHashCode()
        {
            // A null URI hashes to 0, which agrees with Equals treating two null URIs as equal.
            return this.TargetURI?.GetHashCode() ?? 0;
        }
    }

    /// <summary>
    /// イベント発生時に発火するイベントの引数.
    /// </summary>
    [Serializable]
    [DataContract]
    public class CommEventArgs : EventArgs
    {
        /// <summary>
        /// 発生したイベントの条件.
        /// </summary>
        [DataMember]
        public EventSubscribeCondObject Cond { get; private set; }

        /// <summary>
        /// イベントの内容(JSON).
        /// </summary>
        [DataMember]
        public string Data { get; private set; }

        /// <summary>
        /// 要求毎のシリアル番号. イベントでは-1.
        /// </summary>
        [DataMember]
        public long SerialNum { get; private set; } = -1;

        /// <summary>
        /// 要求を受信した時刻.
        /// </summary>
        [DataMember]
        public DateTime CallDateTime { get; private set; }

        /// <summary>
        /// Leaves SerialNum at its initializer of -1 and CallDateTime at default(DateTime).
        /// DataContract deserialization runs no constructor or initializer, so the -1 holds only
        /// for instances built in code.
        /// </summary>
        public CommEventArgs(EventSubscribeCondObject cond, string data)
        {
            this.Cond = cond;
            this.Data = data;
        }

        /// <summary>
        /// Runs the two-argument constructor first, then overwrites the serial number and the time.
        /// </summary>
        public CommEventArgs(EventSubscribeCondObject cond, string data, long serialNum, DateTime callDateTime)
            : this(cond, data)
        {
            this.SerialNum = serialNum;
            this.CallDateTime = callDateTime;
        }
    }

    /// <summary>
    /// 接続パラメータ.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ConnectParam
    {
        [DataMember]
        public string IPAddr { get; set; }

        /// <summary>
        /// The port, MAC address and process number all travel as text, not as numbers.
        /// </summary>
        [DataMember]
        public string PortNo { get; set; }

        [DataMember]
        public string MACAddr { get; set; }

        [DataMember]
        public string ProcessNo { get; set; }

        [DataMember]
        public int KeepAliveTimeout { get; set; }

        [DataMember]
        public int ConnectionIndex { get; set; }

        [DataMember]
        public bool LoginAuth { get; set; }

        [DataMember]
        public string UserId { get; set; }

        [DataMember]
        public string Password { get; set; }
    }

    /// <summary>
    /// 認証付き接続の結果.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ConnectResult
    {
        /// <summary>
        /// Holds the raw int that the SDK casts to NegotiationStatus, where 0 means Allowed.
        /// </summary>
        [DataMember]
        public int Result { get; set; }
    }

    /// <summary>
    /// セッション切断時に発火するイベントの引数.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ConnectionLostEventArgs : EventArgs
    {
        [DataMember]
        public int ConnectionIndex { get; set; }
    }

    /// <summary>
    /// デバイス毎のファームウェアバージョン.
    /// </summary>
    [Serializable]
    [DataContract]
    public class DeviceFirmwareVersion
    {
        [DataMember]
        public int DeviceId { get; set; }

        [DataMember]
        public string Version { get; set; }
    }

    /// <summary>
    /// デバッグ用のバージョン情報.
    /// </summary>
    [Serializable]
    [DataContract]
    public class VisionDebugInformation
    {
        [DataMember]
        public string ClientProjectVersion { get; set; }

        [DataMember]
        public string ClientSchemaVersion { get; set; }

        [DataMember]
        public string ServerSchemaVersion { get; set; }

        [DataMember]
        public string HardwareInformation { get; set; }

        [DataMember]
        public string HardwareMode { get; set; }

        [DataMember]
        public string BoardVersion { get; set; }

        /// <summary>
        /// Starts as an empty list, but deserialization skips the initializer, so a payload without
        /// this member leaves it null.
        /// </summary>
        [DataMember]
        public List<DeviceFirmwareVersion> FirmwareVersions { get; set; } = new List<DeviceFirmwareVersion>();
    }
}
