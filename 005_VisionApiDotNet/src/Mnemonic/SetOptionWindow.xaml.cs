/*
 * Dialog that shows three option checkboxes and exposes their states as bool properties that read
 * and write the checkboxes directly. The caller passes the initial values to the constructor,
 * shows the dialog, and reads the properties after OK sets DialogResult.
 */
using System.Windows;

namespace VisionApiDotNet.Mnemonic
{
    /// <summary>
    /// SetOptionWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class SetOptionWindow : Window
    {
        public bool AutoLockResult
        {
            // An indeterminate checkbox (IsChecked null) reads as true here, but as false for the
            // other two options.
            get => this.AutoLockResultCheckBox.IsChecked ?? true;
            set => this.AutoLockResultCheckBox.IsChecked = value;
        }

        public bool GetAllManually
        {
            get => this.GetAllManuallyCheckBox.IsChecked ?? false;
            set => this.GetAllManuallyCheckBox.IsChecked = value;
        }

        public bool GetServerValue
        {
            get => this.GetServerValueCheckBox.IsChecked ?? false;
            set => this.GetServerValueCheckBox.IsChecked = value;
        }

        public SetOptionWindow(bool isVisionEngineMode,
            bool autoLockResult, bool getAllManually, bool getServerValue)
        {
            // Must run first because the properties and visibility settings use the named controls
            // that it creates.
            this.InitializeComponent();

            this.DataContext = this;

            this.AutoLockResult = autoLockResult;
            this.GetAllManually = getAllManually;
            if (isVisionEngineMode)
            {
                this.GetServerValueCheckBox.Visibility = Visibility.Visible;
                this.GetServerValueLabel.Visibility = Visibility.Visible;
                this.GetServerValue = getServerValue;
            }
            else
            {
                // Hidden keeps the layout space. The checkbox then keeps its initial state,
                // because getServerValue is not applied.
                this.GetServerValueCheckBox.Visibility = Visibility.Hidden;
                this.GetServerValueLabel.Visibility = Visibility.Hidden;
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a dialog closes it, and ShowDialog returns true.
            this.DialogResult = true;
        }
    }
}
