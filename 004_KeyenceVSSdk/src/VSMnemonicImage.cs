/*
 * Holds a mnemonic's encoded image bytes together with the fetch status, and decodes them only
 * when a conversion method is called. Both conversions return null when no bytes are held, which
 * includes a default-constructed struct. Each call decodes afresh through System.Drawing. A
 * returned Bitmap is a new object that the caller must dispose.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Keyence.VSSdk
{
    // public可 Mnemonicの値(画像)と取得処理の成否を格納する
    public struct VSMnemonicImage
    {
        // Mnemonicの値
        private readonly byte[] _imageBytes;

        // 値取得処理結果
        public VSGetStatus Status { get; }

        internal VSMnemonicImage(VSGetStatus status, byte[] imageBytes)
        {
            Status = status;
            _imageBytes = imageBytes;
        }

        // public可 Mnemonicの値をBitmap格納する
        // 戻り値: MnemonicのBitmap
        public Bitmap AsBitmap()
        {
            // 画像を取得できていない場合はnullを返す
            if (_imageBytes == null)
            {
                return null;
            }

            // A Bitmap loaded from a stream needs that stream to stay open. Copying it into a new
            // Bitmap lets both the stream and the decoded original be disposed when the using
            // blocks end.
            using (var ms = new MemoryStream(_imageBytes))
            using (var original = new Bitmap(ms))
            {
                return new Bitmap(original);
            }
        }

        // public可 Mnemonicの値をPng形式のバイト列に格納する
        // 戻り値: MnemonicのPng形式のバイト列
        public byte[] AsPng()
        {
            // 画像を取得できていない場合はnullを返す
            if (_imageBytes == null)
            {
                return null;
            }

            using (var ms = new MemoryStream(_imageBytes))
            using (var original = new Bitmap(ms))
            using (var pngMs = new MemoryStream())
            {
                // Re-encodes to PNG whatever the source format was, so the result can differ byte
                // for byte from the stored data.
                original.Save(pngMs, ImageFormat.Png);

                return pngMs.ToArray();
            }
        }
    }
}
