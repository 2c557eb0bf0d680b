/*
 * Turns a history response into a WPF cell element: JSON text, a thumbnail image, or Base64 text.
 * Convert first settles the content type. It takes it from the header when there is one, otherwise
 * from which body part is filled. It then builds a TextBlock or Image whose tooltips stay open for
 * a long time. Conversion is one-way, since ConvertBack throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using VisionApiDotNet.Common;
using VisionApiDotNet.Operation;

namespace VisionApiDotNet.History.Converters
{
	public class ResponseToBodyCellConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// A value that is not a response with a body is returned as is.
			if (!(value is HistoryResponseObject resObj) || resObj.CommResponse?.Body == null)
				return value;

			ContentType contentType;

			// The header's type wins even if the body holds the other kind. Without a header, JSON
			// is checked before Binary, so a body holding both counts as JSON.
			if (resObj.CommResponse.Header != null)
				contentType = resObj.CommResponse.Header.ContentType;
			else if (!string.IsNullOrEmpty(resObj.CommResponse.Body.JSON))
				contentType = ContentType.JSON;
			else if (resObj.CommResponse.Body.Binary != null)
				contentType = ContentType.BINARY;
			else
				return value;

			switch (contentType)
			{
				case ContentType.JSON:
				{
					var str = resObj.CommResponse.Body.JSON;
					if (string.IsNullOrEmpty(str))
						return null;

					var prettyStr = JsonFormatter.Format(str);
					// The cell shows the raw JSON, while the tooltip shows the form produced by
					// JsonFormatter.
					return CreateTextBlock(str, prettyStr);
				}
				case ContentType.BMP:
				{
					//ログ用にBinaryHistoryを残す様改修したため、BinaryDataが存在している場合はそちらを参照する
					if (resObj.CommResponse.Body.Binary != null)
					{
						try
						{
							var imageSource = RequestView.CreateBitmapImage(resObj.CommResponse.Body.Binary);
							return CreateImage(imageSource);
						}
						catch
						{
							// Any failure to build the bitmap leaves the cell empty instead of
							// throwing.
							return null;
						}
					}
					else if (resObj.CommResponse.Body.SharedMemorySize != 0)
					{
						// Reached only when Binary is null and SharedMemorySize is nonzero; the
						// image is then built from HistoryBinary.
						try
						{
							var imageSource = RequestView.CreateBitmapImage(resObj.HistoryBinary);
							return CreateImage(imageSource);
						}
						catch
						{
							return null;
						}
					}
					return null;
				}
				case ContentType.SVG:
					// SVG bodies are not rendered and give an empty cell.
					return null;
				case ContentType.BINARY:
				{
					if (resObj.CommResponse.Body.Binary == null)
						return null;

					// A 1048576-byte payload is still shown as Base64, while a 1048577-byte one
					// gets the fixed notice.
					string binStr;
					//1MB以上のデータは省略する
					if (resObj.CommResponse.Body.Binary.Length <= 1048576)
						binStr = System.Convert.ToBase64String(resObj.CommResponse.Body.Binary);
					else
						binStr = "バイナリデータのサイズが1MBを超えるため、ログ表示は省略されます";
					return CreateTextBlock(binStr, binStr);
				}
				default:
					// Any other ContentType value throws here.
					throw new ArgumentOutOfRangeException();
			}
		}

		private static TextBlock CreateTextBlock(string text, string toolTip)
		{
			var text4Ret = new TextBlock
			{
				Text = text,
				VerticalAlignment = VerticalAlignment.Top,
				TextWrapping = TextWrapping.Wrap
			};
			text4Ret.ToolTip = new ToolTip { Content = toolTip };
			// ShowDuration is in milliseconds, so the tooltip stays open for about 100 seconds.
			ToolTipService.SetShowDuration(text4Ret, 100000);
			return text4Ret;
		}

		private static System.Windows.Controls.Image CreateImage(ImageSource imageSource)
		{
			var image = new System.Windows.Controls.Image
			{
				Width = 64,
				Height = 64,
				Source = imageSource,
				Stretch = Stretch.Uniform,
				HorizontalAlignment = HorizontalAlignment.Left
			};
			// The tooltip shows the same source at 640x640 as an enlarged preview of the 64x64
			// thumbnail.
			image.ToolTip = new ToolTip
			{
				Content = new System.Windows.Controls.Image
				{
					Width = 640,
					Height = 640,
					Source = imageSource,
					Stretch = Stretch.Uniform
				}
			};
			ToolTipService.SetShowDuration(image, 100000);
			return image;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
