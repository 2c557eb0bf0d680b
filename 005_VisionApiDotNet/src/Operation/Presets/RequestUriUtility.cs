using System.Linq;

namespace VisionApiDotNet.Operation.Presets
{
	/// <summary>
	/// URIの管理クラス
	/// </summary>
	public class RequestUriUtility
	{
		/// <summary>
		/// URI 自ノードのドメイン内指定
		/// </summary>
		private const string InterNode		= "interNode";		// ノード間ドメイン内指定
		/// <summary>
		/// URI他ノードのドメイン指定
		/// </summary>
		private const string InterDomain	= "interDomain";	// ノード間ドメイン指定
		/// <summary>
		/// URI同一ノードのドメイン指定
		/// </summary>
		private const string DomainLocal	= "domainLocal";	// ドメインローカル指定

		/// <summary>
		/// URI値を取得します。
		/// </summary>
		/// <value>URI</value>
		public string Uri => CreateUri();

		/// <summary>
		/// スキームを取得します。
		/// </summary>
		/// <value>interNode interDomain domainLocal</value>
		public string Scheme { get; private set; }
		/// <summary>
		/// ノードIdを取得します。
		/// </summary>
		/// <value>run#-#</value>
		public string NodeId { get; private set; }
		/// <summary>
		/// ドメインを取得します。
		/// </summary>
		/// <value>vision?</value>
		public string Domain { get; private set; }
		/// <summary>
		/// サービスを取得します。
		/// </summary>
		/// <value>system? vision?</value>
		public string Service { get; private set; }
		/// <summary>
		/// APIを取得します。
		/// </summary>
		/// <value>operation_mode userlevel</value>
		public string Api { get; private set; }

		/// <summary>
		/// コンストラクター
		/// </summary>
		/// <param name="uri">URI</param>
		public RequestUriUtility(string uri)
		{
			SetUri(uri);
		}
		/// <summary>
		/// コンストラクター
		/// </summary>
		/// <param name="scheme">スキーム</param>
		/// <param name="nodeId">ノードId</param>
		/// <param name="domain">ドメイン</param>
		/// <param name="service">サービス</param>
		/// <param name="api">API</param>
		public RequestUriUtility(string scheme, string nodeId, string domain, string service, string api)
		{
			Scheme	= scheme;
			NodeId	= nodeId;
			Domain	= domain;
			Service	= service;
			Api		= api;
		}

		/// <summary>
		/// URI生成
		/// </summary>
		/// <param name="scheme">スキーム</param>
		/// <param name="nodeId">ノードId</param>
		/// <param name="domain">ドメイン</param>
		/// <param name="service">サービス</param>
		/// <param name="api">API</param>
		/// <returns>URI</returns>
		public static string CreateUri(string scheme, string nodeId, string domain, string service, string api)
		{
			string uri = "";

			// An unrecognised or null scheme matches no case and yields an empty string.
			switch(scheme)
			{
			case InterNode	: uri = scheme+"://"+nodeId+"/"+domain+"/"+service+"/"+api;	break;
			case InterDomain: uri = scheme+"://"+       domain+"/"+service+"/"+api;	break;
			case DomainLocal: uri = scheme+"://"+              service+"/"+api;	break;
			}

			return uri;
		}

		private void SetUri(string uri)
		{
			string scheme	= "";
			string nodeId	= "";
			string domain	= "";
			string service	= "";
			string api		= "";

			// A null uri throws here; without a ':' the whole string becomes the scheme.
			scheme = uri.Split(':').FirstOrDefault();

			int s = 2;
			string[] sa = uri.Split('/');

			if(scheme.Equals(InterNode))
			{
				scheme = InterNode;
				if(sa.Length > s) { nodeId = sa[s]; s+=1; }
			}
			// A numeric segment right after the domain or service is folded into it, re-formatted
			// through int, so "vision/03" becomes "vision/3".
			if(!scheme.Equals(DomainLocal) && sa.Length > s) { domain  = sa[s]; s+=1; if(sa.Length > s) { int tmp; if(int.TryParse(sa[s], out tmp)){ domain += "/"+tmp; s+=1; } } }
			if(sa.Length > s) { service = sa[s]; s+=1; if(sa.Length > s) { int tmp; if(int.TryParse(sa[s], out tmp)){ service += "/"+tmp; s+=1; } } }
			// Everything left is kept, so the api may itself contain slashes.
			if(sa.Length > s) { api     = string.Join("/", sa.Skip(s).Take(sa.Length - s)); }

			Scheme	= scheme;
			NodeId	= nodeId;
			Domain	= domain;
			Service	= service;
			Api		= api;
		}

		private string CreateUri()
		{
			return CreateUri(Scheme, NodeId, Domain, Service, Api);
		}
	}
}
