/*
 * Image attribute built from "imageType.desc". Width and Height each default to 0 when the
 * description or its field is missing.
 */
namespace Keyence.VSSdk
{
    // public可 VSMnemonicAttributeの親タイプ(VSMnemonicAttributeTypeImage)に応じて属性値を格納するクラス
    // 親クラスに応じた属性値情報を表示する。
    public sealed class VSMnemonicAttributeImage : VSMnemonicAttribute
    {
        // 幅
        public int Width { get; }

        // 高さ
        public int Height { get; }
        internal VSMnemonicAttributeImage(VSMnemonicPermission permission, VSMnemonicReferenceable referenceable, int width, int height)
            : base(VSMnemonicType.Image, permission, referenceable)
        {
            Width = width;
            Height = height;
        }
    }
}
