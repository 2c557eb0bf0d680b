using System;
using System.Runtime.Serialization;

namespace VisionApiDotNet
{
    /// <summary>
    /// ICommMarshalObjectのオペレーションを実行する処理要求のJSON形式通信内容.
    /// </summary>
    [Serializable]
    [DataContract]
    public class CommRequestObject
    {
        /// <summary>
        /// ストリームを使用するか否か.
        /// </summary>
        [DataMember]
        public bool useStream { get; set; }

        /// <summary>
        /// 要求ヘッダ.
        /// </summary>
        [DataMember]
        public CommRequestHeaderObject Header { get; set; }

        /// <summary>
        /// 要求ボディ.
        /// </summary>
        [DataMember]
        public CommRequestBodyObject Body { get; set; }
    }
}
