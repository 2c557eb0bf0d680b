using System;
using System.Runtime.Serialization;

namespace VisionApiDotNet
{
    /// <summary>
    /// VE制御情報の通知に使用するイベント引数クラス.
    /// </summary>
    [Serializable]
    [DataContract]
    public class CommControlArgs : EventArgs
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
        /// 要求のID.
        /// </summary>
        [DataMember]
        public int RequestId { get; private set; }

        /// <summary>
        /// Mutexロックしたか否か.
        /// </summary>
        [DataMember]
        public bool isStart { get; private set; }

        /// <summary>
        /// コンストラクタ.
        /// </summary>
        /// <param name="req">要求受信内容.</param>
        /// <param name="res">実際の画像処理から戻ってきたレスポンス内容.</param>
        /// <param name="datetime">要求が発生した日時.</param>
        /// <param name="reqId">要求のシリアル番号.</param>
        /// <param name="bStart">Mutexロックを開始したかどうか.</param>
        public CommControlArgs(CommRequestObject req, CommResponseObject res, DateTime datetime, int reqId, bool bStart)
        {
            // Values are stored as given, with no null checks. The private setters keep them fixed
            // for handlers, and DataMember still lets WCF restore them when the arguments are sent
            // to another process.
            Request = req;
            Response = res;
            CallDateTime = datetime;
            RequestId = reqId;
            // bStart tells a handler whether this notification comes from the point where the
            // named mutex lock began or from a later point.
            isStart = bStart;
        }
    }
}
