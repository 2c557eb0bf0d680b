/*
 * Dialog for renaming package IDs. Each target string becomes an EditPackageIdDetail whose After
 * starts out equal to Before. OK sets DialogResult to true, and the caller can then read the
 * Before/After pairs and whether IsSave was checked.
 */
using System.Collections.ObjectModel;
using System.Windows;

namespace VisionApiDotNet.History
{
	/// <summary>
	/// EditPackageIdWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class EditPackageIdWindow
	{
		/// <summary>
		/// PackageIdスィッチの表示可否
		/// </summary>
		public bool IsVisibleSave
		{
			get => SaveCheckBox.Visibility == Visibility.Visible;
			// Collapsed rather than Hidden, so the hidden checkbox takes no layout space.
			set => SaveCheckBox.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
		}

		/// <summary>
		/// PackageIdを永続化するか
		/// </summary>
		public bool IsSave
		{
			// IsChecked is a nullable bool; it is read here as a plain bool.
			get => SaveCheckBox.IsChecked.Value;
			set => SaveCheckBox.IsChecked = value;
		}

		/// <summary>
		/// 編集対象のPackageId
		/// </summary>
		public ObservableCollection<EditPackageIdDetail> EditPackageIdDetails { get; } = new ObservableCollection<EditPackageIdDetail>();

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public EditPackageIdWindow(string[] targets)
		{
			InitializeComponent();

			// One detail row is added per target, in the given order.
			foreach(var target in targets)
				EditPackageIdDetails.Add(new EditPackageIdDetail(target));
		}

		/// <summary>
		/// OKボタン押下時
		/// </summary>
		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}
	}

	public class EditPackageIdDetail
	{
		public string Before { get; }
		public string After { get; set; }

		public EditPackageIdDetail(string before)
		{
			Before = before;
			// After begins as a copy of Before, so a row left untouched means no rename.
			After = Before;
		}
	}
}
