using System;
using System.Runtime.Serialization;

namespace VisionApiDotNet
{
    /// <summary>
    /// ICommMarshalObjectのオペレーションを実行する処理要求のJSON形式通信内容の応答ヘッダ.
    /// </summary>
    [Serializable]
    [DataContract]
    public class CommResponseHeaderObject
    {
        /// <summary>
        /// 要求対象を一意に表現するURI.
        /// </summary>
        /// <remarks>
        /// HTTPアクセスでのURLに相当、
        /// その他独自実装する通信系へ対象名称の意味付けが必要な場合に使用する
        /// </remarks>
        [DataMember]
        public string Uri { get; set; }

        /// <summary>
        /// ContentType.
        /// </summary>
        [DataMember]
        public ContentType ContentType { get; set; }

        /// <summary>
        /// HTTP user agent.
        /// </summary>
        [DataMember]
        public string Agent { get; set; }

        /// <summary>
        /// 応答指標.
        /// </summary>
        [DataMember]
        public long ResponseStatus { get; set; }

        /// <summary>
        /// デバッグ用文字列化処理.
        /// </summary>
        /// <returns>文字列化結果.</returns>
        public override string ToString()
        {
            // Unlike the request header, Uri here is stored directly as a data member.
            // ResponseStatus holds an HTTP-style code; the debug responses use 200.
            return string.Format("{0}, {1}, {2}, {3}", this.Uri, this.ContentType, this.Agent, this.ResponseStatus);
        }
    }
}
