/*
 * Event data for one processed request. It carries the request, the response, a timestamp, the
 * measured duration, the implementation's result code, and a serial number that pairs it with the
 * request-side log entry. All values are fixed in the constructor. For responses whose payload was
 * placed in shared memory, the bytes are read back on demand from the named mapping.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Runtime.Serialization;

namespace VisionApiDotNet
{
    /// <summary>
    /// 処理要求が発生した時に発火するイベントの引数.
    /// </summary>
    [Serializable]
    [DataContract]
    public class CommProcessEventArgs : EventArgs
    {
        /// <summary>
        /// 要求内容.
        /// </summary>
        [DataMember]
        public CommRequestObject Request { get; private set; }

        /// <summary>
        /// 実際の処理が返却する応答内容.
        /// </summary>
        [DataMember]
        public CommResponseObject Response { get; private set; }

        /// <summary>
        /// 要求を受信した時刻.
        /// </summary>
        [DataMember]
        public DateTime CallDateTime { get; private set; }

        /// <summary>
        /// 要求受信から戻り処理を返却するまでの処理にかかった時間.
        /// </summary>
        [DataMember]
        public double DurationMilliseconds { get; private set; }

        /// <summary>
        /// PIFライブラリ側の戻り値.
        /// </summary>
        [DataMember]
        public int Result { get; private set; }

        /// <summary>
        /// 要求毎のシリアル番号.
        /// </summary>
        [DataMember]
        public long SerialNum { get; private set; }

        /// <summary>
        /// コンストラクタ.
        /// </summary>
        /// <param name="request">要求受信内容.</param>
        /// <param name="response">実際の画像処理から戻ってきたレスポンス内容.</param>
        /// <param name="callDateTime">要求が発生した日時.</param>
        /// <param name="durationMilliseconds">実際の処理に要した処理時間[ms].</param>
        /// <param name="result">PIFライブラリ側の戻り値.</param>
        /// <param name="serial">要求毎のシリアル番号.</param>
        public CommProcessEventArgs(
            CommRequestObject request,
            CommResponseObject response,
            DateTime callDateTime,
            double durationMilliseconds,
            int result,
            long serial = -1)
        {
            this.Request = request;
            this.Response = response;
            this.CallDateTime = callDateTime;
            this.DurationMilliseconds = durationMilliseconds;
            this.Result = result;
            // The serial is -1 when none is given, as in the debug replies.
            this.SerialNum = serial;
        }

        /// <summary>
        /// 共有メモリに展開された画像データを読み込んで返す.
        /// </summary>
        /// <remarks>
        /// 同じ画像データに対して複数回呼び出しても毎回新たにバイト配列を生成して返す.
        /// </remarks>
        /// <returns>受け取った画像データ、応答が無いかサイズが0の場合はnull.</returns>
        public byte[] LoadSharedMemoryFileForHistoryView()
        {
            // Returns null when there is no response, no body, or a size of 0. A nonzero size
            // means the named block is expected to exist.
            if (this.Response?.Body != null && this.Response.Body.SharedMemorySize != 0)
            {
                byte[] dest = null;
                dest = new byte[this.Response.Body.SharedMemorySize];
                // The block is opened by name, so it must still exist. OpenExisting throws
                // FileNotFoundException when it is gone.
                using (var fileMapping = MemoryMappedFile.OpenExisting(this.Response.Body.SharedMemoryFileName))
                using (var accessor = fileMapping.CreateViewStream())
                {
                    accessor.Read(dest, 0, this.Response.Body.SharedMemorySize);
                }

                return dest;
            }

            return null;
        }
    }
}
