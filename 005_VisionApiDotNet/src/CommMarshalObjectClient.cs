/*
 * Client-side proxy for the inter-process API. It is a WCF duplex client whose methods forward the
 * same call over Channel to the server's ICommMarshalObject service and return its result
 * unchanged. The callback object passed to the constructor is wrapped in an InstanceContext, so
 * notifications the server pushes back arrive on it: value changes, processing results and engine
 * events. The server fetches that callback as ICommMarshalEventProxy, which CommMarshalEventProxy
 * implements. No exception handling is done here, so WCF communication errors reach the caller.
 * The controller-log methods are empty, and the two information methods return a new
 * VisionDebugInformation without contacting the server.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace VisionApiDotNet
{
    /// <summary>
    /// PIFのクライアント側実装.
    /// </summary>
    /// <remarks>
    /// このクラスのインスタンスの生成は VisionApiClient を通じてPIF利用側のプロセスで行われ、
    /// VisionApiClientを介したPIFの各APIの実行は対象のVisionApiサーバーへと取り次がれる.
    /// </remarks>
    public class CommMarshalObjectClient : DuplexClientBase<ICommMarshalObject>, ICommMarshalObject
    {
        /// <summary>
        /// コンストラクタ.
        /// </summary>
        /// <param name="callbackInstance">コールバックを受けるインスタンス.</param>
        /// <param name="binding">WCFのバインディング.</param>
        /// <param name="remoteAddress">参照するWCFサービスのアドレス情報.</param>
        public CommMarshalObjectClient(object callbackInstance, Binding binding, EndpointAddress remoteAddress)
            : base(new InstanceContext(callbackInstance), binding, remoteAddress)
        {
        }

        /// <summary>
        /// クライアントプロセスIDを設定する.
        /// </summary>
        /// <param name="processId">設定するクライアントプロセスID.</param>
        public void SetClientProcessId(int processId)
        {
            // On the server this replaces the whole ID list with this single ID.
            this.Channel.SetClientProcessId(processId);
        }

        /// <summary>
        /// クライアントプロセスIDを通信を確立しているVisionApiClientのプロセスIDのリストに追加する.
        /// </summary>
        /// <param name="processId">設定するクライアントプロセスID.</param>
        public void AddClientProcessId(int processId)
        {
            // The server ignores an ID that is already registered and then raises no change event.
            this.Channel.AddClientProcessId(processId);
        }

        /// <summary>
        /// クライアントプロセスIDを通信を確立しているVisionApiClientのプロセスIDのリストから削除する.
        /// </summary>
        /// <param name="processId">設定するクライアントプロセスID.</param>
        public void RemoveClientProcessId(int processId)
        {
            this.Channel.RemoveClientProcessId(processId);
        }

        /// <summary>
        /// 通信を確立しているVisionApiClientのプロセスIDのリストを取得する.
        /// </summary>
        /// <returns>クライアントプロセスID配列.</returns>
        public int[] GetClientProcessIds()
        {
            // May be null, because the server falls back to null when its host is faulted or the
            // call fails there.
            return this.Channel.GetClientProcessIds();
        }

        /// <summary>
        /// 通信を確立しているVisionApiClientのプロセスIDの数を取得する.
        /// </summary>
        /// <returns>クライアントプロセスIDの数.</returns>
        public int GetClientProcessCount()
        {
            // -1 signals a server-side failure, which is distinct from a real count of 0.
            return this.Channel.GetClientProcessCount();
        }

        /// <summary>
        /// プロセス間共有値のコレクションを更新する.
        /// </summary>
        /// <param name="path">プロセス間共有値のパス.</param>
        /// <param name="value">更新する値.</param>
        public void SetInterprocessValue(string path, object value)
        {
            this.Channel.SetInterprocessValue(path, value);
        }

        /// <summary>
        /// プロセス間共有値のコレクションから一致する所属の値を取得する.
        /// </summary>
        /// <param name="path">プロセス間共有値のパス.</param>
        /// <returns>取得した値、ない場合はnull.</returns>
        public object GetInterprocessValue(string path)
        {
            // Null means a missing path, a value stored as null, or a server-side failure.
            return this.Channel.GetInterprocessValue(path);
        }

        /// <summary>
        /// プロセス間共有値のコレクションから値の一覧を取得する.
        /// </summary>
        /// <returns>取得した値の配列、コレクションを空にしている場合は長さ0の配列.</returns>
        public KeyValuePair<string, object>[] GetInterprocessValues()
        {
            return this.Channel.GetInterprocessValues();
        }

        /// <summary>
        /// VessionEngineの接続先サーバー名を取得する.
        /// </summary>
        /// <returns>接続先のサーバー名一覧.</returns>
        public string[] GetConnectedServers()
        {
            return this.Channel.GetConnectedServers();
        }

        /// <summary>
        /// VessionEngineの接続結果を取得する.
        /// </summary>
        /// <returns>接続結果一覧.</returns>
        public int[] GetConnectedResults()
        {
            return this.Channel.GetConnectedResults();
        }

        /// <summary>
        /// 処理要求.
        /// </summary>
        /// <param name="request">要求内容.</param>
        /// <param name="response">戻りの応答内容(これは通信完了後の戻りに受け取る値ではない).</param>
        /// <returns>エラーコード: 詳しくはContentsCommon.DLLの戻り値を参照する.</returns>
        public int Process(CommRequestObject request, out CommResponseObject response)
        {
            // The server raises Processed and EventRaised while this call is still in progress and
            // pushes them back through the callback channel. The callback object must therefore
            // accept calls concurrently, and CommMarshalEventProxy's callback behaviour allows
            // this.
            return this.Channel.Process(request, out response);
        }

        /// <summary>
        /// 要求準備.
        /// </summary>
        /// <param name="param">接続パラメータ.</param>
        /// <returns>エラーコード: 詳しくはContentsCommon.DLLの戻り値を参照する.</returns>
        public int Connect(ConnectParam param)
        {
            // The server returns -1 if its host is faulted or the call fails.
            return this.Channel.Connect(param);
        }

        /// <summary>
        /// VisionEngineのサーバーに対し、IPアドレスを含む接続ファイルを使用して接続する.
        /// </summary>
        /// <param name="param">接続パラメータ.</param>
        /// <returns>接続結果情報.</returns>
        public ConnectResult ConnectAuth(ConnectParam param)
        {
            // The server returns null on failure, so check the result before reading it.
            return this.Channel.ConnectAuth(param);
        }

        /// <summary>
        ///  要求解放.
        /// </summary>
        /// <param name="param">接続パラメータ.</param>
        /// <returns>エラーコード: 詳しくはContentsCommon.DLLの戻り値を参照する.</returns>
        public int Disconnect(ConnectParam param)
        {
            return this.Channel.Disconnect(param);
        }

        /// <summary>
        /// イベントの購読を行う.
        /// </summary>
        /// <param name="targetEvent">イベント種別.</param>
        /// <returns>エラーコード: 詳しくはContentsCommon.DLLの戻り値を参照する.</returns>
        public int SubscribeToEvent(EventSubscribeCondObject targetEvent)
        {
            return this.Channel.SubscribeToEvent(targetEvent);
        }

        /// <summary>
        /// 指定したイベントの購読を解除する.
        /// </summary>
        /// <param name="targetEvent">イベント種別.</param>
        /// <returns>エラーコード: 詳しくはContentsCommon.DLLの戻り値を参照する.</returns>
        public int UnsubscribeToEvent(EventSubscribeCondObject targetEvent)
        {
            return this.Channel.UnsubscribeToEvent(targetEvent);
        }

        // ライブラリユーザが開発した、Events Handler処理を起動する(直接使わない)
        public void SetVeControllerLogCallback()
        {
        }

        // ライブラリユーザが開発した、Events Handler処理のフラグをVesionEngine内へ設定する(直接使わない)
        public void UpdateVeControllerCallBackExecuteFlag(bool bOn)
        {
        }

        // ライブラリユーザが開発した、Events Handler処理のシグナルを受け取るために待機する(直接使わない)
        public void WaitEventVeControllerLog()
        {
        }


        // VesionEngineが保持しているデバッグ情報を取得する
        public void GetVisionDebugInformation(out VisionDebugInformation information)
        {
            // vesionEngine側に渡す必要はない
            information = new VisionDebugInformation();
        }

        // VesionEngineが保持しているPIF通信に必要な情報を取得する
        public void GetFirmwareVersionInformation(out VisionDebugInformation information)
        {
            // vesionEngine側に渡す必要はない
            information = new VisionDebugInformation();
        }
    }
}
