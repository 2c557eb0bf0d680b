/*
 * Double attribute built from a "decimalType" body. MinValue and MaxValue each default to 0 when
 * absent, so a 0..0 range can also mean the limits were missing.
 */
namespace Keyence.VSSdk
{
    // public可 VSMnemonicAttributeの親タイプ(VSMnemonicAttributeTypeDouble)に応じて属性値を格納するクラス
    public sealed class VSMnemonicAttributeDouble : VSMnemonicAttribute
    {
        //親クラスに応じた属性値情報を表示する。

        // 最小値
        public double MinValue { get; }

        // 最大値
        public double MaxValue { get; }
        internal VSMnemonicAttributeDouble(VSMnemonicPermission permission, VSMnemonicReferenceable referenceable, double minValue, double maxValue)
            : base(VSMnemonicType.Double, permission, referenceable)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }
    }
}
