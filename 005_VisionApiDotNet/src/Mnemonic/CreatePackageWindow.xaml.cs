/*
 * Dialog for entering a new package's type, name, user or local choice, parent, insertion index
 * and count, with the name kept in a type-specific form. Choosing a type or a radio button
 * rewrites the name around its first number. OK validates the name and normalizes it before
 * closing. Static fields carry the last accepted values into the next window opened in the same
 * process, so each dialog starts where the previous successful one ended.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VisionApiDotNet.Mnemonic
{
	/// <summary>
	/// CreatePackageWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class CreatePackageWindow : Window
	{
		private const int MIN_TOOL_ID = 0;
		private const int MAX_TOOL_ID = 1999;
		
		/// <summary>
		/// These are updated only by a successful OK; a cancelled dialog leaves them unchanged.
		/// </summary>
		static string prevPackageType = string.Empty;
		static string prevPackageName = "Tool[5]";
		static string prevParentPackageName = "Task[0000]";

		static bool prevIsUser = true;

		static int prevDirectoryIndex = -1;

		private enum CreatePackageType { Cell, User, Local }

		/// <summary>
		/// パッケージ種別を取得、設定するプロパティ
		/// </summary>
		public string PackageType
		{
			get
			{
				return this.TypeComboBox.Text;
			}

			set
			{
				this.TypeComboBox.Text = value;
			}
		}

		/// <summary>
		/// パッケージ名を取得、設定するプロパティ
		/// </summary>
		public string PackageName
		{
			get
			{
				return this.NameTextBox.Text;
			}

			set
			{
				this.NameTextBox.Text = value;
			}
		}

		/// <summary>
		/// ユーザーMnemonicかどうかを取得、設定するプロパティ
		/// </summary>
		public bool IsUser
		{
			get
			{
				// An unset (null) check state counts as not user.
				return this.UserRadioButton.IsChecked.GetValueOrDefault(false);
			}

			set
			{
				if (value)
				{
					this.UserRadioButton.IsChecked = true;
				}
				else
				{
					this.LocalRadioButton.IsChecked = true;
				}
			}
		}
		/// <summary>
		/// 親パッケージ名を取得、設定するプロパティ
		/// </summary>
		public string ParentName
		{
			get
			{
				return this.ParentComboBox.Text;
			}

			set
			{
				this.ParentComboBox.Text = value;
			}
		}
		/// <summary>
		/// 挿入位置を取得、設定するプロパティ
		/// </summary>
		public int DirectoryIndex
		{
			get
			{
				int index;
				if (int.TryParse(this.IndexInputBox.Text, out index))
				{
					return index;
				}
				// -1 stands for any text that is not an integer, which is also the static default.
				return -1;
			}

			set
			{
				this.IndexInputBox.Text = value.ToString();
			}
		}

		/// <summary>
		/// パッケージ個数を取得、設定するプロパティ
		/// </summary>
		public int Count
		{
			get
			{
				int count = 1;
				// Empty, non-numeric, zero or negative text all yield 1, so callers always get at
				// least one package.
				if (int.TryParse(this.CountInputBox.Text, out count) && count >= 1)
				{
					return count;
				}
				return 1;
			}

			set
			{
				this.CountInputBox.Text = value.ToString();
			}
		}

		// コンストラクタ
		public CreatePackageWindow(string[] packageTypes, string[] parentIds)
		{
			InitializeComponent();

			this.TypeComboBox.ItemsSource = packageTypes;
			this.ParentComboBox.ItemsSource = parentIds;

			this.DataContext = this;

			PackageType = prevPackageType;
			PackageName = prevPackageName;

			IsUser = prevIsUser;

			DirectoryIndex = prevDirectoryIndex;
			// Selects the remembered parent by value among the supplied parentIds.
			this.ParentComboBox.SelectedValue = prevParentPackageName;

			Count = 1;
		}

		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			if (!string.IsNullOrEmpty(PackageType))
			{
				prevPackageType = PackageType;
			}
			else
			{
				MessageBox.Show("パッケージ名がありません", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}
			if (CheckPackageId())
			{
				// Stores the name after CheckPackageId has rewritten it to padded form, e.g.
				// Tool[0005].
				prevPackageName = PackageName;
			}
			else
			{
				MessageBox.Show("パッケージIdが不正です。\r\n" + MIN_TOOL_ID + "～" + MAX_TOOL_ID + "の間で設定して下さい。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			prevIsUser = IsUser;
			prevParentPackageName = ParentName;
			prevDirectoryIndex = DirectoryIndex;

			// Reached only after both checks pass, so the caller can read the normalized
			// properties.
			DialogResult = true;
		}

		/// <summary>パッケージIdが有効かチェックします</summary>
		/// <returns>
		///	判定結果
		///		true :パッケージIdが有効
		///		false:パッケージIdが無効
		/// </returns>
		private bool CheckPackageId()
		{
			// Cell names skip the check and keep whatever text the user typed.
			if (this.TypeComboBox.Text == "Cell")
			{
				return true;
			}

			string name = PackageName;
			string temp = string.Empty;
			if (!name.StartsWith("Tool[") && !name.StartsWith("Local["))
			{
				return false;
			}
			// Worked example: Tool[3][12] becomes Tool[3,12]. Removing the prefix and closing
			// bracket leaves 3,12, which splits into 3 and 12 and is rebuilt as Tool[0003][0012].
			name = name.Replace("][", ",");

			if (name.Contains("Tool"))
			{
				name = name.Replace("Tool[", "");
				temp = "Tool";
			}
			else
			{
				name = name.Replace("Local[", "");
				temp = "Local";
			}

			name = name.Replace("]", "");

			string[] ids = name.Split(',');

			foreach (string id in ids)
			{
				int num;
				// Empty or non-numeric parts, such as from Tool[], reject the name, and so do
				// numbers outside 0–1999, including negatives.
				if (int.TryParse(id, out num))
				{
					if (num < MIN_TOOL_ID || MAX_TOOL_ID < num)
					{
						return false;
					}
					// Each id is zero-padded to four digits, so 5 becomes [0005].
					temp += "[" + num.ToString("d4") + "]";
				}
				else
				{
					return false;
				}
			}

			PackageName = temp;
			return true;
		}

		private void IndexInputBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			
		}

		private void textBoxPrice_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			// Typed text is blocked only when it contains no digit at all.
			e.Handled = !new Regex(@"[0-9]").IsMatch(e.Text);
		}

		// スペースはスルーされるのでEnterKeyDownは使えない
		// コピー&ペーストで数字以外が入力されるのを防止
		private void textBoxPrice_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			// Paste禁止
			if (e.Command == ApplicationCommands.Paste){
				e.Handled = true;
			}
		}

		private void ReplaceName(CreatePackageType type)
		{
			// Only the first run of digits survives. Tool[0012] becomes A0012 for Cell or
			// Local[0012] for Local, and a name with no digits falls back to 5.
			Regex regex = new Regex("\\d+");
			Match m = regex.Match(this.PackageName);
			string name = "";
			switch (type)
			{
			case CreatePackageType.Cell: name = "A"; break;
			case CreatePackageType.Local: name = "Local"; break;
			case CreatePackageType.User: name = "Tool"; break;
			}
			if (type == CreatePackageType.Cell)
			{
				name += m.Success ? m.Groups[0].Value : "5";
			}
			else
			{
				name += m.Success ? "[" + m.Groups[0].Value + "]" : "[5]";
			}
			PackageName = name;
		}

		private void PackageTypeRadioButton_OnClick(object sender, RoutedEventArgs e)
		{
			RadioButton rb = sender as RadioButton;
			if (rb == LocalRadioButton)
			{
				ReplaceName(CreatePackageType.Local);
			}
			else
			{
				ReplaceName(CreatePackageType.User);
			}
		}

		private void TypeComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			ComboBox cb = sender as ComboBox;
			// Any type other than Cell keeps the Local or Tool form chosen by the radio buttons.
			if ((string)cb.SelectedValue == "Cell")
			{
				ReplaceName(CreatePackageType.Cell);
			}
			else
			{
				ReplaceName(LocalRadioButton.IsChecked.Value ? CreatePackageType.Local : CreatePackageType.User);
			}
		}
	}
}
