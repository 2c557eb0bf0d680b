/*
 * Builds requests for a vision device, sends them over an IConnection through the DomainBase
 * helpers CreateRequest, Process, Subscribe and Unsubscribe, and turns the JSON replies into plain
 * values. Each request goes to either the VisionApi or the VisionServer service, chosen by
 * CreateApiServiceRequest or CreateServerServiceRequest. Most public methods follow the same
 * sequence: build a request, set a JSON body, call Process, then read fields from the reply. When
 * the status is not Success or the body is empty, they fall back to null, -1, false or an empty
 * collection. Image bytes do not arrive in the JSON body; they are read from a named memory-mapped
 * file whose name and size the response carries. Edit-monitoring and operation-mode events are
 * fanned out to per-instance lists of string callbacks, while the other events pass the caller's
 * delegate straight to the base.
 */
using System;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using Keyence.VSSdk.Comm.Connection;
using Keyence.VSSdk.Comm.Connection.Data;
using Keyence.VSSdk.Comm.Data;
using Keyence.VSSdk.Comm.Handler;
using Keyence.VSSdk.Comm.Uri;
using Newtonsoft.Json.Linq;
using VisionApiDotNet;

namespace Keyence.VSSdk.Comm.Domain
{
    /// <summary>
    /// Vision Domain Specification Class
    /// </summary>
    internal class VisionDomain : DomainBase
    {
        /// <summary>
        /// Maximum number of values fetched per API request. Larger requests
        /// are split into chunks of this size.
        /// </summary>
        private const int GetValuesChunkSize = 100;

        /// <summary>
        /// The Subscriber List of EditMonitoring
        /// </summary>
        private List<Action<string>> EditMonitoringEventSubscriberList = new();

        /// <summary>
        /// The Subscriber List of OperationModeChanged
        /// </summary>
        private List<Action<string>> OperationModeChangedEventSubscriberList = new();

        #region constructor
        /// <summary>
        /// Domain Class Constructor
        /// </summary>
        /// <param name="connection"> Connection object </param>
        internal VisionDomain(IConnection connection, DomainIndex domainIndex) : base(connection, UriDomain.Vision(domainIndex))
        {

        }
        #endregion

        #region Vision API方式で呼ぶリクエストを作成する
        /// <summary>
        /// Vision API方式で呼ぶリクエストを作成する
        /// </summary>
        /// <param name="method"> Method </param>
        /// <param name="uriPath">Path </param>
        /// <returns>Request Object</returns>
        public CommRequestObject CreateApiServiceRequest(Method method, UriPath uriPath)
        {
            // Pairs the VisionApi service prefix with the caller's path;
            // CreateServerServiceRequest differs only in the service identifier it uses.
            UriFull uri = new UriFull(UriService.From(ServiceIdentifier.VisionApi), uriPath);
            return this.CreateRequest(method, uri);
        }
        #endregion

        #region Server方式で呼ぶリクエストを作成する
        /// <summary>
        /// Server API方式で呼ぶリクエストを作成する
        /// </summary>
        /// <param name="method"> Method </param>
        /// <param name="uriPath">Path </param>
        /// <returns>Request Object</returns>
        public CommRequestObject CreateServerServiceRequest(Method method, UriPath uriPath)
        {
            // Same construction as CreateApiServiceRequest, but under the VisionServer service;
            // the event subscriptions further down build their own UriFull values instead of using
            // these helpers.
            UriFull uri = new UriFull(UriService.From(ServiceIdentifier.VisionServer), uriPath);
            return this.CreateRequest(method, uri);
        }
        #endregion

        #region 画像を取得するリクエストを作成する
        /// <summary>
        /// 画像を取得するリクエストを作成する
        /// </summary>
        /// <returns>Request Object</returns>
        public CommRequestObject CreateGetImageRequest()
        {
            // Targets the server-side image path, unlike GetImageAsBitmap, which uses the API
            // service path of the same name.
            UriPath uriPath = new UriPath("image");
            var request = this.CreateServerServiceRequest(Method.GET, uriPath);

            // 画像を返却する場合はstreamを利用できるようにしておく必要有
            request.useStream = true;

            return request;
        }
        #endregion

        #region Sets lock-and-hold for the latest result.
        /// <summary>
        /// Sets lock-and-hold for the latest result.
        /// </summary>
        /// <param name="requests">Pairs of history target and prior revision.</param>
        /// <returns>Request Object</returns>
        public CommRequestObject CreateLockResultsRequest(List<LockResultRequest> requests)
        {
			UriPath uriPath = new UriPath("lock_results");
            var request = this.CreateServerServiceRequest(Method.POST, uriPath);

            // Build a JArray of result locking parameters.
			JArray jArray = new JArray();
			// One target object per LockResultRequest, in list order, because LockResults maps the
			// reply entries back to requests by index; an empty list sends an empty targets array.
			foreach (var req in requests)
			{
				// Every target is sent enabled with history_revision -1; only history_target and
				// history_prior vary per request.
				JObject jObject = new JObject
				{
					["enabled"] = true,
					["history_target"] = req.HistoryTarget,
					["history_prior"] = req.HistoryPrior,
					["history_revision"] = -1
				};
				jArray.Add(jObject);
			}

			// The wrapper names its schema type and sends an empty client string and forWeb false
			// on every call.
			JObject json = new JObject
			{
				["schemaType"] = "VisionServerResultLockParamImpl",
				["targets"] = jArray,
				["client"] = "",
				["forWeb"] = false
			};
			request.Body.JSON = json.ToString();

			return request;
        }
        #endregion

		#region Releases lock-and-hold for all results.
		/// <summary>
		/// Releases lock-and-hold for all results.
		/// </summary>
		/// <returns>Request Object</returns>
		public CommRequestObject CreateUnlockResultsRequest()
		{
			// No body is set, so no individual targets are named in the unlock request.
			UriPath uriPath = new UriPath("unlock_results");
			return this.CreateServerServiceRequest(Method.POST, uriPath);
		}
		#endregion

		/// <summary>
		/// Sends the lock request and returns a map from each request to the revision the device
		/// reports; requests with no matching reply entry are absent, so callers check for a key
		/// rather than assume one entry per request.
		/// </summary>
		public Dictionary<LockResultRequest, ResultRevision> LockResults(List<LockResultRequest> requests)
		{
			// Call API
			var request = this.CreateLockResultsRequest(requests);

			// Process assigns the out argument, so this initial object is never read.
			CommResponseObject response = new CommResponseObject();
			var status = this.Process(request, out response);

			Dictionary<LockResultRequest, ResultRevision> results = new Dictionary<LockResultRequest, ResultRevision>();
			// A failed call or an empty body returns the empty dictionary instead of throwing, so
			// an empty result does not separate a transport failure from a reply with no results.
			if (status != CommStatus.Success || string.IsNullOrEmpty(response.Body?.JSON))
			{
				return results;
			}

			// Parse
			JObject jsonObject = JObject.Parse(response.Body.JSON);
			// A missing or non-array results field also returns the empty map; the pattern match
			// gives resultArray its type.
			if (jsonObject["results"] is not JArray resultArray)
			{
				return results;
			}

			// Bounded by both counts: with 3 requests and 2 reply entries, only the first two
			// requests get entries, and reply entries beyond the request count are ignored.
			for (int i = 0; i < requests.Count && i < resultArray.Count; i++)
			{
				// Non-object entries are skipped but still use up their index, which keeps later
				// replies aligned with their requests.
				if (resultArray[i] is JObject result)
				{
					// Missing fields fall back to lockedRevision -1, originalRevision 0 and
					// isCompleted false.
					long lockedRevision = result["lockedRevision"]?.Value<long>() ?? -1;
					long originalRevision = result["originalRevision"]?.Value<long>() ?? 0;
					bool isCompleted = result["isCompleted"]?.Value<bool>() ?? false;

					// A request that equals an earlier one under the dictionary's key equality
					// overwrites that earlier entry, so the last matching reply wins.
					results[requests[i]] = new ResultRevision(lockedRevision, originalRevision, isCompleted);
				}
			}

			return results;
		}

		/// <summary>
		/// The status and response from Process are discarded, so the caller gets no indication of
		/// whether the unlock went through.
		/// </summary>
		public void UnlockResults()
		{
			// Call API
			var request = this.CreateUnlockResultsRequest();

			CommResponseObject response = new CommResponseObject();
			this.Process(request, out response);
		}

        #region Subscribeするリソースを指定してReset Eventを購読する
        /// <summary>
        /// Subscribeするリソースを指定してReset Eventを購読する
        /// </summary>
        /// <param name="callback">通知された時に行えたい処理</param>
        public void SubscribeResetEvent(Action<object, EventData> callback)
        {
            // Reset notifications come from the VisionServer service under the reset path; the
            // caller's delegate goes to the base directly, with no local subscriber list.
            UriService uriService = UriService.From(ServiceIdentifier.VisionServer);
            UriPath uriPath = new UriPath("reset");
            UriFull uriFull = new UriFull(uriService, uriPath);
            this.Subscribe(uriFull, callback);
        }
        #endregion

        #region 購読しているイベントの解除を行います
        /// <summary>
        /// 購読しているイベントの解除を行います
        /// </summary>
        /// <param name="callback">登録解除先のコールバック</param>
        public void UnsubscribeResetEvent(Action<object, EventData> callback)
        {
            // Only the delegate is passed, with no URI, so the caller must keep the delegate it
            // subscribed with in order to remove it.
            this.Unsubscribe(callback);
        }
        #endregion

        #region Subscribeするリソースを指定して、Setting Load Finishedを購読する
        /// <summary>
        /// Subscribeするリソースを指定して、Setting Load Finishedを購読する
        /// </summary>
        /// <param name="callback">通知された時に行えたい処理</param>
        public void SubscribeSettingLoadFinishedEvent(Action<object, EventData> callback)
        {
            // Setting-load-finished notifications also use the VisionServer service, and, as with
            // reset, the callback goes straight to the base.
            UriService uriService = UriService.From(ServiceIdentifier.VisionServer);
            UriPath uriPath = new UriPath("setting_load_finished");
            UriFull uriFull = new UriFull(uriService, uriPath);
            this.Subscribe(uriFull, callback);
        }
        #endregion

        #region 購読しているイベントの解除を行います
        /// <summary>
        /// 購読しているイベントの解除を行います
        /// </summary>
        /// <param name="callback">登録解除先のコールバック</param>
        public void UnsubscribeSettingLoadFinishedEvent(Action<object, EventData> callback)
        {
            this.Unsubscribe(callback);
        }
        #endregion

        #region Subscribeするリソースを指定して、Trasaction completeを購読する
        /// <summary>
        /// Subscribeするリソースを指定して、Trasaction completeを購読する
        /// </summary>
        /// <param name="callback">通知された時に行えたい処理</param>
        public void SubscribeInspTransactionCompleteEvent(Action<object, EventData> callback)
        {
            // This is the one subscription here that uses the Inspection service rather than
            // VisionServer.
            UriService uriService = UriService.From(ServiceIdentifier.Inspection);
            UriPath uriPath = new UriPath("transaction_finished");
            UriFull uriFull = new UriFull(uriService, uriPath);
            this.Subscribe(uriFull, callback);
        }
        #endregion

        #region 購読しているイベントの解除を行います
        /// <summary>
        /// 購読しているイベントの解除を行います
        /// </summary>
        /// <param name="callback">登録解除先のコールバック</param>
        public void UnsubscribeInspTransactionCompleteEvent(Action<object, EventData> callback)
        {
            this.Unsubscribe(callback);
        }
        #endregion

        #region Edit_Monitoring イベントを監視します
        /// <summary>
        /// Edit_Monitoring イベントを監視します
        /// </summary>
        /// <param name="callback">監視イベント</param>
        public void SubscribeEditMonitoringEvent(Action<string> callback)
        {
            // Edit monitoring uses a fan-out: callers' Action<string> delegates are kept in
            // EditMonitoringEventSubscriberList, and the base only sees the private
            // OnEditMonitoring handler.
            UriService uriService = UriService.From(ServiceIdentifier.VisionServer);
            UriPath uriPath = new UriPath("event/edit/monitoring");
            UriFull uriFull = new UriFull(uriService, uriPath);

            // Appended without a duplicate check, so a delegate subscribed twice fires twice per
            // event and needs two unsubscribes before it stops.
            EditMonitoringEventSubscriberList.Add(callback);
            // The same private handler is passed to Subscribe on every call, not only on the first
            // subscription.
            this.Subscribe(uriFull, OnEditMonitoring);
        }
        #endregion

        #region 購読しているイベントの解除を行います
        /// <summary>
        /// 購読しているイベントの解除を行います
        /// </summary>
        /// <param name="callback">登録解除先のコールバック</param>
        public void UnsubscribeEditMonitoringEvent(Action<string> callback)
        {
            // List.Remove drops only the first matching delegate and does nothing if the delegate
            // is not in the list.
            EditMonitoringEventSubscriberList.Remove(callback);

            // The base handler is detached only once no subscribers remain, so the remaining
            // subscribers keep receiving events.
            if (EditMonitoringEventSubscriberList.Count == 0)
            {
                // The method group creates a new delegate, but it targets the same method and
                // instance, which is what delegate equality compares.
                this.Unsubscribe(OnEditMonitoring);
            }
        }
        #endregion

        #region 編集モードでモニターをしている時に、監視イベントを受け取る
        /// <summary>
        /// 編集モードでモニターをしている時に、監視イベントを受け取る
        /// </summary>
        /// <param name="sender">送り主</param>
        /// <param name="e">監視イベント</param>
        private void OnEditMonitoring(object sender, EventData e)
        {
            // Each subscriber receives the raw event body string, in subscription order; an
            // exception thrown by one subscriber ends the ForEach, so later subscribers do not see
            // that event.
            EditMonitoringEventSubscriberList.ForEach(s => s.Invoke(e.Body));
        }
        #endregion

        #region Operation Mode Changed イベントを監視します
        /// <summary>
        /// Operation Mode Changed イベントを監視します
        /// </summary>
        /// <param name="callback">イベントを受け取ると始動するコールバック</param>
        public void SubscribeOperationModeChangedEvent(Action<string> callback)
        {
            // Operation-mode-changed events use the same fan-out pattern as edit monitoring, with
            // their own subscriber list and private handler.
            UriService uriService = UriService.From(ServiceIdentifier.VisionServer);
            UriPath uriPath = new UriPath("operation_mode_changed");
            UriFull uriFull = new UriFull(uriService, uriPath);

            // Appended without a duplicate check, as for edit monitoring.
            OperationModeChangedEventSubscriberList.Add(callback);
            this.Subscribe(uriFull, OnOperationModeChanged);
        }
        #endregion

        #region 購読しているイベントの解除を行います
        /// <summary>
        /// 購読しているイベントの解除を行います
        /// </summary>
        /// <param name="callback">登録解除先のコールバック</param>
        public void UnsubscribeOperationModeChangedEvent(Action<string> callback)
        {
            OperationModeChangedEventSubscriberList.Remove(callback);

            // The shared handler is detached only when the last subscriber leaves.
            if (OperationModeChangedEventSubscriberList.Count == 0)
            {
                this.Unsubscribe(OnOperationModeChanged);
            }
        }
        #endregion

        #region 動作モードが変更された通知を受信します
        /// <summary>
        /// 動作モードが変更された通知を受信します
        /// </summary>
        /// <param name="sender">送り主</param>
        /// <param name="e">通知</param>
        private void OnOperationModeChanged(object sender, EventData e)
        {
            // Passes e.Body unchanged to each subscriber, in list order.
            OperationModeChangedEventSubscriberList.ForEach(s => s.Invoke(e.Body));
        }
        #endregion

        #region Simulate_モードで画像保存時のパスを指定する
        /// <summary>
        /// Simulate_モードで画像保存時のパスを指定する
        /// </summary>
        /// <param name="imagesPath"></param>
        public void SetSimulationImages(String imagesPath)
        {
            // Sends the server the image path to load for simulation; because the path goes into a
            // JObject, the serialiser escapes any quotes and backslashes in it.
            var uriPath = new UriPath("load_image");
            var request = this.CreateServerServiceRequest(Method.POST, uriPath);

            JObject json = new JObject
            {
                ["schemaType"] = "VisionServerLoadSimulation",
                ["path"] = imagesPath
            };
            request.Body.JSON = json.ToString();

            CommResponseObject response = new CommResponseObject();
            // The result of Process is discarded, so this method gives no sign of success or
            // failure.
            this.Process(request, out response);
        }
        #endregion

        #region Step_Executeを1ショットで実行する
        /// <summary>
        /// Step_Executeを1ショットで実行する
        /// </summary>
        /// <returns>実行結果</returns>
        public (CommResponseCode, bool, String) StepExecute(int nextTaskId = 0, int nextThreadId = 0)
        {
            // StepExecute and StepNext share the step_execute path and the POST method and are
            // told apart only by isQueueTask (true here, false in StepNext); StepExecuteAbort uses
            // DELETE on the same path.
            var uriPath = new UriPath("step_execute");
            var request = this.CreateServerServiceRequest(Method.POST, uriPath);

            // Both the task id and the thread id default to 0.
            JObject json = new JObject
            {
                ["isQueueTask"] = true,
                ["nextTaskId"] = nextTaskId,
                ["nextThreadId"] = nextThreadId
            };
            request.Body.JSON = json.ToString();

            CommResponseObject response = new CommResponseObject();
            this.Process(request, out response);

            // The response code is read from the header even when Process failed; a missing
            // response or header becomes -1 before the int cast to CommResponseCode.
            CommResponseCode resultCode = (CommResponseCode)(int)(response?.Header?.ResponseStatus ?? -1L);
            // Unlike StepNext, this method does not check the CommStatus from Process; only an
            // empty body leads to the (code, false, null) result.
            if (string.IsNullOrEmpty(response?.Body?.JSON))
            {
                return (resultCode, false, null);
            }

            JObject resultJson = JObject.Parse(response.Body.JSON);
            // A missing allDone reads as false, and a missing status reads as null.
            bool allDone = resultJson["allDone"]?.Value<bool>() ?? false;
            String status = resultJson["status"]?.Value<String>();

            return (resultCode, allDone, status);
        }
        #endregion

        #region StepExecuteを1回進める
        /// <summary>
        /// StepExecuteを1回進める
        /// </summary>
        /// <returns>実行結果</returns>
        public (CommResponseCode, bool) StepNext(int nextTaskId = 0)
        {
            // A single step sends isQueueTask false and only nextTaskId, with no thread id.
            var uriPath = new UriPath("step_execute");
            var request = this.CreateServerServiceRequest(Method.POST, uriPath);

            JObject json = new JObject
            {
                ["isQueueTask"] = false,
                ["nextTaskId"] = nextTaskId,
            };
            request.Body.JSON = json.ToString();

            CommResponseObject response = new CommResponseObject();
            var resultStatus = this.Process(request, out response);

            CommResponseCode resultCode = (CommResponseCode)(int)(response?.Header?.ResponseStatus ?? -1L);
            // Here a non-Success status also returns allDone false straight away, even if a body
            // came back.
            if (resultStatus != CommStatus.Success || string.IsNullOrEmpty(response.Body?.JSON))
            {
                return (resultCode, false);
            }

            JObject resultJson = JObject.Parse(response.Body.JSON);
            bool allDone = resultJson["allDone"]?.Value<bool>() ?? false;

            return (resultCode, allDone);
        }
        #endregion

        #region StepExecuteを強制終了する
        /// <summary>
        /// StepExecuteを強制終了する
        /// </summary>
        public void StepExecuteAbort()
        {
            // DELETE on step_execute stops stepping; no result is returned to the caller.
            var uriPath = new UriPath("step_execute");
            var request = this.CreateServerServiceRequest(Method.DELETE, uriPath);

            CommResponseObject response = new CommResponseObject();
            this.Process(request, out response);
        }
        #endregion

        #region トリガを実行する
        /// <summary>
        /// トリガを実行する
        /// </summary>
        /// <returns>実行結果</returns>
        public bool RequestTrigger(String targetId = null)
        {
            // Triggers go to the VisionApi service, not to VisionServer.
            var uriPath = new UriPath("trigger");
            var request = this.CreateApiServiceRequest(Method.POST, uriPath);

            JArray jArray = new JArray();
            // With a null targetId the targets array stays empty; with an id it holds exactly one
            // target object.
            if (targetId != null)
            {
                JObject tId = new JObject
                {
                    ["target"] = targetId,
                };
                jArray.Add(tId);
            }

            // The source is always sent as Software.
            JObject json = new JObject
            {
                ["schemaType"] = "TriggerApiRequest",
                ["targets"] = jArray,
                ["source"] = "Software",
            };
            request.Body.JSON = json.ToString();

            CommResponseObject response = new CommResponseObject();
            // A failed call or an empty body returns false without any parsing.
            if (this.Process(request, out response) != CommStatus.Success || string.IsNullOrEmpty(response.Body?.JSON))
            {
                return false;
            }

            JObject responseJson = JObject.Parse(response.Body.JSON);
            // The as cast gives null when results is missing or is not an array, and that case is
            // treated as no success.
            JArray resultArray = responseJson["results"] as JArray;
            if (resultArray == null)
            {
                return false;
            }

            // Returns true as soon as any entry reports success: results [false, true] gives true,
            // and an empty array gives false.
            foreach (JToken item in resultArray)
            {
                // Compares the token's string form case-insensitively, so a JSON boolean (whose
                // ToString() is "True") and the string "true" both match.
                if (string.Equals(item["success"]?.ToString(), "true", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
        #endregion

        #region 指定した画像を返却する
        /// <summary>
        /// 指定した画像を返却する
        /// </summary>
        /// <param name="mnemonic"> Mnemonic </param>
        /// <returns>Command result, Command response code, image data (Bitmap) when Command result is Success</returns>
        public (CommStatus, CommResponseCode, byte[]) GetImageAsBitmap(string mnemonic, long revisionNumber, string resolution = "RATIO_1_1")
        {
            // Reads from the VisionApi image path; the body names the mnemonic, the revision and
            // the resolution, which defaults to RATIO_1_1.
            var uriPath = new UriPath("image");
            var request = this.CreateApiServiceRequest(Method.GET, uriPath);

            // Get RAW Image
            request.Body.JSON = "" +
                "{" +
                "  \"schemaType\": \"VisionGetImage\"," +
                "  \"path\": \"" + mnemonic + "\"," +
                $"  \"revisionNumber\": {revisionNumber}," +
                "  \"resolution\": \"" + resolution + "\"" +
                "}";

            CommResponseObject response = new CommResponseObject();
            var resultStatus = this.Process(request, out response);
            // The response code is computed before the status check so that every return path can
            // carry it.
            CommResponseCode resultResponseCode = (CommResponseCode)(int)(response?.Header?.ResponseStatus ?? -1L);
            // On failure, the CommStatus from Process itself is passed back with no data.
            if (resultStatus != CommStatus.Success)
            {
                return (resultStatus, resultResponseCode, null);
            }

            // If image data is null, return fail.
            if (response.Body.SharedMemorySize == 0)
            {
                // A shared-memory size of zero is reported as Fail, even though Process succeeded.
                return (CommStatus.Fail, resultResponseCode, null);
            }

            // Read image data with memory map
            using var mm = MemoryMappedFile.OpenExisting(response.Body.SharedMemoryFileName);
            // The image bytes sit in the memory-mapped file the response names, not in the JSON
            // body; the using declarations close the view and the map when the method returns.
            using var ms = mm.CreateViewStream();
            // The buffer length is the size the response reports, not the capacity of the mapping.
            byte[] buffer = new byte[response.Body.SharedMemorySize];
            // Reads from offset 0 of the view into the start of the buffer.
            ms.Read(buffer, 0, response.Body.SharedMemorySize);

            return (CommStatus.Success, resultResponseCode, buffer);
        }
        #endregion

        #region 値を設定する
        /// <summary>
        /// 値を設定する
        /// </summary>
        /// <param name="mnemonic"> Mnemonic </param>
        /// <param name="value">設定したい値</param>
        /// <returns>Command response code,設定した値</returns>
        public (CommResponseCode, String) SetValue(string mnemonic, string value)
        {
            // Writes a value with PATCH on the VisionApi value path; the path and the value are
            // both sent as JSON strings.
            var uriPath = new UriPath("value");
            var request = this.CreateApiServiceRequest(Method.PATCH, uriPath);

            JObject json = new JObject
            {
                ["schemaType"] = "AppVisionSchemaMnemonicValue",
                ["path"] = mnemonic,
                ["value"] = value
            };
            request.Body.JSON = json.ToString();

            CommResponseObject response = new CommResponseObject();
            // The CommStatus from Process is ignored here; the outcome is judged from the header
            // code and the body.
            this.Process(request, out response);
            CommResponseCode resultCode = (CommResponseCode)(int)(response?.Header?.ResponseStatus ?? -1L);
            // An empty body returns the code with a null value.
            if (string.IsNullOrEmpty(response?.Body?.JSON))
            {
                return (resultCode, null);
            }

            JObject resultJson = JObject.Parse(response.Body.JSON);
            // If response is error,retun null
            if (resultJson == null)
            {
                return (resultCode, null);
            }
            else
            {
                // Returns the result field as a string, or null when the field is absent.
                return (resultCode, resultJson["result"]?.Value<String>());
            }
        }
        #endregion

        #region  post_Action
        /// <summary>
        ///post_Action
        /// </summary>
        public string PostAction(string json)
        {
            // Posts the caller's JSON to the action path exactly as given; no schema is added and
            // no validation is done here.
            var uriPath = new UriPath("action");
            var request = this.CreateApiServiceRequest(Method.POST, uriPath);

            request.Body.JSON = json;

            CommResponseObject response = new CommResponseObject();
            // A non-Success status, an empty body and a missing result field all map to null, so a
            // null return alone does not say which step failed.
            if (this.Process(request, out response) != CommStatus.Success)
            {
                return null;
            }

            if (string.IsNullOrEmpty(response.Body?.JSON))
            {
                return null;
            }
            JObject resultJson = JObject.Parse(response.Body.JSON);
            if (resultJson == null)
            {
                return null;
            }

            var result = resultJson["result"];
            if (result == null)
                return null;

            // Value<String>() converts the result token to a string.
            return result.Value<String>();
        }
        #endregion

        #region mnemonicを指定して、対象の値を取得する
        /// <summary>
        /// mnemonicを指定して、対象の値を取得する
        /// </summary>
        /// <param name="mnemonic">Mnemonic</param>
        /// <returns>Command response code,状態,値</returns>
        public (CommResponseCode, int, string) GetValue(string mnemonic, long revisionNumber = -1)
        {
            // Reads one value with a GET that carries a JSON body naming the mnemonic and
            // revision; -1 is sent as the revision when the caller gives none.
            var uriPath = new UriPath("value");
            var request = this.CreateApiServiceRequest(Method.GET, uriPath);

            JObject json = new JObject
            {
                ["schemaType"] = "GetValueDefinition",
                ["path"] = mnemonic,
                ["revisionNumber"] = revisionNumber,
            };
            request.Body.JSON = json.ToString();

            CommResponseObject response = new CommResponseObject();
            var resultStatus = this.Process(request, out response);
            CommResponseCode resultResponseCode = (CommResponseCode)(int)(response?.Header?.ResponseStatus ?? -1L);
            // A failed call or an empty body gives status -1 and a null value, along with the
            // header code.
            if (resultStatus != CommStatus.Success || string.IsNullOrEmpty(response?.Body?.JSON))
            {
                return (resultResponseCode, -1, null);
            }

            JObject resultJson = JObject.Parse(response.Body.JSON);
            // A missing status also reads as -1, so -1 by itself does not mean the request failed.
            int status = resultJson?["status"]?.Value<int>() ?? -1;
            string value = resultJson?["value"]?.Value<string>();
            // On success the code is reported as Ok, whatever code the header carried.
            return (CommResponseCode.Ok, status, value);
        }
        #endregion

        /// <summary>
        /// Batch-fetches values for many mnemonics in as few API calls as
        /// possible.
        /// </summary>
        /// <param name="mnemonics">The mnemonics to read, in any order.</param>
        /// <param name="revisionNumber">Revision to read from, or -1 for the latest.</param>
        /// <returns>Command response code, plus a parallel list of (status, value) per mnemonic when the code is Ok.</returns>
        public (CommResponseCode, List<(int, string)>) GetValues(IReadOnlyList<string> mnemonics, long revisionNumber = -1)
        {
            // Null or empty input returns Ok with an empty list, and no request is made.
            if (mnemonics == null || mnemonics.Count == 0)
            {
                return (CommResponseCode.Ok, new List<(int, string)>());
            }

            // The capacity is preset to the input count, the number of entries expected when each
            // reply has one entry per path.
            var allResults = new List<(int, string)>(mnemonics.Count);

            // Splits the input into chunks of GetValuesChunkSize: for 250 mnemonics, start takes
            // 0, 100 and 200, giving counts of 100, 100 and 50 and three requests.
            for (int start = 0; start < mnemonics.Count; start += GetValuesChunkSize)
            {
                // Math.Min trims the last chunk to whatever remains.
                int count = Math.Min(GetValuesChunkSize, mnemonics.Count - start);

                var uriPath = new UriPath("values");
                // A new request object is built for each chunk.
                var request = this.CreateApiServiceRequest(Method.GET, uriPath);

                JArray paths = new JArray();
                for (int i = start; i < start + count; i++)
                {
                    // Paths are sent in input order, each as its own object.
                    paths.Add(new JObject { ["path"] = mnemonics[i] });
                }

                // All chunks use the same revisionNumber.
                JObject json = new JObject
                {
                    ["schemaType"] = "GetValues",
                    ["revisionNumber"] = revisionNumber,
                    ["paths"] = paths,
                };
                request.Body.JSON = json.ToString();

                CommResponseObject response = new CommResponseObject();
                var resultStatus = this.Process(request, out response);
                CommResponseCode resultResponseCode = (CommResponseCode)(int)(response?.Header?.ResponseStatus ?? -1L);
                // Any failing chunk ends the whole call with a null list, and results gathered
                // from earlier chunks are discarded.
                if (resultStatus != CommStatus.Success || string.IsNullOrEmpty(response?.Body?.JSON))
                {
                    return (resultResponseCode, null);
                }

                JObject resultJson = JObject.Parse(response.Body.JSON);
                // A missing or non-array values field is treated the same way as a failed call.
                JArray values = resultJson?["values"] as JArray;
                if (values == null)
                {
                    return (resultResponseCode, null);
                }

                // Entries are appended in reply order, so the returned list lines up with
                // mnemonics only when each reply lists one entry per path in request order.
                foreach (JToken entry in values)
                {
                    // A missing status reads as -1, and a missing value reads as null.
                    int status = entry["status"]?.Value<int>() ?? -1;
                    string value = entry["value"]?.Value<string>();
                    allResults.Add((status, value));
                }
            }

            // Reached only when every chunk succeeded; the code returned is Ok, not the last
            // header code.
            return (CommResponseCode.Ok, allResults);
        }

        #region 指定したコマンドを実行し、結果を返す
        /// <summary>
        /// 指定したコマンドを実行し、結果を返す
        /// </summary>     
        /// <param name="command">メソッド名</param>
        /// <returns>コマンドの実行結果</returns>
        public string RunCommand(String command)
        {
            // Runs a named command through the server's command path.
            var uriPath = new UriPath("command/server");
            var request = this.CreateServerServiceRequest(Method.POST, uriPath);

            request.Body.JSON = "" +
                "{" +
                "  \"schemaType\": \"VisionServerCommand\"," +
                "  \"command\": \"" + command + "\"" +
                "}";

            CommResponseObject response = new CommResponseObject();
            // A non-Success status or an empty body returns null.
            if (this.Process(request, out response) != CommStatus.Success)
            {
                return null;
            }

            if (string.IsNullOrEmpty(response.Body?.JSON))
            {
                return null;
            }

            JObject resultJson = JObject.Parse(response.Body.JSON);
            // Uses ToString() on the result token, so a non-string result comes back as its JSON
            // text; a missing result gives null.
            return resultJson["result"]?.ToString();
        }
        #endregion

        #region Retestモードに移行する
        /// <summary>
        /// Retestモードに移行する
        /// </summary>     
        /// <returns>実行結果</returns>
        public string EnterRetestMode()
        {
            // Entering and leaving retest mode are both body-less POSTs on the server service that
            // differ only in path; each returns the reply's result field as a string, or null.
            var uriPath = new UriPath("retest/mode/enter");
            var request = this.CreateServerServiceRequest(Method.POST, uriPath);

            CommResponseObject response = new CommResponseObject();
            // Same null-on-failure sequence as PostAction: a bad status, an empty body or a
            // missing result all return null.
            if (this.Process(request, out response) != CommStatus.Success)
            {
                return null;
            }

            if (string.IsNullOrEmpty(response.Body?.JSON))
            {
                return null;
            }

            JObject resultJson = JObject.Parse(response.Body.JSON);
            if (resultJson == null)
            {
                return null;
            }

            var result = resultJson["result"];
            if (result == null)
                return null;

            return result.Value<String>();
        }
        #endregion

        #region Retestモードから移行する
        /// <summary>
        /// Retestモードから移行する
        /// </summary>     
        /// <returns>実行結果</returns>
        public string LeaveRetestMode()
        {
            // Mirror of EnterRetestMode, on retest/mode/leave.
            var uriPath = new UriPath("retest/mode/leave");
            var request = this.CreateServerServiceRequest(Method.POST, uriPath);

            CommResponseObject response = new CommResponseObject();
            if (this.Process(request, out response) != CommStatus.Success)
            {
                return null;
            }

            if (string.IsNullOrEmpty(response.Body?.JSON))
            {
                return null;
            }

            JObject resultJson = JObject.Parse(response.Body.JSON);
            if (resultJson == null)
            {
                return null;
            }

            var result = resultJson["result"];
            if (result == null)
                return null;

            return result.Value<String>();
        }
        #endregion

        #region データベースのトランザクションの開始を指示します
        /// <summary>
        /// データベースのトランザクションの開始を指示します
        /// </summary>
        /// <returns>実行結果</returns>
        public string BeginTransaction()
        {
            // Starts an edit transaction on the API service; CommitTransaction and
            // DiscardTransaction are its counterparts and take no body.
            var uriPath = new UriPath("beginTransaction");
            var request = this.CreateApiServiceRequest(Method.POST, uriPath);

            // Every option is fixed: backup, operation results and error-ignore are off with empty
            // paths, and the sync method and backlog apply type are set by name.
            JObject json = new JObject
            {
                ["schemaType"] = "EditTransactionOption",
                ["needsBackup"] = false,
                ["backupDirectoryPath"] = "",
                ["needsOperationResult"] = false,
                ["operationResultFile"] = "",
                ["needsOperationErrorIgnore"] = false,
                ["operationSyncMethod"] = "OperationExecution",
                ["backlogApplyType"] = "Edit",
            };
            request.Body.JSON = json.ToString();

            CommResponseObject response = new CommResponseObject();
            // Same null-on-failure handling as the other calls that return a result string.
            if (this.Process(request, out response) != CommStatus.Success)
            {
                return null;
            }

            if (string.IsNullOrEmpty(response.Body?.JSON))
            {
                return null;
            }

            JObject resultJson = JObject.Parse(response.Body.JSON);
            if (resultJson == null)
            {
                return null;
            }

            var result = resultJson["result"];
            if (result == null)
                return null;

            return result.Value<String>();
        }
        #endregion

        #region データベースのトランザクションの適用を指示します
        /// <summary>
        /// データベースのトランザクションの適用を指示します
        /// </summary>
        /// <returns>実行結果</returns>
        public string CommitTransaction()
        {
            // Body-less POST on commitTransaction; the result is handled as in BeginTransaction.
            var uriPath = new UriPath("commitTransaction");
            var request = this.CreateApiServiceRequest(Method.POST, uriPath);

            CommResponseObject response = new CommResponseObject();
            if (this.Process(request, out response) != CommStatus.Success)
            {
                return null;
            }

            if (string.IsNullOrEmpty(response.Body?.JSON))
            {
                return null;
            }

            JObject resultJson = JObject.Parse(response.Body.JSON);
            if (resultJson == null)
            {
                return null;
            }

            var result = resultJson["result"];
            if (result == null)
                return null;

            return result.Value<String>();
        }
        #endregion

        #region データベースのトランザクションの破棄を指示します
        /// <summary>
        /// データベースのトランザクションの破棄を指示します
        /// </summary>
        /// <returns>実行結果</returns>
        public string DiscardTransaction()
        {
            // Body-less POST on discardTransaction; the result is handled as in CommitTransaction.
            var uriPath = new UriPath("discardTransaction");
            var request = this.CreateApiServiceRequest(Method.POST, uriPath);

            CommResponseObject response = new CommResponseObject();
            if (this.Process(request, out response) != CommStatus.Success)
            {
                return null;
            }

            if (string.IsNullOrEmpty(response.Body?.JSON))
            {
                return null;
            }

            JObject resultJson = JObject.Parse(response.Body.JSON);
            if (resultJson == null)
            {
                return null;
            }

            var result = resultJson["result"];
            if (result == null)
                return null;

            return result.Value<String>();
        }
        #endregion

        #region Getterを指定して、属性を取得する
        /// <summary>
        /// Getterを指定して、属性を取得する
        /// </summary>
        /// <param name="mnemonic">Mnemonic</param>
        /// <returns>Command result, Command response code,属性</returns>
        public (CommStatus, CommResponseCode, string) GetAttribute(string mnemonic, long revisionNumber = -1)
        {
            // Uses the same GetValueDefinition body as GetValue, but on the attribute path.
            var uriPath = new UriPath("attribute");
            var request = this.CreateApiServiceRequest(Method.GET, uriPath);

            JObject json = new JObject
            {
                ["schemaType"] = "GetValueDefinition",
                ["path"] = mnemonic,
                ["revisionNumber"] = revisionNumber,
            };
            request.Body.JSON = json.ToString();

            CommResponseObject response = new CommResponseObject();
            var resultStatus = this.Process(request, out response);
            CommResponseCode resultResponseCode = (CommResponseCode)(int)(response?.Header?.ResponseStatus ?? -1L);
            // On failure, the CommStatus from Process is returned with a null attribute.
            if (resultStatus != CommStatus.Success || string.IsNullOrEmpty(response?.Body?.JSON))
            {
                return (resultStatus, resultResponseCode, null);
            }

            // Returns the whole JSON body unparsed and leaves its interpretation to the caller.
            return (CommStatus.Success, resultResponseCode, response.Body.JSON);
        }
        #endregion

        #region 展開可能なシミュレーションイメージのフルパスのリストを取得
        /// <summary>
        /// 展開可能なシミュレーションイメージのフルパスのリストを取得
        /// </summary>
        /// <param name="taskId">タスクID</param>
        /// <param name="threadId">スレッドID</param>
        /// <param name="isSimulateLumiTrax">IsSimulateLumiTrax </param>
        /// <returns>展開可能なシミュレーションイメージのフルパスのリスト</returns>
        public IReadOnlyList<string> GetSimulationImageList(int taskId = 0, int threadId = 0, bool isSimulateLumiTrax = false)
        {
            // Lists simulation image paths for a task and thread, both 0 by default, with the
            // LumiTrax flag passed through.
            var uriPath = new UriPath("simulation_image_list");
            var request = this.CreateApiServiceRequest(Method.GET, uriPath);

            JObject json = new JObject
            {
                ["schemaType"] = "VisionSimulationImageListRequest",
                ["taskId"] = taskId,
                ["threadId"] = threadId,
                ["isSimulateLumiTrax"] = isSimulateLumiTrax,
            };
            request.Body.JSON = json.ToString();

            CommResponseObject response = new CommResponseObject();
            // A failed call, an empty body or a missing array each return a new empty list, never
            // null.
            if (this.Process(request, out response) != CommStatus.Success || string.IsNullOrEmpty(response.Body?.JSON))
            {
                return new List<string>();
            }

            JObject responseJson = JObject.Parse(response.Body.JSON);
            JArray resultArray = responseJson["array"] as JArray;
            if (resultArray == null)
            {
                return new List<string>();
            }

            // Sized to the array length; entries whose value converts to null are skipped, so the
            // result can be shorter than the array.
            List<string> result = new List<string>(resultArray.Count);
            foreach (JToken item in resultArray)
            {
                // Value<string>() reads each token as a string.
                string path = item.Value<string>();
                if (path != null)
                {
                    result.Add(path);
                }
            }

            return result;
        }
        #endregion

        #region 動作モードおよび設定変更権限を取得する
        /// <summary>
        /// 現在の動作モードおよび設定変更権限を取得する
        /// </summary>
        /// <returns>動作モードのパス, 設定変更権限</returns>
        public (string mode, string privilege) GetOperationMode()
        {
            // Reads the mode and the privilege with a body-less GET on the server service.
            var uriPath = new UriPath("operation_mode");
            var request = this.CreateServerServiceRequest(Method.GET, uriPath);

            CommResponseObject response = new CommResponseObject();
            if (this.Process(request, out response) != CommStatus.Success || string.IsNullOrEmpty(response.Body?.JSON))
            {
                // A failed call gives (null, null); after a successful parse, either field can
                // still be null if it is missing.
                return (null, null);
            }

            JObject json = JObject.Parse(response.Body.JSON);
            string mode = json["mode"]?.Value<string>();
            string privilege = json["privilege"]?.Value<string>();
            return (mode, privilege);
        }
        #endregion

        #region 動作モードを変更する
        /// <summary>
        /// 動作モードを変更する
        /// </summary>
        /// <param name="modePath">変更先の動作モードのパス</param>
        /// <returns>Command response code, 実行結果 (失敗時は null)</returns>
        public (CommResponseCode, String) ChangeOperationMode(string modePath)
        {
            // Changes the mode by posting an action to the API action path, the same endpoint
            // PostAction uses, with the target mode path as the action path.
            var uriPath = new UriPath("action");
            var request = this.CreateApiServiceRequest(Method.POST, uriPath);

            JObject json = new JObject
            {
                ["schemaType"] = "ScmActionNoParameterOperationDefinition",
                ["path"] = modePath
            };
            request.Body.JSON = json.ToString();

            CommResponseObject response = new CommResponseObject();
            var resultStatus = this.Process(request, out response);
            // The header code is computed up front so that every return carries it.
            CommResponseCode resultResponseCode = (CommResponseCode)(int)(response?.Header?.ResponseStatus ?? -1L);
            if (resultStatus != CommStatus.Success)
            {
                return (resultResponseCode, null);
            }

            if (string.IsNullOrEmpty(response.Body?.JSON))
            {
                return (resultResponseCode, null);
            }

            JObject resultJson = JObject.Parse(response.Body.JSON);
            if (resultJson == null)
            {
                return (resultResponseCode, null);
            }

            // Returns the result field, or null when it is absent.
            return (resultResponseCode, resultJson["result"]?.Value<String>());
        }
        #endregion
    }
}
