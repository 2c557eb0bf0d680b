/*
 * 32-bit integer attribute built from an "intType" body. MinValue and MaxValue each default to 0
 * when absent from the JSON.
 */
namespace Keyence.VSSdk
{
    public sealed class VSMnemonicAttributeInteger : VSMnemonicAttribute
    {
        // 最小値
        public int MinValue { get; }

        // 最大値
        public int MaxValue { get; }

        // public可 VSMnemonicAttributeの親タイプ(VSMnemonicAttributeTypeInteger)に応じて属性値を格納するクラス
        // 親クラスに応じた属性値情報を表示する。
        internal VSMnemonicAttributeInteger(VSMnemonicPermission permission, VSMnemonicReferenceable referenceable, int minValue, int maxValue)
            : base(VSMnemonicType.Integer, permission, referenceable)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }
    }
}
