/*
 * 64-bit integer attribute built from a "longlongType" body. MinValue and MaxValue each default to
 * 0 when absent from the JSON.
 */
namespace Keyence.VSSdk
{
    // public可 VSMnemonicAttributeの親タイプ(VSMnemonicAttributeTypeLongLong)に応じて属性値を格納するクラス
    // 親クラスに応じた属性値情報を表示する。
    public sealed class VSMnemonicAttributeLongLong : VSMnemonicAttribute
    {
        // 最小値
        public long MinValue { get; }

        // 最大値
        public long MaxValue { get; }
        internal VSMnemonicAttributeLongLong(VSMnemonicPermission permission, VSMnemonicReferenceable referenceable, long minValue, long maxValue)
            : base(VSMnemonicType.LongLong, permission, referenceable)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }
    }
}
