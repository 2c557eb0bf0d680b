/*
 * WCF service endpoint for one client session. The host creates one instance per session and lets
 * calls run concurrently, and every instance forwards its operations to the single static
 * CommMarshalObject in Comm. Comm, ServiceHost and LoggerWrapper are static and must be assigned
 * before the first session opens, because the constructor subscribes to Comm's events and each
 * call checks ServiceHost. Operations run through CallVisionEngineClient, which skips the work
 * while the host is faulted and logs exceptions instead of passing them to WCF, returning a
 * fallback value. Value changes, processing results and engine events raised by Comm are pushed to
 * this session's client over its callback channel.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace VisionApiDotNet
{
    /// <summary>
    /// PIFのサーバー側実装.
    /// </summary>
    /// <remarks>
    /// このクラスのインスタンスは VisionApiServer プロセス内部でのみ共有され、
    /// WCFによる通信を仲介するが、実質的な処理を行わないパススルーとして実装されている.
    /// </remarks>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession,
                     ConcurrencyMode = ConcurrencyMode.Multiple,
                     UseSynchronizationContext = false)]
    public class CommMarshalObjectServer : ICommMarshalObject, IDisposable
    {
        /// <summary>
        /// Logger中継クラス.
        /// </summary>
        public static IVisionEngineServerLogger LoggerWrapper { get; set; }

        /// <summary>
        /// CallbackChannel.
        /// </summary>
        private readonly ICommMarshalEventProxy eventProxy;

        /// <summary>
        /// 共通オブジェクト変数.
        /// </summary>
        public static CommMarshalObject Comm { get; set; }

        /// <summary>
        /// サービスのホスト.
        /// </summary>
        public static ServiceHost ServiceHost { get; set; }

        /// <summary>
        /// コンストラクタ.
        /// </summary>
        public CommMarshalObjectServer()
        {
            //コールバックチャネルを取得
            this.eventProxy = OperationContext.Current?.GetCallbackChannel<ICommMarshalEventProxy>();

            // Every session subscribes to the shared Comm, so one Comm event fans out to each
            // connected client's callback. eventProxy is null when there is no operation context,
            // and forwarding then does nothing.
            Comm.InterprocessValueChanged += this.OnInterprocessValueChanged;
            Comm.Processed += this.OnProcessed;
            Comm.EventRaised += this.OnEventRaised;
        }

        /// <summary>
        /// Disposeの実装.
        /// </summary>
        public void Dispose()
        {
            // Comm's events hold references to this instance, so without these removals Comm would
            // keep calling into a finished session.
            Comm.InterprocessValueChanged -= this.OnInterprocessValueChanged;
            Comm.Processed -= OnProcessed;
            Comm.EventRaised -= OnEventRaised;
        }

        /// <summary>
        /// VisionApiClientが利用するための呼び出しを、警告無く呼び出す.
        /// </summary>
        /// <remarks>
        /// エラー発生箇所が呼び出し側のスレッドになる為、戻り値が不要な呼び出しのみ可能.
        /// </remarks>
        /// <param name="act">実行する処理.</param>
        private void CallVisionEngineClient(Action act)
        {
            // The work is skipped only while the host is Faulted. Any other state, Closed
            // included, still runs it.
            try
            {
                if (ServiceHost.State != CommunicationState.Faulted)
                {
                    act.Invoke();
                }
            }
            catch (CommunicationObjectAbortedException e)
            {
                // ここで例外を捕捉するのはエラー表示のみに留める
                LoggerWrapper.NotifyLoggerFatal?.Invoke(this, new NotifyLoggerArgs(e));
                // Aborted and faulted channel errors are logged twice, once for the exception and
                // once for its inner exception. Other exceptions are logged once. No exception
                // propagates, so a void call's caller cannot tell failure from success.
                LoggerWrapper.NotifyLoggerFatal?.Invoke(this, new NotifyLoggerArgs(e.InnerException));
            }
            catch (CommunicationObjectFaultedException e)
            {
                // ここで例外を捕捉するのはエラー表示のみに留める
                LoggerWrapper.NotifyLoggerFatal?.Invoke(this, new NotifyLoggerArgs(e));
                LoggerWrapper.NotifyLoggerFatal?.Invoke(this, new NotifyLoggerArgs(e.InnerException));
            }
            catch (Exception e)
            {
                // ここで例外を捕捉するのはエラー表示のみに留める
                LoggerWrapper.NotifyLoggerFatal?.Invoke(this, new NotifyLoggerArgs(e));
            }
        }

        /// <summary>
        /// VisionApiClientが利用するための呼び出しを、警告無く呼び出す.
        /// </summary>
        /// <typeparam name="T">戻り値の型.</typeparam>
        /// <param name="act">実行する処理.</param>
        /// <param name="result">戻り値初期値.</param>
        /// <returns>実行処理の戻り値.</returns>
        private T CallVisionEngineClient<T>(Func<T> act, T result = default(T))
        {
            // The result parameter doubles as the fallback: it is returned untouched when the host
            // is faulted or the work throws. For example, GetClientProcessCount passes -1, so a
            // failed call reads -1 instead of a real count of 0.
            try
            {
                if (ServiceHost.State != CommunicationState.Faulted)
                {
                    result = act.Invoke();
                }
            }
            catch (CommunicationObjectAbortedException e)
            {
                // ここで例外を捕捉するのはエラー表示のみに留める
                LoggerWrapper.NotifyLoggerFatal?.Invoke(this, new NotifyLoggerArgs(e));
                LoggerWrapper.NotifyLoggerFatal?.Invoke(this, new NotifyLoggerArgs(e.InnerException));
            }
            catch (CommunicationObjectFaultedException e)
            {
                // ここで例外を捕捉するのはエラー表示のみに留める
                LoggerWrapper.NotifyLoggerFatal?.Invoke(this, new NotifyLoggerArgs(e));
                LoggerWrapper.NotifyLoggerFatal?.Invoke(this, new NotifyLoggerArgs(e.InnerException));
            }
            catch (Exception e)
            {
                // ここで例外を捕捉するのはエラー表示のみに留める
                LoggerWrapper.NotifyLoggerFatal?.Invoke(this, new NotifyLoggerArgs(e));
            }

            return result;
        }

        /// <summary>
        /// クライアントプロセスIDを設定する.
        /// </summary>
        /// <param name="processId">設定するクライアントプロセスID.</param>
        public void SetClientProcessId(int processId)
        {
            // Because this is the Action overload, the client gets no indication of whether the
            // update ran.
            this.CallVisionEngineClient(() =>
            {
                Comm.SetClientProcessId(processId);
            });
        }

        /// <summary>
        /// クライアントプロセスIDを通信を確立しているVisionApiClientのプロセスIDのリストに追加する.
        /// </summary>
        /// <param name="processId">設定するクライアントプロセスID.</param>
        public void AddClientProcessId(int processId)
        {
            this.CallVisionEngineClient(() =>
            {
                Comm.AddClientProcessId(processId);
            });
        }

        /// <summary>
        /// クライアントプロセスIDを通信を確立しているVisionApiClientのプロセスIDのリストから削除する.
        /// </summary>
        /// <param name="processId">設定するクライアントプロセスID.</param>
        public void RemoveClientProcessId(int processId)
        {
            this.CallVisionEngineClient(() =>
            {
                Comm.RemoveClientProcessId(processId);
            });
        }

        /// <summary>
        /// 通信を確立しているVisionApiClientのプロセスIDのリストを取得する.
        /// </summary>
        /// <returns>クライアントプロセスID配列.</returns>
        public int[] GetClientProcessIds()
        {
            // The fallback is null, so a client may receive null rather than an empty array.
            return this.CallVisionEngineClient(
                () => Comm.GetClientProcessIds(),
                null);
        }

        /// <summary>
        /// 通信を確立しているVisionApiClientのプロセスIDの数を取得する.
        /// </summary>
        /// <returns>クライアントプロセスIDの数.</returns>
        public int GetClientProcessCount()
        {
            return this.CallVisionEngineClient(
                () => Comm.GetClientProcessCount(),
                 -1);
        }

        /// <summary>
        /// プロセス間共有値のコレクションを更新する.
        /// </summary>
        /// <param name="path">プロセス間共有値のパス.</param>
        /// <param name="value">更新する値.</param>
        public void SetInterprocessValue(string path, object value)
        {
            // Comm raises InterprocessValueChanged inside this call, so the change is dispatched
            // to every session's callback, including the caller's, during the call.
            this.CallVisionEngineClient(() =>
            {
                Comm.SetInterprocessValue(path, value);
            });
        }

        /// <summary>
        /// プロセス間共有値のコレクションから一致する所属の値を取得する.
        /// </summary>
        /// <param name="path">プロセス間共有値のパス.</param>
        /// <returns>取得した値、ない場合はnull.</returns>
        public object GetInterprocessValue(string path)
        {
            // Null here means a missing path, a stored null, or a failed call.
            return this.CallVisionEngineClient(
                () => Comm.GetInterprocessValue(path),
                null);
        }

        /// <summary>
        /// プロセス間共有値のコレクションから値の一覧を取得する.
        /// </summary>
        /// <returns>取得した値の配列、コレクションを空にしている場合は長さ0の配列.</returns>
        public KeyValuePair<string, object>[] GetInterprocessValues()
        {
            return this.CallVisionEngineClient(
                () => Comm.GetInterprocessValues(),
                null);
        }

        /// <summary>
        /// VessionEngineの接続先サーバー名を取得する.
        /// </summary>
        /// <returns>接続先のサーバー名一覧.</returns>
        public string[] GetConnectedServers()
        {
            return this.CallVisionEngineClient(
                () => Comm.GetConnectedServers(),
                null);
        }

        /// <summary>
        /// VessionEngineの接続結果を取得する.
        /// </summary>
        /// <returns>接続結果一覧.</returns>
        public int[] GetConnectedResults()
        {
            return this.CallVisionEngineClient(
                () => Comm.GetConnectedResults(),
                null);
        }

        /// <summary>
        /// 処理要求.
        /// </summary>
        /// <param name="request">要求内容.</param>
        /// <param name="response">戻りの応答内容(これは通信完了後の戻りで受け取る値ではない).</param>
        /// <returns>エラーコード: 詳しくはContentsCommon.DLLの戻り値を参照する.</returns>
        public int Process(CommRequestObject request, out CommResponseObject response)
        {
            // response is set before the try, so the out parameter is assigned on every path,
            // including failures. Process cannot use CallVisionEngineClient, because a lambda
            // cannot capture an out parameter.
            response = null;
            try
            {
                if (ServiceHost.State != CommunicationState.Faulted)
                {
                    // Comm.Process raises EventRaised and Processed during the call, and they are
                    // pushed to every session's callback, not only to the caller's.
                    return Comm.Process(
                      request,
                      out response);
                }
            }
            catch (CommunicationObjectAbortedException e)
            {
                // ここで例外を捕捉するのはエラー表示のみに留める
                LoggerWrapper.NotifyLoggerFatal?.Invoke(this, new NotifyLoggerArgs(e));
                LoggerWrapper.NotifyLoggerFatal?.Invoke(this, new NotifyLoggerArgs(e.InnerException));
            }
            catch (CommunicationObjectFaultedException e)
            {
                // ここで例外を捕捉するのはエラー表示のみに留める
                LoggerWrapper.NotifyLoggerFatal?.Invoke(this, new NotifyLoggerArgs(e));
                LoggerWrapper.NotifyLoggerFatal?.Invoke(this, new NotifyLoggerArgs(e.InnerException));
            }
            catch (Exception e)
            {
                // ここで例外を捕捉するのはエラー表示のみに留める
                LoggerWrapper.NotifyLoggerFatal?.Invoke(this, new NotifyLoggerArgs(e));
            }

            // Reached when the host is faulted or an exception was caught. -1 is the failure code,
            // and response is still null.
            return -1;
        }

        /// <summary>
        /// 要求準備.
        /// </summary>
        /// <param name="param">接続パラメータ.</param>
        /// <returns>エラーコード: 詳しくはContentsCommon.DLLの戻り値を参照する.</returns>
        public int Connect(ConnectParam param)
        {
            // The fallback is -1 when the host is faulted or the call fails.
            return this.CallVisionEngineClient(
                () => Comm.Connect(param),
                -1);
        }

        /// <summary>
        /// VisionEngineのサーバーに対し、IPアドレスを含む接続ファイルを使用して接続する.
        /// </summary>
        /// <param name="param">接続パラメータ.</param>
        /// <returns>接続結果情報.</returns>
        public ConnectResult ConnectAuth(ConnectParam param)
        {
            // ConnectAuth falls back to null, so clients must check the result before reading it.
            return this.CallVisionEngineClient(
                () => Comm.ConnectAuth(param),
                null);
        }

        /// <summary>
        ///  要求解放.
        /// </summary>
        /// <param name="param">接続パラメータ.</param>
        /// <returns>エラーコード: 詳しくはContentsCommon.DLLの戻り値を参照する.</returns>
        public int Disconnect(ConnectParam param)
        {
            // Disconnect, SubscribeToEvent and UnsubscribeToEvent share Connect's -1 fallback.
            return this.CallVisionEngineClient(
                () => Comm.Disconnect(param),
                -1);
        }

        /// <summary>
        /// VisionEngineのサーバーのイベントを購読する.
        /// </summary>
        /// <param name="targetEvent">購読するイベント.</param>
        /// <returns>エラーコード: 詳しくはContentsCommon.DLLの戻り値を参照する.</returns>
        public int SubscribeToEvent(EventSubscribeCondObject targetEvent)
        {
            return this.CallVisionEngineClient(
                () => Comm.SubscribeToEvent(targetEvent),
                -1);
        }

        /// <summary>
        /// VisionEngineのサーバーのイベント購読を解除する.
        /// </summary>
        /// <param name="targetEvent">購読を解除するイベント.</param>
        /// <returns>エラーコード: 詳しくはContentsCommon.DLLの戻り値を参照する.</returns>
        public int UnsubscribeToEvent(EventSubscribeCondObject targetEvent)
        {
            return this.CallVisionEngineClient(
                () => Comm.UnsubscribeToEvent(targetEvent),
                -1);
        }

        /// <summary>
        /// プロセス間値が変更された時に呼出される.
        /// </summary>
        /// <param name="sender">発行元.</param>
        /// <param name="e">イベント情報.</param>
        private void OnInterprocessValueChanged(object sender, CommInterprocessValueChangedEventArgs e)
        {
            // VisionApiClientのイベントハンドラを呼出.
            this.CallVisionEngineClient(() => this.eventProxy?.OnInterprocessValueChanged(e));
        }

        /// <summary>
        /// 処理要求が処理された時に呼び出される.
        /// </summary>
        /// <param name="sender">発行元.</param>
        /// <param name="e">イベント情報.</param>
        private void OnProcessed(object sender, CommProcessEventArgs e)
        {
            // VisionApiClientのイベントハンドラを呼出.
            this.CallVisionEngineClient(() => this.eventProxy?.OnProcessed(e));
        }

        /// <summary>
        /// イベント登録が通知された時に呼び出される.
        /// </summary>
        /// <param name="sender">発行元.</param>
        /// <param name="e">イベント情報.</param>
        private void OnEventRaised(object sender, CommEventArgs e)
        {
            // VisionApiClientのイベントハンドラを呼出.
            this.CallVisionEngineClient(() => this.eventProxy?.OnEventRaised(e));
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
            // Built locally without consulting Comm, so the client always receives a freshly
            // constructed object.
            information = new VisionDebugInformation();
        }

        // VesionEngineが保持しているPIF通信に必要な情報を取得する
        public void GetFirmwareVersionInformation(out VisionDebugInformation information)
        {
            information = new VisionDebugInformation();
        }
    }
}
