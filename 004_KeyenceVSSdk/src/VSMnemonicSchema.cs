/*
 * Fetches a mnemonic's schema through the current VisionDomain and wraps the outcome in a
 * VSMnemonicAttributeResult. A null domain makes every lookup return Failed. Reinitialize swaps in
 * a new domain, which later calls then use. The call result is classified in a fixed order: any
 * JSON body means Success, then Forbidden means NotPermit, and anything else means ParseError.
 */
using Keyence.VSSdk.Comm.Data;
using Keyence.VSSdk.Comm.Domain;
using Newtonsoft.Json.Linq;

namespace Keyence.VSSdk
{
    // public可 Mnemonicの属性を取得する機能を提供しているクラス。
    public class VSMnemonicSchema
    {
        private VisionDomain _visionDomain;

        internal VSMnemonicSchema(VisionDomain visionDomain)
        {
            _visionDomain = visionDomain;
        }

        //VisionDomainを再初期化。
        internal void Reinitialize(VisionDomain newVisionDomain)
        {
            _visionDomain = newVisionDomain;
        }

        // public可 Mnemonicの属性を取得する。
        // mnemonic: 属性を取得するMnemonic
        // 戻り値: Mnemonicの属性と処理結果を格納するVSMnemonicAttributeResult構造体。 VSMnemonicAttributeResult.Statusには取得処理の成功可否、 VSMnemonicAttributeResult.AttributeにはMnemonicの属性値を格納する。
        public VSMnemonicAttributeResult GetAttribute(VSMnemonic mnemonic)
        {
            // 接続されていない場合は失敗を返す
            if (_visionDomain == null)
            {
                // No request is sent; the result carries a null attribute.
                return new VSMnemonicAttributeResult(VSGetStatus.Failed, null);
            }

            // Mnemonic属性情報を取得
            var (_, code, json) = _visionDomain.GetAttribute(mnemonic.Value);

            // jsonが取れた場合は解釈して返す
            if (json != null)
            {
                // A returned JSON body counts as success whatever the response code is.
                // JObject.Parse throws on malformed text, and that exception is not caught here.
                return new VSMnemonicAttributeResult(VSGetStatus.Success, VSMnemonicAttribute.Parse(JObject.Parse(json)));
            }

            // コメントに書いてある対照表に無い結果だったが、Forbiddenについては400系エラーの一種なので、対照外のレスポンスの中でこちら独自の結果判定(ParseError)から分離した
            if (code == CommResponseCode.Forbidden)
            {
                // Only Forbidden without a body maps to NotPermit; any other code without a body
                // falls through to ParseError.
                return new VSMnemonicAttributeResult(VSGetStatus.NotPermit, null);
            }

            // 取得エラー
            return new VSMnemonicAttributeResult(VSGetStatus.ParseError, null);
        }
    }
}
