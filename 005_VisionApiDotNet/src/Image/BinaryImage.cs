/*
 * Reads image sizes and merges several encoded images into one BMP by drawing them over each other
 * from the top-left corner. Combine decodes every input through CreateBitmap, takes the largest
 * width and the largest height as the canvas size, draws the images in list order onto a 32bpp
 * ARGB canvas, and encodes the result as BMP bytes. CreateBitmap turns 32bpp RGB bitmaps into
 * 32bpp ARGB ones by copying the locked pixel buffer with CopyMemory. Every decoded image is
 * disposed in Combine's finally block, even when decoding a later input throws.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace VisionApiDotNet.Image
{
    public static class BinaryImage
    {
        /// <summary>
        /// Native copy of raw bytes between unmanaged pointers, used by CreateBitmap to move a
        /// locked pixel buffer.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CopyMemory")]
        static extern void CopyMemory(IntPtr dest, IntPtr src, uint length);

        /// <summary>
        /// Decodes the bytes only to read the width and height, then disposes both the image and
        /// the stream.
        /// </summary>
        public static Size GetSize(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
            {
                using (var image = System.Drawing.Image.FromStream(stream))
                {
                    return image.Size;
                }
            }
        }

        /// <summary>
        /// 複数の画像を左上基準で重ねて結合する
        /// </summary>
        /// <param name="bytesList">画像データのリスト</param>
        /// <returns>結合した画像</returns>
        public static byte[] Combine(IReadOnlyList<byte[]> bytesList)
        {
            // An empty list gives null instead of an image.
            if (bytesList.Count <= 0)
            {
                return null;
            }

            // 画像が1枚なら、そのまま返す
            if (bytesList.Count == 1)
            {
                // A single image comes back as its original bytes and encoding; only two or more
                // images are re-encoded as BMP.
                return bytesList[0];
            }

            var images = new List<System.Drawing.Image>();
            try
            {
                // 出力画像サイズを決めるためにループ
                var size = new Size(0, 0);
                // Width and height are maximised separately, so inputs of 100x50 and 80x120 give a
                // 100x120 canvas.
                foreach (var bytes in bytesList)
                {
                    var image = CreateBitmap(bytes);
                    images.Add(image);
                    if (size.Width < image.Width)
                    {
                        size.Width = image.Width;
                    }

                    if (size.Height < image.Height)
                    {
                        size.Height = image.Height;
                    }
                }

                // Canvas areas that no image covers keep the new bitmap's initial pixels.
                using (var bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb))
                using (var gDest = Graphics.FromImage(bitmap))
                {
                    // 複数の画像を重ねて描画する
                    foreach (var image in images)
                    {
                        var rect = new Rectangle(0, 0, image.Width, image.Height);
                        // Each image is drawn at its own size from (0,0), so later images in the
                        // list cover earlier ones where they overlap.
                        gDest.DrawImage(image, rect, rect, GraphicsUnit.Pixel);
                    }

                    // ビットマップ データをバイト配列に変換
                    using (var stream = new MemoryStream())
                    {
                        bitmap.Save(stream, ImageFormat.Bmp);
                        return stream.ToArray();
                    }
                }
            }
            finally
            {
                // リソースを開放
                foreach (var image in images)
                {
                    image.Dispose();
                }
                images.Clear();
            }
        }

        /// <summary>
        /// バッファからビットマップを作成する
        /// </summary>
        private static Bitmap CreateBitmap(byte[] bytes)
        {
            Bitmap bitmap;
            // GDI+ reads from the stream for the bitmap's lifetime, so it is left open.
            // A MemoryStream holds no unmanaged resources and is reclaimed with the bitmap.
            var ms = new MemoryStream(bytes);
            bitmap = new Bitmap(ms);
            // Bitmaps in other pixel formats are returned as decoded.
            if (bitmap.PixelFormat == PixelFormat.Format32bppRgb)
            {
                // The using disposes the source bitmap once its pixels are copied, so the caller
                // only ever owns the returned bitmap.
                using (var image8bbp = bitmap)
                {
                    var bp = new Bitmap(image8bbp.Width, image8bbp.Height, PixelFormat.Format32bppArgb);
                    BitmapData data8bbp = null, data16bbp = null;
                    try
                    {
                        var rectCommon = new Rectangle(0, 0, image8bbp.Width, image8bbp.Height);
                        data8bbp = image8bbp.LockBits(rectCommon, ImageLockMode.ReadOnly, image8bbp.PixelFormat);
                        data16bbp = bp.LockBits(rectCommon, ImageLockMode.WriteOnly, bp.PixelFormat);
                        // Both bitmaps use 4 bytes per pixel and have the same size, so the source
                        // buffer of Stride times Height bytes fits the destination buffer.
                        int imageBytes = data8bbp.Stride * data8bbp.Height;
                        CopyMemory(data16bbp.Scan0, data8bbp.Scan0, (uint)imageBytes);
                        return bp;
                    }
                    finally
                    {
                        // Both buffers are unlocked before the new bitmap is used, which GDI+
                        // requires before the bitmap can be drawn.
                        image8bbp.UnlockBits(data8bbp);
                        bp.UnlockBits(data16bbp);
                    }
                }
            }
            return bitmap;
        }
    }
}
