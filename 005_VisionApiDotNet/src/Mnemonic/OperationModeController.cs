/*
 * Reads and switches a device's operation mode by sending JSON requests through the assigned
 * CommMarshalObject, and caches the last mode seen for each device URI. GetMode fills that cache,
 * and SetMode refuses URIs it holds no entry for, so a mode must be read before it can be changed.
 * Each request URI is built by appending an API name to the device URI. Only URIs ending in a
 * system service path or a numbered vision service path, followed by a trailing slash, are
 * accepted.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Newtonsoft.Json.Linq;

namespace VisionApiDotNet.Mnemonic
{
	public class OperationModeController
	{
		/// <summary>
		/// Keyed by device URI. GetMode writes each result it obtains from a request, including
		/// Unknown when the response is not 200, and SetMode writes only after a 200 response.
		/// </summary>
		private Dictionary<string, MnemonicView.OperationMode> _modes = new Dictionary<string, MnemonicView.OperationMode>();

		// コンストラクタ
		public OperationModeController() {}

		public ICommMarshalObject CommMarshalObject { get; set; }

		/// <summary>装置URIが利用可能かチェックします</summary>
		/// <param name="uri">装置URI</param>
		/// <returns>
		///	判定結果
		///		true :装置URIは利用可能
		///		false:装置URIは利用不可
		/// </returns>
		private bool isAvailableURI(string uri)
		{
			if (string.IsNullOrEmpty(uri))
			{
				return false;
			}
			// For example, .../vision/2/VisionApiService/ matches, while the same URI without its
			// trailing slash does not.
			Regex pattern = new Regex("/(system/SystemApiService|vision/\\d+/VisionApiService)/$");
			if (!pattern.IsMatch(uri))
			{
				return false;
			}
			return true;
		}

		/// <summary>動作モードを取得します</summary>
		/// <param name="requestUri">I/F要求先装置URI</param>
		/// <param name="requestClientType">I/F要求元Client種別</param>
		/// <param name="requestAgent">I/F要求元Agent</param>
		/// <returns>動作モード</returns>
		public MnemonicView.OperationMode GetMode(string requestUri, ClientType requestClientType, string requestAgent)
		{
			if (this.CommMarshalObject == null)
			{
				return MnemonicView.OperationMode.Unknown;
			}
			if (!this.isAvailableURI(requestUri))
			{
				return MnemonicView.OperationMode.Unknown;
			}

			RequestInfo info = new RequestInfo(requestUri, requestClientType, requestAgent);
			MnemonicView.OperationMode mode = MnemonicView.OperationMode.Unknown;

			JObject body = new JObject();

			// The device URI already ends in a slash here, so the request goes to
			// .../VisionApiService/operation_mode.
			CommResponseObject res = Process(info, CommMethod.GET, "operation_mode", body);

			if(res.Header.ResponseStatus == 200)
			{
				var json = JObject.Parse(res.Body.JSON);
				// If the mode field is missing or names no member, TryParse sets mode to the
				// enum's default value.
				Enum.TryParse<MnemonicView.OperationMode>(json["mode"]?.Value<string>(), out mode);

				// A setup or exclusive mode held without the Owned privilege is reported as
				// SetupModeNoPrivilege.
				if(mode == MnemonicView.OperationMode.SetupMode || mode == MnemonicView.OperationMode.ExclusiveMode)
				{
					if(json["privilege"]?.Value<string>() != "Owned")
					{
						mode = MnemonicView.OperationMode.SetupModeNoPrivilege;
					}
				}
			}

			_modes[requestUri] = mode;
			return mode;
		}

		/// <summary>動作モードを設定します</summary>
		/// <param name="requestUri">I/F要求先装置URI</param>
		/// <param name="mode">I/Fを通じて設定を試みる動作モード</param>
		/// <param name="requestClientType">I/F要求元Client種別</param>
		/// <param name="requestAgent">I/F要求元Agent</param>
		/// <returns>設定結果</returns>
		public bool SetMode(string requestUri, MnemonicView.OperationMode mode, ClientType requestClientType, string requestAgent)
		{
			if (this.CommMarshalObject == null)
			{
				// With no communication object, any requested mode is reported as set.
				return true;
			}
			if (!this.isAvailableURI(requestUri))
			{
				return false;
			}
			if (!_modes.ContainsKey(requestUri))
			{
				return false;
			}
			// A cached mode equal to the request skips the call and counts as success.
			if (_modes[requestUri] == mode)
			{
				return true;
			}

			RequestInfo info = new RequestInfo(requestUri, requestClientType, requestAgent);

			string name = "";
			switch(mode)
			{
			case MnemonicView.OperationMode.RunMode			: name = "Run";					break;
			case MnemonicView.OperationMode.SetupMode		: name = "Setup";				break;
			case MnemonicView.OperationMode.ExclusiveMode	: name = "SetupExclusively";	break;
			case MnemonicView.OperationMode.SetupModeNoPrivilege	: name = "ReleasePrivilege";	break;
			}
			string moduleName = "Misc";

			// System service URIs address the System.Misc module, giving for example
			// System.Misc.Input.OperationMode.Run.
			if(info.RequestUri.Contains("system")){
				moduleName = "System.Misc";
			}

			JObject body = new JObject(){
				{"schemaType", "ScmActionNoParameterOperationDefinition"},
				{"path", moduleName + ".Input.OperationMode."+name}
			};

			CommResponseObject res = Process(info, CommMethod.POST, "action", body);

			if(res.Header.ResponseStatus == 200)
			{
				_modes[requestUri] = mode;
			}

			return res.Header.ResponseStatus == 200;
		}

		/// <summary>I/F要求に関する情報を格納します</summary>
		public class RequestInfo
		{
			/// <summary>I/F要求情報を格納するクラスの新しいインスタンスを初期化します</summary>
			/// <param name="requestUri">I/F要求先装置URI</param>
			/// <param name="requestClientType">I/F要求元Client種別</param>
			/// <param name="requestAgent">I/F要求元Agent</param>
			public RequestInfo(string requestUri, ClientType requestClientType, string requestAgent)
			{
				this.RequestUri = requestUri;
				this.RequestClientType = requestClientType;
				this.RequestAgent = requestAgent;
			}

			/// <summary>I/F要求先装置URIを取得します</summary>
			/// <value>I/F要求先装置URI</value>
			public string RequestUri { get; }
			/// <summary>I/F要求元Client種別を取得します</summary>
			/// <value>I/F要求元Client種別</value>
			public ClientType RequestClientType { get; }
			/// <summary>I/F要求元Agentを取得します</summary>
			/// <value>I/F要求元Agent</value>
			public string RequestAgent { get; }
		}

		/// <summary>
		/// Sends the request synchronously and returns the response from the out parameter. A
		/// device URI without a trailing slash gets one before targetUri is appended.
		/// </summary>
		private CommResponseObject Process(RequestInfo info, CommMethod method, string targetUri, JObject body)
		{
			string uri = info.RequestUri;
			if (!uri.EndsWith("/"))
			{
				uri += "/";
			}
			uri += targetUri;

			CommRequestObject req = new CommRequestObject(){
				Header = new CommRequestHeaderObject(){
					ClientType = info.RequestClientType,
					Method = method,
					Uri = uri,
					ContentType = ContentType.JSON,
					Agent = info.RequestAgent
				},
				Body = new CommRequestBodyObject(){JSON = body.ToString()}
			};
			CommResponseObject res;
			this.CommMarshalObject.Process(req, out res);
			return res;
		}

		/// <summary>
		/// Returns the revision number from the response, or -1 for system URIs, a non-200 status,
		/// or any exception such as a missing revisionNumber field.
		/// </summary>
		private long LockResult(RequestInfo info)
		{
			if (info.RequestUri.Contains("system"))
			{
				return -1;
			}

			try
			{
				JObject body = new JObject();

				var res = Process(info, CommMethod.POST, "lock_view_result", body);

				if(res.Header.ResponseStatus != 200)
				{
					return -1;
				}

				return JObject.Parse(res.Body.JSON)["revisionNumber"].Value<long>();
			}
			catch
			{
				return -1;
			}
		}

		/// <summary>
		/// Sends the revision number back in the request body. System URIs send nothing, and any
		/// exception is ignored.
		/// </summary>
		private void UnlockResult(RequestInfo info, long revisionNumber = -1)
		{
			if (info.RequestUri.Contains("system"))
			{
				return;
			}

			try
			{
				JObject body = new JObject(){
					{"schemaType", "VisionRepositoryRevisionNumber"},
					{"revisionNumber", revisionNumber}
				};

				Process(info, CommMethod.POST, "unlock_view_result", body);
			}
			catch
			{
				return;
			}
		}
	}
}
