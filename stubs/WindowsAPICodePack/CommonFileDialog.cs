// Stand-in for the Microsoft.WindowsAPICodePack common file dialogs (not served): the members that
// VisionApiDotNet calls, shown through WPF's own Microsoft.Win32 file and folder dialogs.
// Custom dialog controls (Controls) are kept but not shown, so a combo box keeps its selection.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Microsoft.WindowsAPICodePack.Dialogs.Controls;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None,
        Ok,
        Cancel,
    }

    /// <summary>One filter entry: a display name and extensions such as "*.json;*.txt".</summary>
    public class CommonFileDialogFilter
    {
        public CommonFileDialogFilter(string displayName, string extensionList)
        {
            this.DisplayName = displayName;
            this.ExtensionList = extensionList;
        }

        public string DisplayName { get; }

        public string ExtensionList { get; }

        public override string ToString() => $"{this.DisplayName} ({this.ExtensionList})|{this.ExtensionList}";
    }

    public abstract class CommonFileDialog : IDisposable
    {
        public Collection<CommonFileDialogFilter> Filters { get; } = new Collection<CommonFileDialogFilter>();

        public Collection<CommonFileDialogControl> Controls { get; } = new Collection<CommonFileDialogControl>();

        public string InitialDirectory { get; set; }

        public string DefaultDirectory { get; set; }

        public string DefaultFileName { get; set; }

        public bool EnsureFileExists { get; set; }

        public bool EnsurePathExists { get; set; } = true;

        public bool EnsureValidNames { get; set; } = true;

        public bool RestoreDirectory { get; set; }

        /// <summary>The chosen path after Ok.</summary>
        public string FileName { get; protected set; }

        /// <summary>1-based index of the filter that was active when the dialog closed.</summary>
        public int SelectedFileTypeIndex { get; protected set; }

        /// <summary>Raised when the user accepts; setting Cancel keeps the dialog open.</summary>
        public event CancelEventHandler FileOk;

        public CommonFileDialogResult ShowDialog() => this.ShowDialog(null);

        public CommonFileDialogResult ShowDialog(System.Windows.Window window)
        {
            var dialog = this.CreateDialog();
            dialog.InitialDirectory = this.InitialDirectory ?? this.DefaultDirectory;
            dialog.DefaultDirectory = this.DefaultDirectory;
            dialog.ValidateNames = this.EnsureValidNames;
            var ok = window == null ? dialog.ShowDialog() : dialog.ShowDialog(window);
            if (ok != true)
            {
                return CommonFileDialogResult.Cancel;
            }
            this.ReadResult(dialog);
            return CommonFileDialogResult.Ok;
        }

        protected void OnFileOk(object sender, CancelEventArgs e) => this.FileOk?.Invoke(this, e);

        protected abstract Microsoft.Win32.CommonItemDialog CreateDialog();

        protected abstract void ReadResult(Microsoft.Win32.CommonItemDialog dialog);

        protected void SetUp(Microsoft.Win32.FileDialog dialog)
        {
            dialog.Filter = string.Join("|", this.Filters.Select(f => f.ToString()));
            dialog.FileName = this.DefaultFileName ?? string.Empty;
            dialog.CheckPathExists = this.EnsurePathExists;
            dialog.CheckFileExists = this.EnsureFileExists;
            dialog.RestoreDirectory = this.RestoreDirectory;
            dialog.FileOk += this.OnFileOk;
        }

        protected void Read(Microsoft.Win32.FileDialog dialog)
        {
            this.FileName = dialog.FileName;
            this.SelectedFileTypeIndex = dialog.FilterIndex;
        }

        /// <summary>
        /// Empty body, so nothing is released here, while the library's Dispose frees the native
        /// dialog object it holds.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>Open dialog for a file, or for a folder when IsFolderPicker is set.</summary>
    public class CommonOpenFileDialog : CommonFileDialog
    {
        public bool IsFolderPicker { get; set; }

        protected override Microsoft.Win32.CommonItemDialog CreateDialog()
        {
            if (this.IsFolderPicker)
            {
                var folder = new Microsoft.Win32.OpenFolderDialog { FolderName = this.DefaultFileName ?? string.Empty };
                folder.FolderOk += this.OnFileOk;
                return folder;
            }
            var dialog = new Microsoft.Win32.OpenFileDialog();
            this.SetUp(dialog);
            return dialog;
        }

        protected override void ReadResult(Microsoft.Win32.CommonItemDialog dialog)
        {
            if (dialog is Microsoft.Win32.OpenFolderDialog folder)
            {
                this.FileName = folder.FolderName;
                this.SelectedFileTypeIndex = 0;
                return;
            }
            this.Read((Microsoft.Win32.FileDialog)dialog);
        }
    }

    /// <summary>Save dialog; DefaultExtension is added to a name typed without one.</summary>
    public class CommonSaveFileDialog : CommonFileDialog
    {
        public string DefaultExtension { get; set; }

        protected override Microsoft.Win32.CommonItemDialog CreateDialog()
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { DefaultExt = this.DefaultExtension ?? string.Empty, AddExtension = this.DefaultExtension != null };
            this.SetUp(dialog);
            return dialog;
        }

        protected override void ReadResult(Microsoft.Win32.CommonItemDialog dialog)
        {
            this.Read((Microsoft.Win32.FileDialog)dialog);
        }
    }
}

namespace Microsoft.WindowsAPICodePack.Dialogs.Controls
{
    public abstract class CommonFileDialogControl
    {
    }

    public class CommonFileDialogComboBoxItem
    {
        public CommonFileDialogComboBoxItem(string text)
        {
            this.Text = text;
        }

        public string Text { get; set; }
    }

    public class CommonFileDialogComboBox : CommonFileDialogControl
    {
        public Collection<CommonFileDialogComboBoxItem> Items { get; } = new Collection<CommonFileDialogComboBoxItem>();

        public int SelectedIndex { get; set; } = -1;
    }
}
