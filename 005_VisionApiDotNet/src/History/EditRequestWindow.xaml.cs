/*
 * Dialog for editing a stored request. Header and body pass straight through to the embedded
 * RequestView, a response can be shown in ResponseView, and OK closes the dialog with DialogResult
 * true.
 */
using System.Windows;
using Newtonsoft.Json;
using VisionApiDotNet.Common;

namespace VisionApiDotNet.History
{
	/// <summary>
	/// EditRequestWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class EditRequestWindow
	{
		/// <summary>
		/// CommRequestHeader
		/// </summary>
		public CommRequestHeaderObject RequestHeader
		{
			// No copy is kept in the window; reads and writes go directly to RequestView.
			get => RequestView.RequestHeader;
			set => RequestView.RequestHeader = value;
		}

		/// <summary>
		/// CommRequestBody
		/// </summary>
		public CommRequestBodyObject RequestBody
		{
			get => RequestView.RequestBody;
			set => RequestView.RequestBody = value;
		}

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public EditRequestWindow()
		{
			InitializeComponent();
		}

		/// <summary>
		/// レスポンス表示
		/// </summary>
		/// <param name="response"></param>
		public void ShowResponse(HistoryResponseObject response)
		{
			// Display is handed to the embedded ResponseView.
			ResponseView.ShowResponse(response);
		}
		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = true;
		}
	}
}
