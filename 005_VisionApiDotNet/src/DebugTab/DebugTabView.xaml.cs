/*
 * Code-behind for a debug tab whose button and edit handlers forward to DebugTabModel, which holds
 * the data and exposes the DebugTabViewModel as VM for binding. In the config section a row can be
 * edited through a text box, combo box or check box. Each of these handlers writes the new value
 * with SetConfig, reads it back with GetConfig and shows the read-back value. A filter on the
 * list's default view limits rows by name and by changed state. Other handlers save files, copy
 * text to the clipboard or refresh device information, and three converters map enums, ON/OFF
 * strings and value pairs to booleans for XAML bindings.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using VisionApiDotNet.Common;
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace VisionApiDotNet.DebugTab
{
    /// <summary>
    /// Interaction logic for DebugTabView.xaml
    /// </summary>
    public partial class DebugTabView 
    {

        public DebugTabModel Model { get; set; } = new DebugTabModel();

        /// <summary>
        /// Loaded is raised again each time the view re-enters the visual tree, such as when its
        /// tab is selected again. This flag limits Model.Update to the first load.
        /// </summary>
        private bool updateOnce = true;

        public DebugTabView()
        {
            this.InitializeComponent();
            // Runs after InitializeComponent, so the model receives a view whose XAML elements
            // already exist.
            this.Model.Initialize(this);
        }


        private void DebugTabView_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (this.updateOnce)
            {
                this.Model.Update();
                this.updateOnce = false;
            }
        }


        private void ButtonResultSave_OnClick(object sender, RoutedEventArgs e)
        {
            this.Model.ExportResult();
        }

        private void ButtonInformationCopy_OnClick(object sender, RoutedEventArgs e)
        {
            this.Model.ExportInformation();
        }

        private void UpdateJig_OnClick(object sender, RoutedEventArgs e)
        {
            // Clears earlier results before issuing the six requests below. Each request pairs a
            // display label with the command text sent for it.
            this.Model.ClearJig();

            this.Model.UpdateJigCommand("SYSVER", "DG,JIG,CMN,SYSVER");
            this.Model.UpdateJigCommand("TimerNumOfUse", "DG,XfwResource,ShowXfwTimerNumOfUse");
            this.Model.UpdateJigCommand("EventObjectNum", "DG,XfwResource,ShowXfwMessageManagerEventObjectNumOfUse");
            this.Model.UpdateJigCommand("MutexNumOfUse", "DG,System,ShowMutexNumOfUse");
            this.Model.UpdateJigCommand("MessageQueueNumOfUse", "DG,System,ShowMessageQueueNumOfUse");
            this.Model.UpdateJigCommand("Rドライブ容量", "DG,Jig,Periph,ShowDriveCapacity,r");
        }

        private void ButtonFirmwareVersion_OnClick(object sender, RoutedEventArgs e)
        {
            this.Model.UpdateFirmwareVersion();
        }



        #region VisionApiDotNetIni

        /// <summary>
        /// Config更新ボタン押下時
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_ConfigUpdate(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Model.UpdateConfigTable();
        }

        /// <summary>
        /// Configリストマウス押下時
        /// 編集状態に変更
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ConfigList_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Any mouse release on the list turns on edit mode in the view-model; this class never
            // sets it back to false.
            this.Model.VM.IsConfigEditting = true;
        }

        /// <summary>
        /// textbox編集時
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ConfigTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            var textBox = (TextBox)sender;
            // The item comes from the row that owns the text box.
            var selectItem = textBox.DataContext as ConfigItem;

            // A text box outside a ConfigItem row has no item to write to, so the edit is ignored.
            if (selectItem == null) return;

            // 値が同じ場合設定しない
            if (textBox.Text == selectItem.Value) return;

            // 値を設定
            this.Model.SetConfig(selectItem.Name, textBox.Text);

            // 再取得して反映
            if (this.Model.GetConfig(selectItem.Name, out var value))
            {
                // Shows the value the model reports after the write, which may differ from what
                // was typed. If the read-back fails, the item keeps its old Value.
                selectItem.Value = value;
            }
        }

        /// <summary>
        /// combobox編集時
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ConfigConboBox_LostFocus(object sender, RoutedEventArgs e)
        {
            var comboBox = (ComboBox)sender;
            var selectItem = comboBox.DataContext as ConfigItem;

            if (selectItem == null) return;

            // 値が同じ場合設定しない
            if (comboBox.SelectedValue == null) return;
            // The selection is compared as text with the item's current ON/OFF value, so
            // reselecting the same entry sends nothing.
            if (comboBox.SelectedValue.ToString() == selectItem.Value) return;

            // 値を設定
            this.Model.SetConfig(selectItem.Name, comboBox.SelectedValue.ToString());

            // 再取得して反映
            if (this.Model.GetConfig(selectItem.Name, out var value))
            {
                // The read-back is a raw setting value: "1" shows as ON and anything else as OFF.
                // For example, selecting ON when the model reads back "0" leaves the row showing
                // OFF.
                selectItem.Value = value == "1" ? "ON" : "OFF";
            }
        }

        /// <summary>
        /// checkbox編集時
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ConfigCheckBox_Chenaged(object sender, RoutedEventArgs e)
        {
            var checkBox = (CheckBox)sender;
            var selectItem = checkBox.DataContext as ConfigItem;

            if (selectItem == null) return;

            // 値が同じ場合設定しない
            var checkState = checkBox.IsChecked.Value ? "ON" : "OFF";
            // Checked maps to ON and unchecked to OFF, and the write is skipped when this already
            // matches the item's Value.
            if (checkState == selectItem.Value) return;

            // 値を設定
            this.Model.SetConfig(selectItem.Name, checkState);

            // 再取得して反映
            if (this.Model.GetConfig(selectItem.Name, out var value))
            {
                // Uses the same mapping as the combo box: only a read-back of "1" counts as ON.
                selectItem.Value = value == "1" ? "ON" : "OFF";
            }
        }

        /// <summary>
        /// 絞り込み文字入力時変化
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ConfigSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateConfigFilter();
        }

        /// <summary>
        /// 絞り込みを更新
        /// </summary>
        private void UpdateConfigFilter()
        {
            // Upper-casing both the search text and each name makes the match case-insensitive. An
            // empty search box matches every name because Contains("") is true.
            var search = ConfigSearchBox.Text.ToUpper();

            // The filter is installed on the default view of the current ConfigList collection. If
            // ConfigList is replaced with a new collection, that collection has its own view and
            // stays unfiltered until this method runs again.
            CollectionViewSource.GetDefaultView(Model.VM.ConfigList).Filter = item =>
            {
                var configItem = item as ConfigItem;
                if (configItem == null) return false;
                var isSerch = configItem.Name.ToUpper().Contains(search);
                var isChange = true;
                // With changed-only on, a row is kept only when its Value differs from InitValue.
                // For example, InitValue OFF with Value ON passes, while both OFF is hidden.
                if (Model.VM.IsChangedOnly)
                {
                    isChange = configItem.Value != configItem.InitValue;
                }
                return isSerch && isChange;
            };

        }

        /// <summary>
        /// Iniファイルダウンロード
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonIniExport_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var sfd = new Microsoft.Win32.SaveFileDialog
            {
                Title = "v192sim.iniを保存する",
                Filter = "INI(*.ini)|*.ini",
                FileName = "v192sim.ini",
                DefaultExt = ".ini"
            };

            // ShowDialog returns true only when the user confirms a file name; cancelling writes
            // nothing.
            if (sfd.ShowDialog() == true)
            {
                Model.ExportConfigIniFile(sfd.FileName);
            }
        }

        /// <summary>
        /// 変更のみ表示チェックボックスクリック
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ChenageCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Rebuilds the filter so rows are re-evaluated against the current IsChangedOnly flag
            // and search text.
            UpdateConfigFilter();
        }

        /// <summary>
        /// start_pgm.dat保存ボタン
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonExportPgm_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                Title = "start_pgm.datを保存する",
                Filter = "DAT(*.dat)|*.dat",
                FileName = "start_pgm.dat",
                DefaultExt = ".dat"
            };

            // As with the INI export, only a confirmed dialog leads to a write.
            if (saveFileDialog.ShowDialog() == true)
            {
                Model.ExportConfigStartPgmFile(saveFileDialog.FileName);
            }
        }



        /// <summary>
        /// Configメニュー項目コピー
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuItemConfigItemCopy_Click(object sender, RoutedEventArgs e)
        {
            var selectItem = ConfigListView.SelectedItem as ConfigItem;
            if (selectItem != null)
            {
                // Copies the selected row as Name=Value, so a row whose Value is ON becomes its
                // name followed by =ON. Nothing is copied when no ConfigItem is selected.
                Clipboard.SetText($"{selectItem.Name}={selectItem.Value}");
            }
        }
        #endregion

        #region ServerApi

        /// <summary>
        /// Serverリクエスト保存ボタン押下時
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonExportServerApiRequests_OnClick(object sender, RoutedEventArgs e)
        {
            var json = Model.GetServerApiRequests();

            // A null result from the model is treated as a failed fetch and only shows the failure
            // message.
            if (json != null)
            {
                Clipboard.SetText(json);
                MessageBox.Show("クリップボードにコピーしました。");
            }
            else
            {
                MessageBox.Show("取得失敗");
            }
        }

        #endregion

        #region ClientApi

        /// <summary>
        /// Clientリクエスト保存ボタン押下時
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonExportClientApiRequests_OnClick(object sender, RoutedEventArgs e)
        {
            var json = Model.GetClientApiRequests();

            // Handled the same way as the server requests: null means the fetch failed.
            if (json != null)
            {
                Clipboard.SetText(json);
                MessageBox.Show("クリップボードにコピーしました。");
            }
            else
            {
                MessageBox.Show("取得失敗");
            }
        }

        #endregion
    }

    /// <summary>
    /// Converts between an enum property and a per-option boolean, as for radio buttons. The
    /// converter parameter names the enum member that the control stands for.
    /// </summary>
    public class BoolToEnumConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var parameterString = parameter as string;
            if (parameterString == null)
                return DependencyProperty.UnsetValue;

            // A value outside the enum's defined members gives UnsetValue rather than a boolean.
            if (!Enum.IsDefined(value.GetType(), value))
                return DependencyProperty.UnsetValue;

            var parameterValue = Enum.Parse(value.GetType(), parameterString);
            // Both sides are compared as int, so the result is true only when the bound value is
            // the member named by the parameter.
            return (int)parameterValue == (int)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var parameterString = parameter as string;

            // Unchecking returns Binding.DoNothing, so the control that loses its check leaves the
            // source alone; only the newly checked control writes its member.
            if (value is bool isChecked && !isChecked)
                return Binding.DoNothing;

            if (parameterString != null)
                return Enum.Parse(targetType, parameterString);
            return DependencyProperty.UnsetValue;
        }
    }






    /// <summary>
    /// Maps the ON/OFF strings used by config items to a check state. Only the exact text ON is
    /// true, so OFF, other text and null are false, and the reverse gives ON or OFF.
    /// </summary>
    public class OnToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            var text = value?.ToString();
            return text == "ON";
        }

        public object ConvertBack(object value, Type targetType, 
            object parameter, System.Globalization.CultureInfo culture)
        {
            var isOn = (bool)value;

            return isOn ? "ON" : "OFF";
        }
    }


    /// <summary>
    /// Yields true when exactly two bound values are both non-null and not equal. A null, or any
    /// other number of values, yields false.
    /// </summary>
    public class ValueNotEquleConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            if (values.Length == 2)
            {
                if (values[0] == null || values[1] == null)
                {
                    return false;
                }
                var equals = values[0].Equals(values[1]);
                return !equals;
            }

            return false;
        }

        public object[] ConvertBack(object value, Type[] targetTypes,
            object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
