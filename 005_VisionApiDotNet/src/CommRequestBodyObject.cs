/*
 * Request body that carries JSON text and optional binary data. Both are data members and are
 * serialized when sent over WCF.
 */
using System;
using System.Runtime.Serialization;

namespace VisionApiDotNet
{
    /// <summary>
    /// ICommMarshalObjectのオペレーションを実行する処理要求のJSON形式通信内容の要求ボディ部.
    /// </summary>
    /// <remarks>
    ///  要求URIや他のプロセス間要求に応じて使い分けることを考慮し、JSONに加えバイナリデータ等を送信できるようにしている.
    /// </remarks>
    [Serializable]
    [DataContract]
    public class CommRequestBodyObject
    {
        /// <summary>
        /// 要求JSONパラメータ
        /// </summary>
        [DataMember]
        public string JSON { get; set; }

        /// <summary>
        /// JSON以外で送りたい要求データ.
        /// </summary>
        [DataMember]
        public byte[] Binary { get; set; }

        /// <summary>
        /// デバッグ用文字列化処理.
        /// </summary>
        /// <returns>文字列化結果.</returns>
        public override string ToString()
        {
            // Binary is formatted by the array's ToString, which prints the type name rather than
            // the bytes.
            return string.Format("{0}, {1}", this.JSON, this.Binary);
        }
    }
}
