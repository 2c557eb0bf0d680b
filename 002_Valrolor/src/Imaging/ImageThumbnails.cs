/*
 * Produces a size-capped PNG thumbnail from a seekable image stream, keeping nothing in shared
 * state. It reads the first frame's pixel size, decodes once with the longest side limited to
 * maximumDimension, then re-encodes at shrinking sizes until the PNG fits in maximumBytes. The
 * stream position is always put back to where the caller left it.
 */
using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Valrolor.Imaging
{
	/// <summary>
	/// Génération bornée de miniatures sans conserver les miniatures en mémoire globale.
	/// </summary>
	public static class ImageThumbnails
	{
		public static byte[] CreatePng(Stream source, int maximumDimension, int maximumBytes)
		{
			if (source is null) throw new ArgumentNullException(nameof(source));
			if (!source.CanRead || !source.CanSeek) throw new ArgumentException("Flux lisible et repositionnable requis.", nameof(source));
			if (maximumDimension < 1 || maximumDimension > 4096) throw new ArgumentOutOfRangeException(nameof(maximumDimension));
			if (maximumBytes < 1024) throw new ArgumentOutOfRangeException(nameof(maximumBytes));
			// Saved so the metadata read and the full decode can both start from the same offset,
			// and so the caller gets it back in the finally block.
			long originalPosition = source.Position;
			try
			{
				// DelayCreation with no cache reads only what is needed for the first frame's
				// pixel dimensions; the stream is then rewound for the real decode.
				BitmapSource metadata = BitmapDecoder.Create(source, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
				int sourceWidth = metadata.PixelWidth;
				int sourceHeight = metadata.PixelHeight;
				source.Position = originalPosition;
				BitmapImage decoded = new();
				decoded.BeginInit();
				decoded.CacheOption = BitmapCacheOption.OnLoad;
				decoded.StreamSource = source;
				// Only the longest side is constrained, so the decoder keeps the aspect ratio;
				// Math.Min avoids upscaling images already smaller than the limit.
				if (sourceWidth >= sourceHeight) decoded.DecodePixelWidth = Math.Min(sourceWidth, maximumDimension);
				else decoded.DecodePixelHeight = Math.Min(sourceHeight, maximumDimension);
				decoded.EndInit();
				decoded.Freeze();
				int size = Math.Max(decoded.PixelWidth, decoded.PixelHeight);
				// Each pass encodes at the current longest side and, if too large, retries at
				// three quarters of it, e.g. 1000, 750, 562, 421; the loop stops once size reaches
				// 1 without encoding that size.
				do
				{
					BitmapSource candidate = decoded;
					if (size < Math.Max(decoded.PixelWidth, decoded.PixelHeight))
					{
						double scale = (double) size / Math.Max(decoded.PixelWidth, decoded.PixelHeight);
						candidate = new TransformedBitmap(decoded, new ScaleTransform(scale, scale));
						candidate.Freeze();
					}
					using MemoryStream encoded = new();
					PngBitmapEncoder encoder = new();
					encoder.Frames.Add(BitmapFrame.Create(candidate));
					encoder.Save(encoded);
					if (encoded.Length <= maximumBytes) return encoded.ToArray();
					size = Math.Max(1, size * 3 / 4);
				}
				while (size != 1);

				// Last attempt: scales both axes to a single pixel; if even this PNG exceeds
				// maximumBytes, InvalidDataException is thrown.
				TransformedBitmap smallest = new(decoded, new ScaleTransform(1d / decoded.PixelWidth, 1d / decoded.PixelHeight));
				using MemoryStream smallestEncoded = new();
				PngBitmapEncoder smallestEncoder = new();
				smallestEncoder.Frames.Add(BitmapFrame.Create(smallest));
				smallestEncoder.Save(smallestEncoded);
				if (smallestEncoded.Length > maximumBytes) throw new InvalidDataException("Miniature PNG trop volumineuse.");
				return smallestEncoded.ToArray();
			}
			finally
			{
				source.Position = originalPosition;
			}
		}
	}
}
