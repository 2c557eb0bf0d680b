/*
 * String attribute built from a "stringType" body; MaxByteLength comes from the JSON "maxLength"
 * and is 0 when that field is absent.
 */
namespace Keyence.VSSdk
{
    // public可 VSMnemonicAttributeの親タイプ(VSMnemonicAttributeTypeString)に応じて属性値を格納するクラス
    // 親クラスに応じた属性値情報を表示する。
    public sealed class VSMnemonicAttributeString : VSMnemonicAttribute
    {
        // 最大値
        public int MaxByteLength { get; }
        internal VSMnemonicAttributeString(VSMnemonicPermission permission, VSMnemonicReferenceable referenceable, int maxByteLength)
            : base(VSMnemonicType.String, permission, referenceable)
        {
            MaxByteLength = maxByteLength;
        }
    }
}
