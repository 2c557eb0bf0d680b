/*
 * Wraps the Windows API Code Pack common file dialogs in static helpers that return the path the
 * user picked, or null when the dialog is not confirmed with OK. Each public Open/Save method
 * passes a factory lambda that builds a dialog with its filter to ShowDialog or
 * ShowDialogMultiFilters. Those helpers prefill the folder and file name from a default path, show
 * the dialog modally over the given WPF window, and dispose it. The inspection-setting methods use
 * folder pickers instead. Saving goes through the nested InspSettingSaveFolderDialog, which
 * proposes the next free numbered folder name and adds a combo box for picking a storage format.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using Microsoft.WindowsAPICodePack.Dialogs.Controls;
using System;

namespace VisionApiDotNet.Common
{
    public static class FileDialog
    {
        /// <summary>
        /// The filters are created once and shared by every dialog. The JSON, executable and INI
        /// filters also match *.txt, so text files show up under those types too.
        /// </summary>
        static CommonFileDialogFilter JsonFilter { get; } = new CommonFileDialogFilter("JSONファイル", "*.json;*.txt");
        static CommonFileDialogFilter CSVFilter { get; } = new CommonFileDialogFilter("CSVファイル", "*.csv");
        static CommonFileDialogFilter ImageFilter { get; } = new CommonFileDialogFilter("画像ファイル", "*.bmp;*.jpg;*.png");
        static CommonFileDialogFilter BitmapFilter { get; } = new CommonFileDialogFilter("画像ファイル", "*.bmp");
        static CommonFileDialogFilter ExeFilter { get; } = new CommonFileDialogFilter("実行ファイル", "*.exe;*.txt");
        static CommonFileDialogFilter InspSettingFilter { get; } = new CommonFileDialogFilter("検査設定", "*.isp");
        static CommonFileDialogFilter IniFilter { get; } = new CommonFileDialogFilter("設定ファイル", "*.ini;*.txt");

        /// <summary>
        /// The values 1 and 2 match the order in which ExportFile adds its filters and the 1-based
        /// selected file type index the dialog reports, so ShowDialogMultiFilters can cast that
        /// index directly.
        /// </summary>
        public enum FileExtension
        {
            json = 1,
            csv = 2,
        }

        public static string OpenJsonFile(System.Windows.Window window, string defaultFilePath)
        {
            // 開くファイル ダイアログ作成
            return (ShowDialog(() =>
            {
                var dialog = new CommonOpenFileDialog();
                dialog.EnsureFileExists = true;
                dialog.Filters.Add(JsonFilter);
                return dialog;
            },
            window, defaultFilePath));
        }

        public static string SaveJsonFile(System.Windows.Window window, string defaultFilePath)
        {
            return (ShowDialog(() =>
            {
                var dialog = new CommonSaveFileDialog();
                dialog.Filters.Add(JsonFilter);
                // Only this save dialog sets a default extension, so a name typed without one,
                // such as "result", is saved as "result.json". The other save dialogs keep the
                // name exactly as typed.
                dialog.DefaultExtension = ".json";
                return dialog;
            },
            window, defaultFilePath));
        }

        /// <summary>
        /// Offers JSON and CSV in one save dialog and reports through selectedFileType which filter
        /// was active when the user confirmed. The caller decides the output format from that
        /// value, not from the typed file name.
        /// </summary>
        public static string ExportFile(System.Windows.Window window, string defaultFilePath, out FileExtension selectedFileType)
        {
            selectedFileType = FileExtension.json;

            return (ShowDialogMultiFilters(() =>
            {
                var dialog = new CommonSaveFileDialog();
                dialog.Filters.Add(JsonFilter);
                dialog.Filters.Add(CSVFilter);
                return dialog;
            },
            window, defaultFilePath, out selectedFileType));
        }

        public static string OpenImageFile(System.Windows.Window window, string defaultFilePath)
        {
            // 開くファイル ダイアログ作成
            return (ShowDialog(() =>
            {
                var dialog = new CommonOpenFileDialog();
                dialog.EnsureFileExists = true;
                dialog.Filters.Add(ImageFilter);
                return dialog;
            },
            window, defaultFilePath));
        }

        public static string SaveImageFile(System.Windows.Window window, string defaultFilePath)
        {
            return (ShowDialog(() =>
            {
                var dialog = new CommonSaveFileDialog();
                dialog.Filters.Add(ImageFilter);
                return dialog;
            },
            window, defaultFilePath));
        }

        public static string SaveBitmapFile(System.Windows.Window window, string defaultFilePath)
        {
            return (ShowDialog(() =>
            {
                var dialog = new CommonSaveFileDialog();
                dialog.Filters.Add(BitmapFilter);
                return dialog;
            },
            window, defaultFilePath));
        }

        public static string OpenExeFile(System.Windows.Window window, string defaultFilePath)
        {
            return (ShowDialog(() =>
            {
                var dialog = new CommonOpenFileDialog();
                dialog.EnsureFileExists = true;
                dialog.Filters.Add(ExeFilter);
                return dialog;
            },
            window, defaultFilePath));
        }

        public static string SaveExeFile(System.Windows.Window window, string defaultFilePath)
        {
            return (ShowDialog(() =>
            {
                var dialog = new CommonSaveFileDialog();
                dialog.Filters.Add(ExeFilter);
                return dialog;
            },
            window, defaultFilePath));
        }

        public static string OpenIniFile(System.Windows.Window window, string defaultFilePath)
        {
            return (ShowDialog(() =>
            {
                var dialog = new CommonOpenFileDialog();
                dialog.EnsureFileExists = true;
                dialog.Filters.Add(IniFilter);
                return dialog;
            },
            window, defaultFilePath));
        }

        public static string SaveIniFile(System.Windows.Window window, string defaultFilePath)
        {
            return (ShowDialog(() =>
            {
                var dialog = new CommonSaveFileDialog();
                dialog.Filters.Add(IniFilter);
                return dialog;
            },
            window, defaultFilePath));
        }

        /// <summary>
        /// Returns the chosen folder path and, through format, the combo box text ("BinaryFormat"
        /// or "TextFormat"). On cancel both are null.
        /// </summary>
        public static string InspSettingSaveFolderPath(System.Windows.Window window, string settingFolderPath, out string format)
        {
            // Constructing the wrapper already creates settingFolderPath on disk if it is missing,
            // even when the user later cancels.
            using (var dialog = new InspSettingSaveFolderDialog(settingFolderPath))
            {
                var ret = dialog.ShowDialog(window);
                if (ret != CommonFileDialogResult.Ok)
                {
                    format = null;
                    return null;
                }
                format = dialog.Format;
                return dialog.FileName;
            }
        }

        public static string InspSettingLoadFolderPath(System.Windows.Window window, string settingFolderPath)
        {
            using (var dialog = new CommonOpenFileDialog())
            {
                dialog.InitialDirectory = settingFolderPath;
                // Unlike saving, loading always proposes "0000_Inspection" and does not create or
                // check settingFolderPath.
                dialog.DefaultFileName = "0000_Inspection";

                dialog.IsFolderPicker = true;
                var ret = dialog.ShowDialog(window);
                if (ret != CommonFileDialogResult.Ok)
                {
                    return null;
                }
                return dialog.FileName;
            }
        }

        /// <summary>
        /// The factory lets each caller configure its own dialog type and filter while this method
        /// owns its lifetime: the using block disposes the dialog on every path, including the
        /// cancel path that returns null.
        /// </summary>
        static string ShowDialog(Func<CommonFileDialog> createDialog, System.Windows.Window window, string defaultFilePath)
        {
            using (var dialog = createDialog())
            {
                dialog.DefaultDirectory = GetFolderPath(defaultFilePath);
                dialog.DefaultFileName = GetFileName(defaultFilePath);

                var ret = dialog.ShowDialog(window);
                if (ret != CommonFileDialogResult.Ok)
                {
                    return null;
                }
                return dialog.FileName;
            }
        }

        /// <summary>
        /// Same flow as ShowDialog, but it also reports which filter was selected. The out value
        /// must be assigned before the early return, so on cancel it holds 0, which matches no
        /// named FileExtension member; callers should check for a null path first.
        /// </summary>
        static string ShowDialogMultiFilters(Func<CommonFileDialog> createDialog, System.Windows.Window window, string defaultFilePath, out FileExtension selectedFileTypeId)
        {
            using (var dialog = createDialog())
            {
                dialog.DefaultDirectory = GetFolderPath(defaultFilePath);
                dialog.DefaultFileName = GetFileName(defaultFilePath);

                selectedFileTypeId = default(FileExtension);
                var ret = dialog.ShowDialog(window);
                if (ret != CommonFileDialogResult.Ok)
                {
                    return null;
                }
                // The index reflects the filter the user left selected, e.g. choosing the CSV
                // entry gives 2, which becomes FileExtension.csv.
                selectedFileTypeId = (FileExtension)dialog.SelectedFileTypeIndex;
                return dialog.FileName;
            }
        }

        /// <summary>
        /// Returns null for an empty path, a path with no directory part (e.g. "a.json"), or a
        /// directory that does not exist. The dialog then falls back to its own default folder
        /// instead of failing. "C:\data\a.json" gives "C:\data" only if that folder exists.
        /// </summary>
        static string GetFolderPath(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return null;
            }
            var folderPath = System.IO.Path.GetDirectoryName(filePath);
            if (string.IsNullOrEmpty(folderPath))
            {
                return null;
            }
            if (!System.IO.Directory.Exists(folderPath))
            {
                return null;
            }
            return folderPath;
        }

        /// <summary>
        /// No existence check here, so the file name is still prefilled even when GetFolderPath
        /// rejected the directory. "C:\data\a.json" gives "a.json".
        /// </summary>
        static string GetFileName(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return null;
            }
            return System.IO.Path.GetFileName(filePath);
        }

        /// <summary>
        /// Configures a folder picker that accepts a not-yet-existing folder name and adds a format
        /// combo box. The Format and FileName properties are read only after ShowDialog returns OK.
        /// </summary>
        class InspSettingSaveFolderDialog : IDisposable
        {
            string baseFolderPath;
            CommonOpenFileDialog dialog;
            CommonFileDialogComboBox comboBox;

            public InspSettingSaveFolderDialog(string settingFolderPath)
            {
                if (!System.IO.Directory.Exists(settingFolderPath))
                {
                    System.IO.Directory.CreateDirectory(settingFolderPath);
                }

                string defaultFileName = "";
                // Picks the first index whose "NNNN_Inspection" folder does not exist yet; with
                // 0000 and 0001 present it proposes "0002_Inspection". If every index up to 9998
                // is taken, the loop ends without breaking and the last name tried,
                // "9998_Inspection", is proposed anyway.
                for (int i = 0; i < 9999; i++)
                {
                    defaultFileName = string.Format("{0:0000}_Inspection", i);
                    if (!System.IO.Directory.Exists(System.IO.Path.Combine(settingFolderPath, defaultFileName)))
                    {
                        break;
                    }
                }

                baseFolderPath = settingFolderPath;
                dialog = new CommonOpenFileDialog();
                dialog.InitialDirectory = settingFolderPath;
                dialog.DefaultFileName = defaultFileName;

                // Turning off these checks lets the user type the name of a folder that does not
                // exist yet, so a new setting folder can be named in the dialog.
                dialog.EnsureFileExists = false;
                dialog.EnsurePathExists = false;
                dialog.EnsureValidNames = false;
                dialog.IsFolderPicker = true;
                dialog.FileOk += dialog_FileOk;

                // Index 0 is preselected, so Format yields "BinaryFormat" unless the user changes
                // the choice.
                comboBox = new CommonFileDialogComboBox();
                comboBox.Items.Add(new CommonFileDialogComboBoxItem("BinaryFormat"));
                comboBox.Items.Add(new CommonFileDialogComboBoxItem("TextFormat"));
                comboBox.SelectedIndex = 0;
                dialog.Controls.Add(comboBox);
            }

            public string FileName
            {
                get { return dialog.FileName; }
            }

            public string Format
            {
                // Returns the visible item text itself, not an index, so callers compare against
                // the strings added in the constructor.
                get { return comboBox.Items[comboBox.SelectedIndex].Text; }
            }

            public void Dispose()
            {
                dialog.Dispose();
            }

            public CommonFileDialogResult ShowDialog(System.Windows.Window window)
            {
                return dialog.ShowDialog(window);
            }

            void dialog_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
            {
                // Do Nothing
            }
        }
    }
}
