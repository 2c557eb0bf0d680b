/*
 * A WPF user control that sends image-folder settings to a service through CommMarshalObject and
 * shows the reply. The request URI, client type and agent are read straight from the form
 * controls. Process appends a relative path to the URI, passes it through ConvertUri (an identity
 * function by default), builds a JSON request and calls CommMarshalObject.Process synchronously.
 * ShowResponse then copies the reply header into the response fields. CommMarshalObject must be
 * assigned before either set button is clicked.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

using Newtonsoft.Json.Linq;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace VisionApiDotNet.Image
{
    /// <summary>
    /// InputImageView.xaml の相互作用ロジック
    /// </summary>
    public partial class InputImageView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// 通信管理オブジェクト
        /// </summary>
        public ICommMarshalObject CommMarshalObject { get; set; }

        /// <summary>
        /// 接続種別
        /// </summary>
        public ClientType RequestClientType
        {
            // The cast relies on the combo box items being in the same order as the ClientType
            // values; with nothing selected, SelectedIndex is -1.
            get { return (ClientType)this.RequestClientTypeComboBox.SelectedIndex; }
            set { this.RequestClientTypeComboBox.SelectedIndex = (int)value; }
        }

        /// <summary>
        /// リクエストURI
        /// </summary>
        public string RequestUri
        {
            // Uses Text rather than the selected item, so a URI the user typed that is not in the
            // list is still used.
            get { return this.RequestUriComboBox.Text; }
            set { this.RequestUriComboBox.Text = value; }
        }

        /// <summary>
        /// リクエストエージェント
        /// </summary>
        public string RequestAgent
        {
            get { return this.RequestAgentTextBox.Text; }
            set { this.RequestAgentTextBox.Text = value; }
        }

        /// <summary>
        /// デフォルトのURIをリストに設定する
        /// </summary>
        public void SetUriList()
        {
            // Each call appends entries, so calling this twice lists every URI twice. The eight
            // entries differ only in their numeric path segment.
            this.RequestUriComboBox.Items.Add("interDomain://vision/0/VisionApiService/");
            this.RequestUriComboBox.Items.Add("interDomain://vision/1/VisionApiService/");
            this.RequestUriComboBox.Items.Add("interDomain://vision/2/VisionApiService/");
            this.RequestUriComboBox.Items.Add("interDomain://vision/3/VisionApiService/");
            this.RequestUriComboBox.Items.Add("interDomain://vision/4/VisionApiService/");
            this.RequestUriComboBox.Items.Add("interDomain://vision/5/VisionApiService/");
            this.RequestUriComboBox.Items.Add("interDomain://vision/6/VisionApiService/");
            this.RequestUriComboBox.Items.Add("interDomain://vision/7/VisionApiService/");
        }

        /// <summary>
        /// 画像ベースフォルダーのパス
        /// </summary>
        private string BaseFolderPath
        {
            // These properties are backed directly by text boxes, so the form controls are the
            // only store for these values.
            get { return this.BaseFolderPathTextBox.Text; }
            set { this.BaseFolderPathTextBox.Text = value; }
        }

        /// <summary>
        /// 画像フォルダーのパス
        /// </summary>
        private string ImageFolderPath
        {
            get { return this.ImageFolderPathTextBox.Text; }
            set { this.ImageFolderPathTextBox.Text = value; }
        }

        /// <summary>
        /// レスポンスURI
        /// </summary>
        private string ResponseUri
        {
            get { return this.ResponseUriTextBox.Text; }
            set { this.ResponseUriTextBox.Text = value; }
        }

        /// <summary>
        /// レスポンスコンテントタイプ
        /// </summary>
        private ContentType ResponseContentType
        {
            // Same ordering rule as RequestClientType: the combo box items must follow the
            // ContentType values.
            get { return (ContentType)this.ResponseContentTypeComboBox.SelectedIndex; }
            set { this.ResponseContentTypeComboBox.SelectedIndex = (int)value; }
        }

        /// <summary>
        /// レスポンスエージェント
        /// </summary>
        private string ResponseAgent
        {
            get { return this.ResponseAgentTextBox.Text; }
            set { this.ResponseAgentTextBox.Text = value; }
        }

        /// <summary>
        /// レスポンスステータス
        /// </summary>
        private string ResponseStatus
        {
            get { return this.ResponseStatusTextBox.Text; }
            set { this.ResponseStatusTextBox.Text = value; }
        }

        /// <summary>
        /// URIの変換処理
        /// </summary>
        public Func<string, string> ConvertUri { get; set; } = new Func<string, string>((uri) => { return uri; });

        /// <summary>
        /// イニシャライザ
        /// </summary>
        public InputImageView()
        {
            // Must run before any property above is used, because they all read the named controls
            // it creates.
            this.InitializeComponent();
        }

        /// <summary>
        /// レスポンスの表示
        /// </summary>
        /// <param name="response">レスポンスオブジェクト</param>
        private void ShowResponse(CommResponseObject response)
        {
            // Requires a non-null response with a non-null Header; otherwise it throws
            // NullReferenceException.
            this.ResponseUri = response.Header.Uri;
            this.ResponseContentType = response.Header.ContentType;
            this.ResponseAgent = response.Header.Agent;
            this.ResponseStatus = response.Header.ResponseStatus.ToString();
        }

        /// <summary>
        /// パスの区切り文字列を変換する
        /// </summary>
        /// <param name="inStr">変換元文字列</param>
        /// <returns>変換後文字列</returns>
        private string ConvertPathDelimiter(string inStr)
        {
            // Collapses doubled backslashes first, then turns every backslash into a forward
            // slash, so C:\\img\a becomes C:/img/a.
            return inStr.Replace("\\\\", "\\").Replace("\\", "/");
        }

        /// <summary>
        /// 基底フォルダーパスを設定する
        /// </summary>
        /// <param name="baseFolderPath">基底フォルダーパス</param>
        private void SetBaseFolderPath(string baseFolderPath, bool isAbsolutePath)
        {
            // isAbsolutePath is sent as the string "true" or "false", not as a JSON boolean.
            JObject body = new JObject()
            {
                ["schemaType"] = "TestImageBaseFolder",
                ["basePath"] = baseFolderPath,
                ["isAbsolutePath"] = isAbsolutePath ? "true" : "false",
            };
            // "imageBaseFolder" is appended to RequestUri by Process, which sends the request and
            // waits for the reply before it is shown.
            var response = this.Process(CommMethod.POST, "imageBaseFolder", body);
            this.ShowResponse(response);
        }

        /// <summary>
        /// 画像フォルダーパスを設定する
        /// </summary>
        /// <param name="imageFolderPath">画像フォルダーパス</param>
        private void SetImageFolderPath(string imageFolderPath)
        {
            JObject body = new JObject()
            {
                ["schemaType"] = "TestImageFolder",
                ["path"] = imageFolderPath
            };
            // Sends the image folder setting to the "imageFolder" path under RequestUri, then
            // shows the reply.
            var response = this.Process(CommMethod.POST, "imageFolder", body);
            this.ShowResponse(response);
        }

        /// <summary>
        /// 処理を行う
        /// </summary>
        /// <param name="method">メソッド</param>
        /// <param name="uri">URI</param>
        /// <param name="body">ボディ</param>
        private CommResponseObject Process(CommMethod method, string uri, JObject body)
        {
            // URIの生成
            string commUri = this.RequestUri;
            // Ensures exactly one separator before the appended path, so ".../VisionApiService"
            // and ".../VisionApiService/" both give ".../VisionApiService/imageFolder".
            if (!commUri.EndsWith("/")) { commUri += "/"; }
            commUri += uri;
            // 送信対象オブジェクトの生成
            CommRequestObject comm = new CommRequestObject()
            {
                Header = new CommRequestHeaderObject()
                {
                    ClientType = this.RequestClientType,
                    Method = method,
                    Uri = this.ConvertUri(commUri),
                    ContentType = ContentType.JSON,
                    Agent = this.RequestAgent
                },
                Body = new CommRequestBodyObject()
                {
                    JSON = body.ToString()
                }
            };
            // 処理の実行
            CommResponseObject response;
            // The call's return value is not used; only the out parameter is returned.
            this.CommMarshalObject.Process(comm, out response);
            // 結果の返却
            return response;
        }

        /// <summary>
        /// [画像ベースフォルダー参照]ボタンクリック時の処理
        /// </summary>
        /// <param name="sender">送信元</param>
        /// <param name="e">イベントデータ</param>
        private void BaseFolderPathButton_Click(object sender, RoutedEventArgs e)
        {
            // Picking a folder only fills the text box; nothing is sent until the set button is
            // clicked. Cancelling leaves the current path unchanged.
            using (var dialog = new CommonOpenFileDialog() { RestoreDirectory = true, IsFolderPicker = true })
            {
                // フォルダー選択ダイアログを開く
                if (dialog.ShowDialog() != CommonFileDialogResult.Ok) { return; }

                // ダイアログの選択結果をパスに反映
                this.BaseFolderPath = dialog.FileName;
            }
        }

        /// <summary>
        /// [画像ベースフォルダーパス設定]ボタンクリック時の処理
        /// </summary>
        /// <param name="sender">送信元</param>
        /// <param name="e">イベントデータ</param>
        private void SetBaseFolderPath_Click(object sender, RoutedEventArgs e)
        {
            // An empty base folder path is not sent.
            if (string.IsNullOrEmpty(this.BaseFolderPath)) { return; }            

            // Index 0 means absolute. Any other index, including -1 when nothing is selected, is
            // sent as a relative path.
            bool isAbsolutePath = this.IsAbsolutePathComboBox.SelectedIndex == 0;
            this.SetBaseFolderPath(this.ConvertPathDelimiter(this.BaseFolderPath), isAbsolutePath);
        }

        /// <summary>
        /// [画像フォルダーパス設定]ボタンクリック時の処理
        /// </summary>
        /// <param name="sender">送信元</param>
        /// <param name="e">イベントデータ</param>
        private void SetImageFolderPath_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the base folder handler, this has no empty check, so an empty path is sent as
            // an empty string.
            this.SetImageFolderPath(this.ConvertPathDelimiter(this.ImageFolderPath));
        }
    }
}
