/*
 * Boolean attribute, built by Parse when an "enumType" body declares its nested type as "Boolean";
 * it keeps the parsed choice list rather than true/false limits.
 */
using System.Collections.Generic;

namespace Keyence.VSSdk
{
    public sealed class VSMnemonicAttributeBoolean : VSMnemonicAttribute
    {
        // 選択肢
        public IReadOnlyList<VSEnumChoice> Choices { get; }

        // public可 VSMnemonicAttributeの親タイプ(VSMnemonicAttributeTypeBoolean)に応じて属性値を格納するクラス
        // 親クラスに応じた属性値情報を表示する。
        internal VSMnemonicAttributeBoolean(VSMnemonicPermission permission, VSMnemonicReferenceable referenceable, IReadOnlyList<VSEnumChoice> choices)
            : base(VSMnemonicType.Boolean, permission, referenceable)
        {
            Choices = choices;
        }
    }
}
