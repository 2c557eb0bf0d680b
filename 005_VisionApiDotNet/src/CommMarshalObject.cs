/*
 * Server-side core of the inter-process API. One instance holds the list of connected client
 * process IDs and a path-keyed store of shared values, and passes all engine work to the
 * ICommMarshalImpl given to its constructor: connect, process, I/O buffers, event subscriptions
 * and controller logging. Changes are reported through events: ClientProcessChanged after a real
 * list edit, InterprocessValueChanged after a value actually changes, and EventRaised and
 * Processed before and after each Process call, paired by one serial number. Events raised by the
 * implementation, such as engine events and session loss, are relayed with this object as sender.
 * List and value events are raised only after their lock is released.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VisionApiDotNet
{
    /// <summary>
    /// VisionApiClientを通じた要求受信によって他プロセスで実行されたオペレーションの完了を通知するハンドラを表現するデリゲート.
    /// </summary>
    /// <param name="sender">イベントの発火元.</param>
    /// <param name="e">他クラスで実行されたオペレーションの結果を通知する引数.</param>
    public delegate void CommInterprocessValueEventHandler(object sender, CommInterprocessValueChangedEventArgs e);

    /// <summary>
    /// VisionApiClientを通じた要求受信によって他プロセスで実行されたオペレーションの完了を通知するハンドラを表現するデリゲート.
    /// </summary>
    /// <param name="sender">イベントの発火元.</param>
    /// <param name="e">他クラスで実行されたオペレーションの結果を通知する引数.</param>
    public delegate void CommProcessEventHandler(object sender, CommProcessEventArgs e);

    /// <summary>
    /// VisionApiClientを通じた要求受信によって、なんらかの事象が発生したことを通知するハンドラを表現するデリゲート.
    /// </summary>
    /// <param name="sender">イベントの発火元.</param>
    /// <param name="e">発生したイベント内容を通知する引数.</param>
    public delegate void CommEventHandler(object sender, CommEventArgs e);

    /// <summary>
    /// VisionApiClientを通じた要求受信によって、名前付きMutexを使用したメソッドが呼出されたことを通知するハンドラを表現するデリゲート.
    /// </summary>
    /// <param name="sender">イベントの発火元.</param>
    /// <param name="e">要求内容等を通知する引数.</param>
    public delegate void CommControlHandler(object sender, CommControlArgs e);

    /// <summary>
    /// Handler signature for the implementation's session-loss notification, which this class
    /// relays unchanged through SessionLostRaised.
    /// </summary>
    public delegate void ConnectionLostEventHandler(object sender, ConnectionLostEventArgs e);

    /// <summary>
    /// PIFのサーバー側実装.
    /// </summary>
    /// <remarks>
    /// このクラスのインスタンスは VisionApiServer プロセス内部にWCFインターフェースを通じて共有され、
    /// PIFのAPIはこのクラスを通じて実装される.
    /// </remarks>
    public class CommMarshalObject : ICommMarshalObject, IDisposable
    {
        /// <summary>
        /// 実装を行うインスタンス.
        /// </summary>
        private readonly ICommMarshalImpl impl;

        /// <summary>
        /// クライアントプロセスID一覧、つまり通信を確立しているVisionApiClientのプロセスIDのリスト.
        /// </summary>
        /// <remarks>
        /// 通信が確立していないクライアントプロセスは挿入されない.
        /// </remarks>
        private readonly List<int> clientProcessIds = new List<int>();

        /// <summary>
        /// プロセス間共有値のコレクション.
        /// </summary>
        /// <remarks>
        /// プロセス間通信が実装するSet,Getメソッドによるプロセス間データ交換に使用する.
        /// Key: 共有変数の位置を表すパス(通知イベントの引数やメソッド呼出の引数として使用する)
        /// Value: Key位置に格納される値.
        /// </remarks>
        private readonly Dictionary<string, object> interprocessValues = new Dictionary<string, object>();

        /// <summary>
        /// プロセス間共有値の排他制御用オブジェクト.
        /// </summary>
        private readonly object interprocessLockObject = new object();
        /// <summary>
        /// Returns the first registered client process ID, or 0 when none is registered, because
        /// FirstOrDefault on an empty int list yields the default. After SetClientProcessId the
        /// list holds exactly one ID, so this returns that ID.
        /// </summary>
        public int ClientProcessId
        {
            get
            {
                // Locks the list object itself, the same object every other list method locks, so
                // a read never sees a Clear without its following Add.
                lock (this.clientProcessIds)
                {
                    return this.clientProcessIds.FirstOrDefault();
                }
            }
        }

        /// <summary>
        /// VisionApiClientのプロセスID変更イベント.
        /// </summary>
        public event EventHandler ClientProcessChanged;

        /// <summary>
        /// プロセス間値が変更された時に呼出されるイベント.
        /// </summary>
        /// <remarks>
        /// 複数のプロセスからコールバックを受けるために、EventHandlerではなく、呼出し先を選択できるデリゲートを定義.
        /// </remarks>
        public event CommInterprocessValueEventHandler InterprocessValueChanged;

        /// <summary>
        /// VisionApiClientからの処理要求が終了した時に呼出されるイベント.
        /// </summary>
        /// <remarks>
        /// 複数のプロセスから要求を受けるために、EventHandlerではなく、呼出し先を選択できるデリゲートを定義.
        /// </remarks>
        public event CommProcessEventHandler Processed;

        /// <summary>
        /// VisionApiClientから登録されたイベントが発生した時に呼出されるイベント.
        /// </summary>
        /// <remarks>
        /// 複数のプロセスから呼出しを受けるために、EventHandlerではなく、呼出し先を選択できるデリゲートを定義.
        /// </remarks>
        public event CommEventHandler EventRaised;

        /// <summary>
        /// VisionApiClientから名前付きMutexを使用したメソッドが呼出される直前に発生するイベント.
        /// </summary>
        /// <remarks>
        /// 複数のプロセスから呼出しを受けるために、EventHandlerではなく、呼出し先を選択できるデリゲートを定義.
        /// </remarks>
        public event CommControlHandler VeControllerLogCallbacked;

        /// <summary>
        /// VisionApiClientとの接続が喪失したことを通知するイベント.
        /// </summary>
        public event ConnectionLostEventHandler SessionLostRaised;

        /// <summary>
        /// 処理要求時にイベントを発生させるか否か.
        /// </summary>
        public bool EnableProcessEvents { get; set; } = true;

        /// <summary>
        /// Visionエンジン通信回数.
        /// </summary>
        private long SerialNum = -1;

        /// <summary>
        /// コンストラクタ.
        /// </summary>
        /// <param name="impl">実装クラスを示すインスタンス.</param>
        public CommMarshalObject(ICommMarshalImpl impl)
        {
            // This object takes over disposal of the implementation: Dispose disposes it.
            this.impl = impl;
            // Engine events from the implementation reach this object's EventRaised subscribers
            // with this object as sender. Process raises its request log through the same event,
            // so subscribers receive both kinds together.
            this.impl.EventRaised += OnEventRaised;
            // Session-loss notifications from the implementation are relayed through
            // SessionLostRaised. Which connections report them is chosen by
            // SetSessionLostCallback.
            this.impl.SessionLostRaised += OnSessionLostRaised;
        }

        /// <summary>
        /// Disposeの実装.
        /// </summary>
        public void Dispose()
        {
            impl.Dispose();
        }

        /// <summary>
        /// クライアントプロセスIDを設定する.
        /// </summary>
        /// <param name="processId">設定するクライアントプロセスID.</param>
        public void SetClientProcessId(int processId)
        {
            // Replaces the whole list with one ID, so any IDs added earlier through
            // AddClientProcessId are dropped. ClientProcessChanged fires even when the ID was
            // already the only entry.
            lock (this.clientProcessIds)
            {
                // プロセスIDを設定.
                this.clientProcessIds.Clear();
                this.clientProcessIds.Add(processId);
            }

            // プロセスID変更イベント通知.
            this.ClientProcessChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// クライアントプロセスIDを通信を確立しているVisionApiClientのプロセスIDのリストに追加する.
        /// </summary>
        /// <param name="processId">設定するクライアントプロセスID.</param>
        public void AddClientProcessId(int processId)
        {
            // A duplicate ID is ignored. The early return skips both the add and the change event,
            // so subscribers only hear about real additions.
            lock (this.clientProcessIds)
            {
                if (this.clientProcessIds.Contains(processId))
                {
                    return;
                }

                // プロセスIDを追加.
                this.clientProcessIds.Add(processId);
            }

            // プロセスID変更イベント通知.
            this.ClientProcessChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// クライアントプロセスIDを通信を確立しているVisionApiClientのプロセスIDのリストから削除する.
        /// </summary>
        /// <param name="processId">設定するクライアントプロセスID.</param>
        public void RemoveClientProcessId(int processId)
        {
            // Removing an ID that is not in the list does nothing and raises no event.
            lock (this.clientProcessIds)
            {
                if (!this.clientProcessIds.Contains(processId))
                {
                    return;
                }

                // プロセスIDを削除.
                this.clientProcessIds.Remove(processId);
            }

            // プロセスID変更イベント通知.
            this.ClientProcessChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// 通信を確立しているVisionApiClientのプロセスIDのリストを取得する.
        /// </summary>
        /// <returns>クライアントプロセスID配列.</returns>
        public int[] GetClientProcessIds()
        {
            // 取得処理.
            lock (this.clientProcessIds)
            {
                // Returns a copy taken under the lock, so callers can iterate it while other
                // threads edit the list.
                return this.clientProcessIds.ToArray();
            }
        }

        /// <summary>
        /// 通信を確立しているVisionApiClientのプロセスIDの数を取得する.
        /// </summary>
        /// <returns>クライアントプロセスIDの数.</returns>
        public int GetClientProcessCount()
        {
            // 取得処理.
            lock (this.clientProcessIds)
            {
                return this.clientProcessIds.Count;
            }
        }

        /// <summary>
        /// プロセス間共有値のコレクションを更新する.
        /// </summary>
        /// <param name="path">プロセス間共有値のパス.</param>
        /// <param name="value">更新する値.</param>
        public void SetInterprocessValue(string path, object value)
        {
            // oldValue stays null for a new path, because TryGetValue assigns the default value on
            // a miss.
            object oldValue;

            // プロセス間共有値が使用するデータの操作.
            // ※マルチスレッド/マルチプロセスのエントリーが同時に参照する可能性があるのでロックインスタンスでスレッドセーフ性を確保.
            lock (this.interprocessLockObject)
            {
                // 事前の値を取得して、値を更新.
                this.interprocessValues.TryGetValue(path, out oldValue);
                // Indexer assignment inserts or overwrites, so each path keeps only its latest
                // value. Storing null keeps the key with a null value.
                this.interprocessValues[path] = value;
            }

            // 値に変更がある時のみイベントを発生.
            if (!object.Equals(value, oldValue))
            {
                // The event is raised outside the lock, so a handler that reads or writes shared
                // values does not hold up other threads. object.Equals compares boxed values by
                // value: setting 5 over 5 raises nothing, and setting 5 on a new path reports
                // OldValue null. Setting null on a new path raises nothing, because null equals
                // the missing value.
                this.InterprocessValueChanged?.Invoke(
                    this,
                    new CommInterprocessValueChangedEventArgs(path, value, oldValue));
            }
        }

        /// <summary>
        /// プロセス間共有値のコレクションから一致する所属の値を取得する.
        /// </summary>
        /// <param name="path">プロセス間共有値のパス.</param>
        /// <returns>取得した値、ない場合はnull.</returns>
        public object GetInterprocessValue(string path)
        {
            // プロセス間共有値のコレクションの操作.
            // ※マルチスレッド/マルチプロセスのエントリーが同時に参照する可能性があるのでロックインスタンスでスレッドセーフ性を確保.
            lock (this.interprocessLockObject)
            {
                // A missing path and a path stored as null both return null, so callers cannot
                // tell them apart.
                object value;

                // 取得処理.
                return this.interprocessValues.TryGetValue(path, out value) ? value : null;
            }
        }

        /// <summary>
        /// プロセス間共有値のコレクションから値の一覧を取得する.
        /// </summary>
        /// <returns>取得した値の配列、コレクションを空にしている場合は長さ0の配列.</returns>
        public KeyValuePair<string, object>[] GetInterprocessValues()
        {
            // プロセス間共有値のコレクションの操作.
            // ※マルチスレッド/マルチプロセスのエントリーが同時に参照する可能性があるのでロックインスタンスでスレッドセーフ性を確保.
            lock (this.interprocessLockObject)
            {
                // 取得処理.
                return this.interprocessValues.ToArray();
            }
        }

        /// <summary>
        /// VessionEngineの接続先サーバー名を取得する.
        /// </summary>
        /// <returns>接続先のサーバー名一覧.</returns>
        public string[] GetConnectedServers()
        {
            return this.impl.ConnectedServers;
        }

        /// <summary>
        /// VessionEngineの接続結果を取得する.
        /// </summary>
        /// <returns>接続結果一覧.</returns>
        public int[] GetConnectedResults()
        {
            return this.impl.ConnectedResults;
        }

        /// <summary>
        /// 処理要求.
        /// </summary>
        /// <param name="request">要求内容.</param>
        /// <param name="response">戻りの応答内容(これは通信完了後の戻りで受け取る値ではない).</param>
        /// <returns>エラーコード: 詳しくはContentsCommon.DLLの戻り値を参照する.</returns>
        public virtual int Process(CommRequestObject request, out CommResponseObject response)
        {
            // 処理要求時のイベントを無効にする場合、即座に通常の処理を行う.
            if (!this.EnableProcessEvents)
            {
                // With events disabled the call goes straight to the implementation. No serial
                // number is taken, and neither the request log nor Processed is raised.
                return this.impl.Process(request, out response);
            }

            // One serial number per logged call. The same number goes into the request-side
            // EventRaised argument and the Processed argument, so a log reader can pair the two.
            long apiCallSerialNum = this.GetApiCallSerialNum();
            // Request側のログ情報を準備
            EventSubscribeCondObject evtObj = new EventSubscribeCondObject();
            // Precondition: request, its Header and its Body must be non-null, since these lines
            // dereference them before any processing takes place.
            evtObj.TargetURI = request.Header.Uri;
            evtObj.Method = request.Header.Method;
            // Request側ログ
            string reqJson = request.Body.JSON;
            // The request-side log entry holds the header's URI and method and the raw JSON body,
            // timestamped before processing starts.
            CommEventArgs eventRequest = (new CommEventArgs(evtObj, reqJson, apiCallSerialNum, DateTime.Now));
            // Raised synchronously, so slow EventRaised subscribers delay the actual processing.
            this.OnEventRaised(this, eventRequest);

            // 通常処理.
            int result;
            // デバッグ用仮想処理の動作を行う場合、その処理結果を返す.
            int? debugResult = this.DebugProcess(request, out response);

            // DebugProcess returns null, so execution continues to the implementation. A non-null
            // code would be returned at once, without timing and without a Processed event.
            if (debugResult != null)
            {
                return (int)debugResult;
            }

            // 以下、本来のVisionApiDotNet用処理.
            {
                // 処理時間計測開始.
                var sw = Stopwatch.StartNew();

                // 処理を実行.
                result = this.impl.Process(request, out response);

                // 処理時間計測終了.
                double durationMilliseconds = (double)sw.ElapsedTicks / Stopwatch.Frequency * 1000.0;

                // 結果の参照を終了して、適切なイベント引数を準備する.
                CommProcessEventArgs e = new CommProcessEventArgs(request, response, DateTime.Now, durationMilliseconds, result, apiCallSerialNum);

                // 要求が受信されたイベントを発火.
                this.OnProcessed(this, e);
            }

            // Processed receives ElapsedTicks / Frequency * 1000 as the duration. For example,
            // 25,000 ticks at 10,000,000 ticks per second gives 2.5 ms. The implementation's code
            // is returned unchanged.
            return result;
        }

        /// <summary>
        /// 通信シリアル値を採番する.
        /// </summary>
        /// <returns>通信シリアル値.</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private long GetApiCallSerialNum()
        {
            // インクリメント.
            this.SerialNum++;

            // SerialNum starts at -1, so the first call yields 0. MethodImplOptions.Synchronized
            // locks this instance for the whole method, so concurrent Process calls each get a
            // distinct number. If the increment wraps past long.MaxValue to a negative value,
            // numbering restarts at 0 instead of going negative.
            if (this.SerialNum < 0)
            {
                this.SerialNum = 0;
            }
            return this.SerialNum;
        }

        /// <summary>
        /// VisionEngineの出力データを取得する.
        /// </summary>
        /// <param name="protocolType">I/USB protocol Type.</param>
        /// <param name="bClearBuffer">Clear buffer flag.</param>
        /// <returns>バイトデータ.</returns>
        public byte[] GetOutputData(IoProtocolType protocolType, bool bClearBuffer = true)
        {
            // 通常処理.
            return this.impl.GetOutputData(protocolType, bClearBuffer);
        }

        /// <summary>
        /// VisionEngineの入力データを入力する.
        /// </summary>
        /// <param name="protocolType">I/USB protocol Type.</param>
        /// <param name="inputBuffer">Input data.</param>
        public void InputDataTo(IoProtocolType protocolType, byte[] inputBuffer)
        {
            // 通常処理.
            this.impl.InputDataTo(protocolType, inputBuffer);
        }

        /// <summary>
        /// VisionEngineのIoモジュールのデータReadyリスナーを追加する.
        /// </summary>
        /// <param name="protocolType">I/USB protocol Type.</param>
        public void AddIoDataListener(IoProtocolType protocolType)
        {
            // 通常処理.
            this.impl.AddIoDataListener(protocolType);
        }

        /// <summary>
        /// VisionEngineのIoモジュールのデータReadyリスナーを削除する.
        /// </summary>
        /// <param name="protocolType">I/USB protocol Type.</param>
        public void RemoveIoDataListener(IoProtocolType protocolType)
        {
            // 通常処理.
            this.impl.RemoveIoDataListener(protocolType);
        }

        /// <summary>
        /// VisionEngineのIoモジュールにデータReadyをリセットする.
        /// </summary>
        /// <param name="protocolType">I/USB protocol Type.</param>
        public void ResetInputDataUpdated(IoProtocolType protocolType)
        {
            // 通常処理.
            this.impl.ResetInputDataUpdated(protocolType);
        }

        /// <summary>
        /// VisionEngineのIoモジュールの出力データ更新をリセットする.
        /// </summary>
        /// <param name="protocolType">I/USB protocol Type.</param>
        public void ResetOutputDataUpdated(IoProtocolType protocolType)
        {
            // 通常処理.
            this.impl.ResetOutputDataUpdated(protocolType);
        }

        /// <summary>
        /// VisionEngineのIoモジュールの入力データが更新されたかを取得する.
        /// </summary>
        /// <param name="protocolType">I/USB protocol Type.</param>
        /// <returns>true:update, false:updateされていない.</returns>
        public bool IsUpdateInputData(IoProtocolType protocolType)
        {
            // 通常処理.
            return this.impl.IsUpdateInputData(protocolType);
        }

        /// <summary>
        /// VisionEngineのIoモジュールの出力データが更新されたかを取得する.
        /// </summary>
        /// <param name="protocolType">I/USB protocol Type.</param>
        /// <returns>true:update, false:updateされていない.</returns>
        public bool IsUpdateOutputData(IoProtocolType protocolType)
        {
            // 通常処理.
            return this.impl.IsUpdateOutputData(protocolType);
        }

        /// <summary>
        /// デバッグ専用の処理要求の動作を行う.
        /// </summary>
        /// <param name="request">要求内容.</param>
        /// <param name="response">戻りの応答内容(これは通信完了後の戻りで受け取る値ではない).</param>
        /// <returns>エラーコード、デバッグ処理を行わない場合はnull.</returns>
        private int? DebugProcess(CommRequestObject request, out CommResponseObject response)
        {
            // Both outputs are null, which Process reads as no debug handling.
            response = null;
            return null;
        }

        /// <summary>
        /// Builds a successful trigger reply: status 200 with an empty JSON object, echoing the
        /// request's URI and agent. It then raises Processed with zero duration, result 0 and the
        /// default serial -1.
        /// </summary>
        private int DebugTrigger(CommRequestObject request, out CommResponseObject response)
        {
            response = new CommResponseObject
            {
                Header = new CommResponseHeaderObject
                {
                    Uri = request.Header.Uri,
                    ContentType = ContentType.JSON,
                    Agent = request.Header.Agent,
                    ResponseStatus = 200,
                },
                Body = new CommResponseBodyObject
                {
                    JSON = "{}",
                },
            };

            // 要求が処理されたイベントを発火.
            this.OnProcessed(this, new CommProcessEventArgs(request, response, DateTime.Now, 0.0, 0));

            // About 100 ms later, a thread-pool task raises EventRaised for a fixed target URI, so
            // subscribers see that event only after this reply has returned.
            Task.Run(() =>
            {
                Thread.Sleep(100);
                EventSubscribeCondObject evtObj = new EventSubscribeCondObject();
                evtObj.TargetURI = "interDomain://vision/0/VisionClientService/disp_image_ready";
                string evtRawString = "";
                CommEventArgs evtArgs = new CommEventArgs(evtObj, evtRawString);
                // イベントを発火通知
                this.OnEventRaised(this, evtArgs);
            });

            // Reports success unconditionally.
            return 0;
        }

        /// <summary>
        /// Builds a BMP reply. A random 640x480 grayscale image is written to a named shared memory
        /// block, and the response carries only the block's name and byte size.
        /// CommProcessEventArgs.LoadSharedMemoryFileForHistoryView uses these to read the image
        /// back.
        /// </summary>
        private int DebugImage(CommRequestObject request, out CommResponseObject response)
        {
            var dataBytes = CreateImage(640, 480);
            response = new CommResponseObject
            {
                Header = new CommResponseHeaderObject
                {
                    Uri = request.Header.Uri,
                    ContentType = ContentType.BMP,
                    Agent = request.Header.Agent,
                    ResponseStatus = 200,
                },
                Body = new CommResponseBodyObject
                {
                    SharedMemoryFileName = "VisionEngineSharedMemoryDebugImage",
                    SharedMemorySize = dataBytes.Length,
                },
            };

            // CreateOrOpen reuses an existing block of the same name, so repeated calls write into
            // the same region. The requested capacity is the BMP byte length.
            using (var accessor = MemoryMappedFile.CreateOrOpen(response.Body.SharedMemoryFileName, response.Body.SharedMemorySize).CreateViewAccessor())
            {
                // 共有メモリ内へ書き込み.
                accessor.WriteArray(0, dataBytes, 0, response.Body.SharedMemorySize);
            }

            // 要求が処理されたイベントを発火.
            this.OnProcessed(this, new CommProcessEventArgs(request, response, DateTime.Now, 0.0, 0));

            return 0;
        }

        /// <summary>
        /// ランダムな濃淡のビットマップデータを作成する.
        /// </summary>
        /// <param name="width">画像の横幅[pix].</param>
        /// <param name="height">画像の高さ[pix].</param>
        /// <returns>BMPファイルとして他プロセスへ送るバイト配列データ.</returns>
        private static byte[] CreateImage(int width, int height)
        {
            // In the 8-bit indexed format each pixel is one byte that selects a palette entry.
            using (Bitmap bmp = new Bitmap(width, height, PixelFormat.Format8bppIndexed))
            {
                // ビットマップデータのロック領域の設定.
                var rect = new Rectangle(0, 0, width, height);
                // Locking the bits exposes the raw pixel pointer (Scan0) and the row stride. The
                // finally block unlocks them even if filling throws.
                var locked = bmp.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);

                try
                {
                    // パレットを白と黒のグラデーション（白＝255,255,255 ～ 黒＝0,0,0）で設定.
                    var palette = bmp.Palette;
                    // Entry i becomes the gray (i, i, i), so index 0 is black and 255 is white.
                    // The Palette getter returns a copy, which is why the palette is assigned back
                    // afterwards.
                    for (int i = 0; i < 256; i++)
                    {
                        palette.Entries[i] = Color.FromArgb(i, i, i);
                    }
                    bmp.Palette = palette;

                    // 実際のスキャン行バッファ長.
                    int stride = locked.Stride < 0 ? -locked.Stride : locked.Stride;
                    // Stride is the padded row length in bytes, a multiple of 4: for width 640 it
                    // is 640, for width 641 it would be 644. The buffer spans every row including
                    // padding, and padding bytes stay 0. The absolute value covers bottom-up
                    // bitmaps, whose stride is negative.
                    byte[] buf = new byte[height * stride];

                    var random = new Random();
                    for (int y = 0; y < height; y++)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            // Random.Next excludes its upper bound, so pixel values range from 112
                            // to 143, a narrow band of mid-gray noise.
                            buf[y * stride + x] = (byte)random.Next(112, 144);
                        }
                    }

                    // ビットマップデータ領域にコピーする.
                    Marshal.Copy(buf, 0, locked.Scan0, buf.Length);
                }
                finally
                {
                    // ビットマップデータのロック解除.
                    bmp.UnlockBits(locked);
                }

                // ビットマップデータのバイナリ情報.
                using (MemoryStream ms = new MemoryStream())
                {
                    // Saved after the bits are unlocked. The result is a complete BMP file,
                    // including headers and the grayscale palette.
                    bmp.Save(ms, ImageFormat.Bmp);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// 要求事前準備.
        /// </summary>
        /// <param name="param">接続パラメータ.</param>
        /// <returns>エラーコード: 詳しくはContentsCommon.DLLの戻り値を参照する.</returns>
        public virtual int Connect(ConnectParam param)
        {
            // Connect, ConnectAuth, Disconnect and Process are virtual, so a subclass can
            // intercept them. Here the first three go straight to the implementation.
            return this.impl.Connect(param);
        }

        /// <summary>
        /// VisionEngineのサーバーに対し、IPアドレスを含む接続ファイルを使用して接続する.
        /// </summary>
        /// <param name="param">接続パラメータ.</param>
        /// <returns>接続結果情報.</returns>
        public virtual ConnectResult ConnectAuth(ConnectParam param)
        {
            return this.impl.ConnectAuth(param);
        }

        /// <summary>
        /// 要求解放.
        /// </summary>
        /// <param name="param">接続パラメータ.</param>
        /// <returns>エラーコード: 詳しくはContentsCommon.DLLの戻り値を参照する.</returns>
        public virtual int Disconnect(ConnectParam param)
        {
            return this.impl.Disconnect(param);
        }

        /// <summary>
        /// VisionEngineのサーバーのイベントを購読する.
        /// </summary>
        /// <param name="targetEvent">購読するイベント.</param>
        /// <returns>エラーコード: 詳しくはContentsCommon.DLLの戻り値を参照する.</returns>
        public int SubscribeToEvent(EventSubscribeCondObject targetEvent)
        {
            return this.impl.SubscribeToEvent(targetEvent);
        }

        /// <summary>
        /// VisionEngineのサーバーのイベント購読を解除する.
        /// </summary>
        /// <param name="targetEvent">購読を解除するイベント.</param>
        /// <returns>エラーコード: 詳しくはContentsCommon.DLLの戻り値を参照する.</returns>
        public int UnsubscribeToEvent(EventSubscribeCondObject targetEvent)
        {
            return this.impl.UnsubscribeToEvent(targetEvent);
        }

        /// <summary>
        /// 処理要求が処理された時に呼び出される.
        /// </summary>
        /// <param name="sender">発行元.</param>
        /// <param name="e">イベント情報.</param>
        private void OnProcessed(object sender, CommProcessEventArgs e)
        {
            // 購読者へイベントを通知.
            this.Processed?.Invoke(this, e);
        }

        /// <summary>
        /// イベント登録が通知された時に呼び出される.
        /// </summary>
        /// <param name="sender">発行元.</param>
        /// <param name="e">イベント情報.</param>
        private void OnEventRaised(object sender, CommEventArgs e)
        {
            // 購読者へイベントを通知.
            this.EventRaised?.Invoke(this, e);
        }

        /// <summary>
        /// セッション喪失が通知された時に呼び出される.
        /// </summary>
        /// <param name="sender">発行元.</param>
        /// <param name="e">イベント情報.</param>
        private void OnSessionLostRaised(object sender, ConnectionLostEventArgs e)
        {
            // 購読者へイベントを通知.
            this.SessionLostRaised?.Invoke(this, e);
        }

        /// <summary>
        /// 接続喪失が通知された時に呼び出されるように登録する.
        /// </summary>
        public void SetSessionLostCallback(int connectionIndex)
        {
            // コールバック登録.
            this.impl.SetSessionLostCallback(connectionIndex);
        }

        /// <summary>
        /// VE制御情報が通知された時に呼び出されるように登録する.
        /// </summary>
        public void SetVeControllerLogCallback()
        {
            // コールバック登録.
            this.impl.SetVeControllerLogCallBack(VeControllerLogCallBack);
        }

        /// <summary>
        /// VE制御情報が通知された時に呼び出されるかのフラグをVesionEngine内へ設定する.
        /// </summary>
        public void UpdateVeControllerCallBackExecuteFlag(bool bOn)
        {
            impl.UpdateVeControllerCallBackExecuteFlag(bOn);
        }

        /// <summary>
        /// 外部クライアントプロセスからVesionEngineに渡されたVE制御フラグを受け取るまで待機する。
        /// </summary>
        public void WaitEventVeControllerLog()
        {
            // 別スレッドで実行(Blockしないように)
            Task.Run(() => this.impl.WaitEventVeControllerLog());
        }

        /// <summary>
        /// VesionEngineが保持するデバック情報を取得する
        /// </summary>
        public void GetVisionDebugInformation(out VisionDebugInformation information)
        {
            impl.GetVisionDebugInformation(out information);
        }

        /// <summary>
        /// VesionEngineが保持しているPIF通信に必要な情報を取得する
        /// </summary>
        public void GetFirmwareVersionInformation(out VisionDebugInformation information)
        {
            impl.GetFirmwareVersionInformation(out information);
        }

        /// <summary>
        /// 要求処理を行うAPIが呼び出される直前に呼び出される.
        /// </summary>
        /// <param name="sender">発行元.</param>
        /// <param name="e">イベント情報.</param>
        private void OnVeControllerLogCallbacked(object sender, CommControlArgs e)
        {
            // 購読者へイベントを通知.
            this.VeControllerLogCallbacked?.Invoke(this, e);
        }

        /// <summary>
        /// VE制御情報をVisionApiClient側に伝える.
        /// </summary>
        /// <param name="requestId">要求IDを示す数値.</param>
        /// <param name="request">要求内容.</param>
        /// <param name="response">戻りの応答内容.</param>
        /// <param name="bStart">Mutexロックを開始したかどうかを指し示すフラグ.</param>
        private void VeControllerLogCallBack(int requestId, CommRequestObject request, CommResponseObject response, bool bStart)
        {
            // イベント引数生成
            CommControlArgs e = new CommControlArgs(request, response, DateTime.Now, requestId, bStart);
            // SetVeControllerLogCallback registers this method with the implementation. Each
            // invocation is wrapped into CommControlArgs stamped with the local time, and raised
            // synchronously on the thread the implementation calls from.
            OnVeControllerLogCallbacked(this, e);
        }
    }
}
