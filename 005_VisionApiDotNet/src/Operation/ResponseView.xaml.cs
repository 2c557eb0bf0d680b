/*
 * Shows a stored request/response pair in a WPF panel. ShowResponse picks a content type from the
 * response header, or guesses it from the body, then renders the body as formatted JSON, a bitmap,
 * SVG text, Base64 text or a list of thumbnails. The thumbnail case hands the raw bytes to
 * WriteThumbnails, which reads a trailing general footer and then walks the buffer from the start,
 * pulling out one bitmap and one fixed-size footer per record with PtrToStructure. The view-model
 * properties below write straight into the named XAML controls and also switch their visibility.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VisionApiDotNet.Common;
using VisionApiDotNet.History;

namespace VisionApiDotNet.Operation
{
    /// <summary>
    /// ResponseViewのインタラクション ロジック
    /// </summary>
    public partial class ResponseView : UserControl
    {
        static Window ParentWindow { get { return Application.Current.MainWindow; } }

        #region ViewModel Property
        string ResponseUri { get { return ResponseUriTextBox.Text; } set { ResponseUriTextBox.Text = value; } }
        /// <summary>
        /// Casts the combo box index to and from the enum, so the combo items must be listed in the
        /// same order as the ContentType values.
        /// </summary>
        ContentType ResponseContentType
        {
            get
            {
                return (ContentType)ResponseContentTypeComboBox.SelectedIndex;
            }
            set
            {
                ResponseContentTypeComboBox.SelectedIndex = (int)value;
            }
        }
        string ResponseAgent { get { return ResponseAgentTextBox.Text; } set { ResponseAgentTextBox.Text = value; } }
        string ResponseStatus { get { return ResponseStatusTextBox.Text; } set { ResponseStatusTextBox.Text = value; } }
        string ResponseBodyText
        {
            get
            {
                return ResponseBodyTextBox.Text;
            }
            set
            {
                ResponseBodyTextBox.Text = value;
                // The text box collapses for a null or empty value, so callers that want it shown
                // even when empty set Visibility themselves afterwards.
                ResponseBodyTextBox.Visibility = !string.IsNullOrEmpty(value) ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        byte[] responseBodyBitmapImage;
        byte[] ResponseBodyBitmapImage
        {
            get
            {
                return responseBodyBitmapImage;
            }
            set
            {
                // Keeps the raw bytes even when they cannot be decoded. In that case the image
                // source is cleared, but the control stays visible because visibility depends only
                // on the array being non-null.
                responseBodyBitmapImage = value;
                try
                {
                    ResponseBodyImage.Source = RequestView.CreateBitmapImage(value);
                }
                catch
                {
                    ResponseBodyImage.Source = null;
                }
                ResponseBodyImage.Visibility = value != null ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        #endregion ViewModel Property

        public ResponseView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns without changing anything when there is neither a header nor a body it can
        /// classify. In the body-only branch the URI, agent and status boxes keep their earlier
        /// values, so the thumbnail test below reads the URI that is already in the box.
        /// </summary>
        public void ShowResponse(HistoryResponseObject historyResponse)
        {
            var response = historyResponse.CommResponse;
            
            //comm_responseがnullならrevisionのみ
            ContentType contentType;
            if(response?.Header != null)
            {
                ResponseUri = response.Header.Uri;
                ResponseContentType = response.Header.ContentType;
                ResponseAgent = response.Header.Agent;
                ResponseStatus = response.Header.ResponseStatus.ToString();
                contentType = response.Header.ContentType;
            }
            else if(response?.Body != null)
            {
                if (!string.IsNullOrEmpty(response.Body.JSON))
                    contentType = ContentType.JSON;
                else if (response.Body.Binary != null)
                    contentType = ContentType.BINARY;
                else
                    return;
            }
            else
                return;       

            // Clears earlier thumbnails and hides the scroll viewer and count header first, so
            // that only the thumbnail branch shows them again.
            ResponseBodyScrollPanel.Children.Clear();

            ResponseBodyScrollViewer.Visibility = Visibility.Collapsed;
            ResponseBodyHeaderText.Visibility = Visibility.Collapsed;

            switch (contentType)
            {
                case ContentType.JSON:
                    ResponseBodyText = JsonFormatter.Format(response.Body.JSON);
                    // Shown explicitly because the ResponseBodyText setter collapses the box when
                    // the formatted text is empty.
                    ResponseBodyTextBox.Visibility = Visibility.Visible;
                    ResponseBodyBitmapImage = null;
                    break;

                // A stored history image takes priority over the bytes in the response body.
                case ContentType.BMP:
                    //履歴画像があるならそちらを優先で表示する
                    if (historyResponse.HistoryBinary != null)
                        ResponseBodyBitmapImage = historyResponse.HistoryBinary;
                    else
                        ResponseBodyBitmapImage = response.Body.Binary;
                    ResponseBodyImage.Visibility = Visibility.Visible;
                    ResponseBodyText = string.Empty;
                    break;

                // SVG bytes are decoded as text with the process default encoding, so non-ASCII
                // content depends on that encoding.
                case ContentType.SVG:
                    //履歴データがあるならそちらを優先で表示する
                    if (historyResponse.HistoryBinary != null)
                        ResponseBodyText = Encoding.Default.GetString(historyResponse.HistoryBinary);
                    else
                    {
                        if (response.Body.Binary == null)
                            ResponseBodyText = "(svgは空でした)";
                        else
                            ResponseBodyText = Encoding.Default.GetString(response.Body.Binary);
                    }
                    ResponseBodyTextBox.Visibility = Visibility.Visible;
                    ResponseBodyBitmapImage = null;
                    break;

                case ContentType.BINARY:
                    // Only a thumbnail-history URI with a non-null body is parsed as thumbnails; a
                    // malformed buffer raises InvalidDataException out of this method.
                    if (response.Body.Binary != null && ResponseUri.Contains("VisionApiService/history/thumbnails"))
                    {
                        WriteThumbnails(response.Body.Binary, out var generalFooter, out var imageBinaries, out var footers);

                        ResponseBodyScrollPanel.Children.Clear();
                        ResponseBodyText = string.Empty;
                        ResponseBodyTextBox.Visibility = Visibility.Collapsed;
                        ResponseBodyBitmapImage = null;

                        // The header shows MaxCount from the footer, while the loop shows as many
                        // images as the footer's Number field produced.
                        ResponseBodyHeaderText.Text = $"サムネイル数={generalFooter.MaxCount}";
                        ResponseBodyHeaderText.Visibility = Visibility.Visible;

                        if (imageBinaries.Count > 0)
                        {
                            for (int i = 0; i < imageBinaries.Count; i++)
                            {
                                var image = new ThumbnailImage();
                                // Numbers count down while each image is inserted at the front.
                                // With 3 images, i=0 gets 2, i=1 gets 1 and i=2 gets 0, so the
                                // panel ends up reading 0, 1, 2 from the top, with the last parsed
                                // record first.
                                image.Number = imageBinaries.Count - i - 1;
                                image.ImageSource = RequestView.CreateBitmapImage(imageBinaries[i]);

                                var revisionInfo = footers[i].Extension.RevisionInfo;

                                image.Path = $"Task[{revisionInfo.HistoryTargetRoutine}].Input.History[{revisionInfo.HistoryTargetIndex}]";
                                image.MasterRevision = revisionInfo.MasterRevision;
                                image.HistoryRevision = revisionInfo.HistoryRevision;

                                // Judgement 0 gives a green-yellow background and any other value
                                // gives violet. The next line copies the System.Drawing colour
                                // into a WPF brush.
                                var backgroundColor = footers[i].Extension.Judgement == 0 ? System.Drawing.Color.GreenYellow : System.Drawing.Color.Violet;
                                image.Color = new SolidColorBrush(Color.FromArgb(backgroundColor.A, backgroundColor.R, backgroundColor.G, backgroundColor.B));
                                // Time holds the raw bits of a double OLE Automation date. It is
                                // reinterpreted as a double and then converted, so a fraction of
                                // .5 gives noon of that day.
                                var dotnetDateTime = DateTime.FromOADate(BitConverter.Int64BitsToDouble(footers[i].Extension.Time));
                                image.Date = dotnetDateTime.ToString("yyyy.MM.dd HH:mm:ss");

                                ResponseBodyScrollPanel.Children.Insert(0, image);
                                ResponseBodyScrollViewer.Visibility = Visibility.Visible;
                            }
                        }
                        else
                        {
                            // When the footer reports no records, the raw buffer is shown as
                            // Base64 instead.
                            ResponseBodyText = Convert.ToBase64String(response.Body.Binary);
                            ResponseBodyTextBox.Visibility = Visibility.Visible;
                            ResponseBodyBitmapImage = null;
                        }

                        break;
                    }
                    else
                        //BINARYはそのままではただのデータ表示しかできないためBASE64で表示
                        ResponseBodyText = Convert.ToBase64String(response.Body.Binary ?? new byte[0]);
                    ResponseBodyTextBox.Visibility = Visibility.Visible;
                    ResponseBodyBitmapImage = null;
                    break;

                default:
                    // Reached after the panel has already been cleared, so an unknown type leaves
                    // the body area empty.
                    throw new ArgumentOutOfRangeException();
            }
        }

        #region ThumbnailBinaryParse

        /// <summary>
        /// All footer structs use sequential layout with Pack=1, so their sizes equal the sum of
        /// their fields. This one is 13 ints, or 52 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        struct ThumbnailFooter
        {
            public int Format;
            public int Width;
            public int Height;
            public int BytePerPixel;
            public int Size;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst=8)]
            public int[] Reserved;
        }
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct HistoryThumbnailRevisionInfo
        {
            public Int32 HistoryTargetRoutine;
            public Int32 HistoryTargetIndex;
            public Int64 HistoryRevision;
            public Int64 MasterRevision;
        }
        /// <summary>
        /// 8 + 4 + 24 (revision info) + 36 reserved = 72 bytes, so ThumbnailHistoryFooter totals
        /// 124 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct ExtensionFooter
        {
            public Int64 Time;
            public Int32 Judgement;
            public HistoryThumbnailRevisionInfo RevisionInfo;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
            public Int32[] Reserved;
        }
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        struct ThumbnailHistoryFooter
        {
            public ThumbnailFooter Thumbnail;
            public ExtensionFooter Extension;
        }
        /// <summary>
        /// 12 ints, or 48 bytes, read from the very end of the buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential,Pack=1)]
        struct GeneralFooter
        {
            public Int32 Version;
            public Int32 GeneralFooterSize;
            public Int32 FooterSize;
            public Int32 Number;
            public Int32 MaxCount;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
            public Int32[] Reserved;
        }
        /// <summary>
        /// The 2-byte signature plus the 4-byte file size, 6 bytes in total, which is the start of
        /// a bitmap file header.
        /// </summary>
        [StructLayout(LayoutKind.Sequential,Pack=1)]
        struct BitMapHeader
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public Byte[] BM;
            public Int32 BitmapFileSize;
        }
        /// <summary>
        /// Requires offset + struct size to lie within the array, and throws InvalidDataException
        /// otherwise, including for arrays shorter than the struct. The array is pinned only while
        /// the bytes are copied into a new struct and is unpinned in finally even if marshalling
        /// fails.
        /// </summary>
        Type PtrToStructure<Type>(byte[] binary, int offset = 0)
        {
            Type value;
            if (binary == null || offset < 0 || offset > binary.Length - Marshal.SizeOf(typeof(Type)))
                throw new InvalidDataException();
            var gch = GCHandle.Alloc(binary, GCHandleType.Pinned);
            try
            {
                value = (Type)Marshal.PtrToStructure(gch.AddrOfPinnedObject() + offset, typeof(Type));
            }
            finally
            {
                gch.Free();
            }

            return value;
        }

        /// <summary>
        /// Expects one bitmap file followed straight away by its 124-byte footer for each of
        /// generalFooter.Number records, read in order from offset 0. A zero or negative Number
        /// yields empty lists.
        /// </summary>
        void WriteThumbnails(byte[] binary, out GeneralFooter generalFooter, out List<byte[]> imageBinaries, out List<ThumbnailHistoryFooter> footers)
        {
            //終端にGeneralFooter、その前に常にnumber数のThumbnailHistoryFooterが固まって
            //ているため、まず終端から、footerの数を調べるとその先の各イメージデータの終端footerの読み込みが容易
            var generalFooterSize = Marshal.SizeOf(typeof(GeneralFooter));
            // A buffer shorter than 48 bytes gives a negative position, which PtrToStructure
            // rejects.
            var generalFooterPosition = (Int32)binary.Length - generalFooterSize;
            generalFooter = PtrToStructure<GeneralFooter>(binary, generalFooterPosition);

            imageBinaries = new List<byte[]>();
            footers = new List<ThumbnailHistoryFooter>();

            // The stream only reads sequentially through the array; its position always sits at
            // the start of the next record.
            using (var writer = new MemoryStream(binary))
            {
                for (var i = 0; i < generalFooter.Number; i++)
                {
                    var imageHeaderPosition = writer.Position;

                    //bitmapヘッダ取得
                    var bitMapHeaderSize = Marshal.SizeOf<BitMapHeader>();
                    var footerSize = Marshal.SizeOf<ThumbnailHistoryFooter>();
                    // At least the 6-byte bitmap header must remain before it is read.
                    if (writer.Length - imageHeaderPosition < bitMapHeaderSize)
                        throw new InvalidDataException();
                    var bitMapHeaderBinary = new byte[bitMapHeaderSize];
                    writer.Read(bitMapHeaderBinary, 0, bitMapHeaderBinary.Length);
                    var bitMapHeader = PtrToStructure<BitMapHeader>(bitMapHeaderBinary, 0);
                    // The size is checked in long arithmetic so a huge value cannot overflow. For
                    // example, a record at position 0 with BitmapFileSize 1000 needs 1124 bytes
                    // remaining for the image and its footer.
                    if (bitMapHeader.BitmapFileSize < bitMapHeaderSize ||
                        (long)bitMapHeader.BitmapFileSize + footerSize > writer.Length - imageHeaderPosition)
                        throw new InvalidDataException();

                    //読み込み位置をヘッダ開始に戻してimageサイズだけ読み込む
                    writer.Position = imageHeaderPosition;
                    // The read starts again at the record start, so the copied bytes include the 6
                    // header bytes and form a complete bitmap file.
                    var imageBinary = new byte[bitMapHeader.BitmapFileSize];
                    writer.Read(imageBinary, 0, imageBinary.Length);

                    imageBinaries.Add(imageBinary);

                    var footerBinary = new byte[footerSize];
                    // The footer is read right after the image, which leaves the stream positioned
                    // at the next record.
                    writer.Read(footerBinary, 0, footerBinary.Length);
                    var footer = PtrToStructure<ThumbnailHistoryFooter>(footerBinary, 0);

                    footers.Add(footer);
                }
            }
        }
        #endregion
    }
}
