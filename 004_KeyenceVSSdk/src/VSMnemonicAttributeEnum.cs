/*
 * Enum attribute built from an "enumType" body whose nested type is not "Boolean"; Choices holds
 * the entries that have a symbolString, in source order.
 */
using System.Collections.Generic;

namespace Keyence.VSSdk
{
    // public可 VSMnemonicAttributeの親タイプ(VSMnemonicAttributeTypeEnum)に応じて属性値を格納するクラス
    public sealed class VSMnemonicAttributeEnum : VSMnemonicAttribute
    {
        //親クラスに応じた属性値情報を表示する。
        public IReadOnlyList<VSEnumChoice> Choices { get; }
        internal VSMnemonicAttributeEnum(VSMnemonicPermission permission, VSMnemonicReferenceable referenceable, IReadOnlyList<VSEnumChoice> choices)
            : base(VSMnemonicType.Enum, permission, referenceable)
        {
            Choices = choices;
        }
    }
}
