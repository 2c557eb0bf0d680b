/*
 * Dialog that shows a caller-supplied title and a prefilled name, lets the user edit the name in a
 * text box, and closes with a true dialog result on OK.
 */
using System.Windows;

namespace VisionApiDotNet.Mnemonic
{
	/// <summary>
	/// CreateItemWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class CreateItemWindow : Window
	{
		/// <summary>
		/// パッケージ名を取得、設定するプロパティ
		/// </summary>
		public string PackageName
		{
			get { return this.NameTextBox.Text; }
			set { this.NameTextBox.Text = value; }
		}
		public CreateItemWindow(string title, string name)
		{
			InitializeComponent();

			this.Title = title;

			this.DataContext = this;

			PackageName = name;
		}

		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = true;
		}
	}
}
