using System;
using System.Runtime.Serialization;

namespace VisionApiDotNet
{
    /// <summary>
    /// ICommMarshalObjectのオペレーションを実行する処理要求のJSON形式通信内容の応答.
    /// </summary>
    [Serializable]
    [DataContract]
    public class CommResponseObject
    {
        /// <summary>
        /// 応答ヘッダ.
        /// </summary>
        [DataMember]
        public CommResponseHeaderObject Header { get; set; }

        /// <summary>
        /// 応答ボディ.
        /// </summary>
        [DataMember]
        public CommResponseBodyObject Body { get; set; }
    }
}
