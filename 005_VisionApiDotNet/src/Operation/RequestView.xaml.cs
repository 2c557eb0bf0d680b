using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using VisionApiDotNet.Operation.Presets;

namespace VisionApiDotNet.Operation
{
    /// <summary>
    /// RequestViewのインタラクション ロジック
    /// </summary>
    public partial class RequestView : UserControl
    {
        /// <summary>
        /// JSON以外のボディ. 画面には出さず、そのまま返す.
        /// </summary>
        byte[] requestBodyBinary;

        public RequestView()
        {
            InitializeComponent();
            // Group titles and separators (null) of the preset list are not selectable requests.
            RequestPresetComboBox.ItemsSource = new RequestPresetCreator().Create(ClientType.APITester).Where(p => p != null && !p.IsGroup).ToList();
        }

        /// <summary>
        /// 要求ヘッダ. The combo box indexes are the enum values, so their item order follows the enums.
        /// </summary>
        public CommRequestHeaderObject RequestHeader
        {
            get
            {
                return new CommRequestHeaderObject()
                {
                    ClientType = (ClientType)RequestClientTypeComboBox.SelectedIndex,
                    Method = (CommMethod)RequestMethodComboBox.SelectedIndex,
                    Uri = RequestUriTextBox.Text,
                    ContentType = (ContentType)RequestContentTypeComboBox.SelectedIndex,
                    Agent = RequestAgentTextBox.Text,
                };
            }
            set
            {
                // History rows without a request (messages) hand in null and keep the defaults.
                if (value == null)
                {
                    return;
                }
                RequestClientTypeComboBox.SelectedIndex = (int)value.ClientType;
                RequestMethodComboBox.SelectedIndex = (int)value.Method;
                RequestUriTextBox.Text = value.Uri;
                RequestContentTypeComboBox.SelectedIndex = (int)value.ContentType;
                RequestAgentTextBox.Text = value.Agent;
            }
        }

        /// <summary>
        /// 要求ボディ.
        /// </summary>
        public CommRequestBodyObject RequestBody
        {
            get { return new CommRequestBodyObject() { JSON = RequestBodyTextBox.Text, Binary = requestBodyBinary }; }
            set
            {
                RequestBodyTextBox.Text = value?.JSON;
                requestBodyBinary = value?.Binary;
            }
        }

        /// <summary>
        /// BMP等の画像バイナリから画像を作る. nullや空ならnull、読めない画像なら例外.
        /// </summary>
        public static BitmapImage CreateBitmapImage(byte[] binary)
        {
            if (binary == null || binary.Length == 0)
            {
                return null;
            }
            var image = new BitmapImage();
            using (var stream = new MemoryStream(binary))
            {
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
            }
            image.Freeze();
            return image;
        }

        private void RequestPresetComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (RequestPresetComboBox.SelectedItem is not RequestPreset preset)
            {
                return;
            }
            RequestHeader = new CommRequestHeaderObject()
            {
                ClientType = (ClientType)RequestClientTypeComboBox.SelectedIndex,
                Method = preset.Method,
                Uri = preset.Uri,
                ContentType = preset.ContentType,
                Agent = preset.Agent,
            };
            RequestBody = new CommRequestBodyObject() { JSON = preset.BodyText, Binary = preset.BodyBitmapImage };
        }
    }
}
