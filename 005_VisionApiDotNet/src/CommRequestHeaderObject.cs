using System;
using System.Runtime.Serialization;
using VisionApiDotNet.Operation.Presets;

namespace VisionApiDotNet
{
    /// <summary>
    /// ICommMarshalObjectのオペレーションを実行する処理要求のJSON形式通信内容の要求ヘッダ.
    /// </summary>
    [Serializable]
    [DataContract]
    public class CommRequestHeaderObject
    {
        /// <summary>
        /// Api呼出クライアント種別.
        /// </summary>
        [DataMember]
        public ClientType ClientType { get; set; }

        /// <summary>
        /// 操作メソッド
        /// </summary>
        /// <remarks>
        /// HTTPアクセスではGETやPOSTに相当、
        /// その他独自実装する通信系へメソッドの意味付けが必要な場合に使用する
        /// </remarks>
        [DataMember]
        public CommMethod Method { get; set; }

        /// <summary>
        /// Uri構成要素：接続様式名称.
        /// </summary>
        [DataMember]
        public string Scheme { get; set; }

        /// <summary>
        /// Uri構成要素：VisionApi番号.
        /// </summary>
        [DataMember]
        public string NodeId { get; private set; }

        /// <summary>
        /// Uri構成要素：ドメイン名称.
        /// </summary>
        [DataMember]
        public string Domain { get; set; }

        /// <summary>
        /// Uri構成要素：サービス名称.
        /// </summary>
        [DataMember]
        public string Service { get; set; }

        /// <summary>
        /// Uri構成要素：サービス内インスタンス名.
        /// </summary>
        [DataMember]
        public string Api { get; set; }

        /// <summary>
        /// 要求対象を一意に表現するURI.
        /// </summary>
        /// <remarks>
        /// HTTPアクセスでのURLに相当、
        /// その他独自実装する通信系へ対象名称の意味付けが必要な場合に使用する
        /// </remarks>
        public string Uri
        {
            // Uri has no DataMember: only its five parts are serialized, and Uri is rebuilt from
            // them on every read.
            get
            {
                return RequestUriUtility.CreateUri(this.Scheme, this.NodeId, this.Domain, this.Service, this.Api);
            }

            set
            {
                // Setting Uri overwrites all five parts. It is the only way to set NodeId, whose
                // setter is private.
                this.SetUri(value);
            }
        }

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
        /// Body.
        /// </summary>
        [DataMember]
        public string Body { get; set; }

        /// <summary>
        /// Uriのパラメータ部に指定した情報へ、メンバ変数を設定する.
        /// </summary>
        /// <param name="uri">設定するUri.</param>
        private void SetUri(string uri)
        {
            var util = new RequestUriUtility(uri);
            this.Scheme = util.Scheme;
            this.NodeId = util.NodeId;
            this.Domain = util.Domain;
            this.Service = util.Service;
            this.Api = util.Api;
        }

        /// <summary>
        /// デバッグ用文字列化処理.
        /// </summary>
        /// <returns>文字列化結果.</returns>
        public override string ToString()
        {
            // The Body header field is not included in this output.
            return string.Format("{0}, {1}, {2}, {3}, {4}", this.ClientType, this.Method, this.Uri, this.ContentType, this.Agent);
        }
    }
}
