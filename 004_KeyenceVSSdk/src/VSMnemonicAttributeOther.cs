/*
 * Fallback attribute for any unrecognised or missing type string; it carries only permission and
 * referenceable.
 */
namespace Keyence.VSSdk
{
    // public可 VSMnemonicAttributeの親タイプ(VSMnemonicAttributeTypeOther)に応じて属性値を格納するクラス
    // 親クラスに応じた属性値情報を表示する。
    public sealed class VSMnemonicAttributeOther : VSMnemonicAttribute
    {
        internal VSMnemonicAttributeOther(VSMnemonicPermission permission, VSMnemonicReferenceable referenceable)
            : base(VSMnemonicType.Other, permission, referenceable)
        {
        }
    }
}
