/*
 * Response body that carries JSON, raw bytes, or the name and size of a shared memory block
 * holding image data. ValidJson is true only when JSON is non-null and non-empty.
 */
using System;
using System.Runtime.Serialization;

namespace VisionApiDotNet
{
    /// <summary>
    /// ICommMarshalObjectのオペレーションを実行する処理要求のJSON形式通信内容の応答ボディ部.
    /// </summary>
    /// <remarks>
    ///  応答URIや他のプロセス間要求に応じて使い分けることを考慮し、JSONに加えバイナリデータ等を送信できるようにしている.
    /// </remarks>
    [Serializable]
    [DataContract]
    public class CommResponseBodyObject
    {
        /// <summary>
        /// 応答JSONパラメータ.
        /// </summary>
        [DataMember]
        public string JSON { get; set; }

        /// <summary>
        /// 応答Binaryパラメータ.
        /// </summary>
        [DataMember]
        public byte[] Binary { get; set; }

        /// <summary>
        /// 画像データを引き渡すための共有メモリ名称.
        /// </summary>
        [DataMember]
        public string SharedMemoryFileName { get; set; }

        /// <summary>
        /// 共有メモリで引き渡すデータのサイズ.
        /// </summary>
        [DataMember]
        public int SharedMemorySize { get; set; }

        /// <summary>
        /// デバッグ用文字列化処理.
        /// </summary>
        /// <returns>文字列化結果.</returns>
        public override string ToString()
        {
            // Binary prints as its type name rather than its contents, so this debug string never
            // dumps payload bytes.
            return string.Format("{0}, {1}, {2}, {3}", this.JSON, this.Binary, this.SharedMemoryFileName, this.SharedMemorySize);
        }

        /// <summary>
        ///  応答jsonの有効性.
        /// </summary>
        public bool ValidJson => !string.IsNullOrEmpty(this.JSON);
    }
}
