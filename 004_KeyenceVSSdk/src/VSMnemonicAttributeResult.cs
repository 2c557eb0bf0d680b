/*
 * Pairs a lookup status with the parsed attribute; GetAttribute leaves Attribute null for every
 * status except Success.
 */
namespace Keyence.VSSdk
{
    // public可 VSMnemonicAttributeの値と処理結果を格納する
    public struct VSMnemonicAttributeResult
    {
        // 処理結果
        public VSGetStatus Status { get; }
        // Mnemonicの属性値
        public VSMnemonicAttribute Attribute { get; }

        internal VSMnemonicAttributeResult(VSGetStatus status, VSMnemonicAttribute attribute)
        {
            Status = status;
            Attribute = attribute;
        }
    }
}
