using System.ServiceModel;

namespace VisionApiDotNet
{
    /// <summary>
    /// VisionApiClientからのコールバックを処理するイベントプロキシ.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple,
                      UseSynchronizationContext = false)]
    public class CommMarshalEventProxy : ICommMarshalEventProxy
    {
        /// <summary>
        /// プロセス間共有値が変更された時に呼出されるイベント.
        /// </summary>
        public event CommInterprocessValueEventHandler InterprocessValueChanged;

        /// <summary>
        /// VisionApiClientからの処理要求が終了した時に呼出されるイベント.
        /// </summary>
        public event CommProcessEventHandler Processed;

        /// <summary>
        /// VisionApiClientからのイベント登録通知が発生した時に呼出されるイベント.
        /// </summary>
        public event CommEventHandler EventRaised;

        /// <summary>
        /// プロセス間共有値が変更が通知された時に呼出される.
        /// </summary>
        /// <param name="e">共有変数の位置を表すパスと、変更の前後の値を含むイベント引数.</param>
        public void OnInterprocessValueChanged(CommInterprocessValueChangedEventArgs e)
        {
            // ハンドラ呼出.
            InterprocessValueChanged?.Invoke(this, e);
        }

        /// <summary>
        /// 処理要求が処理された時に呼び出される.
        /// </summary>
        /// <param name="e">要求と応答内容を含むイベント引数.</param>
        public void OnProcessed(CommProcessEventArgs e)
        {
            // ハンドラ呼出.
            this.Processed?.Invoke(this, e);
        }

        /// <summary>
        /// イベント登録が通知された時に呼び出される.
        /// </summary>
        /// <param name="e">イベント名と、イベント情報.</param>
        public void OnEventRaised(CommEventArgs e)
        {
            // ハンドラ呼出.
            this.EventRaised?.Invoke(this, e);
        }
    }
}
