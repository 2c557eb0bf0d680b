/*
 * Drives a WPF panel that inspects and edits a remote vision program through JSON requests: it
 * lists packages, splits each package's mnemonic paths into input and output lists, and reads or
 * writes their values, attributes and references. Every request passes through Process, which
 * builds the URI from RequestUri and hands the request to CommMarshalObject. Most reads are
 * bracketed by LockResult and UnlockResult, whose revision number sits in a shared field that the
 * read requests send along. The isUpdating flag keeps selection handlers from re-entering while
 * lists are rebuilt. Values can be exported to or imported from JSON files, and package, trigger,
 * mode and setting-file actions are sent too.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using Microsoft.WindowsAPICodePack.Dialogs.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using VisionApiDotNet.Common;
using VisionApiDotNet.History;
using VisionApiDotNet.Image;
using VisionApiDotNet.Mnemonic.AddOn;
using VisionApiDotNet.Operation;

namespace VisionApiDotNet.Mnemonic
{
    /// <summary>
    /// MnemonicView.xaml の相互作用ロジック
    /// </summary>
    public partial class MnemonicView : INotifyPropertyChanged
    {
        /// <summary>
        /// Captures the leading package name up to its first dot: a letter followed by letters,
        /// digits or square brackets. For "Tool[1].Input.Gain" group 1 is "Tool[1]"; a path that
        /// starts with a digit or has no dot does not match, and the callers then return empty text
        /// or the input unchanged.
        /// </summary>
        private const string PACKAGE_NAME_PATTERN = @"^([A-Za-z][A-Za-z0-9\[\]]+)\.";

        /// <summary>
        /// One row of the package list: the package name and its type string, both taken from an
        /// element of the package_members response.
        /// </summary>
        public class PackageItem
        {
            public string Package { get; }
            public string Type { get; }

            public PackageItem(string package, string type)
            {
                Package = package;
                Type = type;
            }
        }

        /// <summary>
        /// Wraps the attribute JSON of one mnemonic. When the attribute request failed it is built
        /// without JSON (Valid false); then both permission queries answer false, and the Is*
        /// properties answer false because the JSON is null.
        /// </summary>
        public class MnemonicAttribute
        {
            private bool Valid { get; }

            private readonly JObject? attributeJson;

            /// <summary>
            /// True only when the permission field equals "readwrite" exactly, compared ordinally,
            /// so "ReadWrite" gives false. An invalid attribute or an empty permission also gives
            /// false.
            /// </summary>
            public bool CanEditValue()
            {
                if (!Valid)
                {
                    return false;
                }

                var valueString = attributeJson!["permission"]!.Value<string>();
                if (string.IsNullOrEmpty(valueString))
                {
                    return false;
                }

                return string.Equals(valueString, "readwrite", StringComparison.Ordinal);
            }

            /// <summary>
            /// True only when the referenceable field reads exactly "true" as a string; an invalid
            /// attribute or an empty field gives false. This gates reference editing in the list
            /// and the reference import in LoadValuesButton_Click.
            /// </summary>
            public bool CanEditReference()
            {
                if (!Valid)
                {
                    return false;
                }

                var value = attributeJson!["referenceable"]!.Value<string>();
                if (string.IsNullOrEmpty(value))
                {
                    return false;
                }

                return string.Equals(value, "true", StringComparison.Ordinal);
            }

            /// <summary>
            /// Valid attribute over a parsed response body; CreateAttribute builds it after a 200
            /// response.
            /// </summary>
            public MnemonicAttribute(JObject attributeResponseJson)
            {
                attributeJson = attributeResponseJson;
                Valid = true;
            }

            /// <summary>
            /// Invalid attribute; CreateAttribute returns it on a non-200 status or on any
            /// exception.
            /// </summary>
            public MnemonicAttribute()
            {
                Valid = false;
            }

            /// <summary>
            /// Null-safe type test: with no JSON or no type field it gives false. IsImage sends a
            /// mnemonic to the image request in GetMnemonicValueType, and IsEnum picks the combo
            /// box editor.
            /// </summary>
            public bool IsEnum => attributeJson?["type"]?.Value<string>() == "enumType";

            public bool IsImage => attributeJson?["type"]?.Value<string>() == "imageType";

            /// <summary>
            /// The selectable entries of an enum type; UpdateMnemonicValue(MnemonicItem) copies
            /// their symbolString values into EnumTypes. Null when any step of the JSON path is
            /// missing.
            /// </summary>
            public JToken? EnumSelects => attributeJson?["body"]?["enumType"]?["selectable"];

            /// <summary>
            /// Same test as CanEditValue but null-safe, so it can be read on an invalid attribute
            /// without the Valid check.
            /// </summary>
            public bool PermissionWrite => attributeJson?["permission"]?.Value<string>() == "readwrite";
        }

        /// <summary>
        /// Bindable row for one mnemonic path, shared by Mnemonics and by either the input or the
        /// output collection. It holds the fetched value, server value, reference, their statuses
        /// and the check text, and its edit flags decide which cell template (text block, text box
        /// or combo box) is visible.
        /// </summary>
        public class MnemonicItem : INotifyPropertyChanged
        {
            #region boolの生成が重いので、実験回数増えた時にパフォーマンスを向上したい時はなくしてしまう
            /// <summary>
            /// Set by each value fetch: true only when the value request returned status 200.
            /// IsValueEdit and IsReferenceEdit refuse to switch on while it is false.
            /// </summary>
            public bool ValidValue;

            /// <summary>
            /// Set by UpdateMnemonicServerValue from the status of the server_value response.
            /// </summary>
            public bool ValidServerValue;

            private bool isValueEdit;
            private bool isServerValueEdit;
            private bool isReferenceEdit;

            private object? reference;
            private object? value;
            private object? valueStatus;
            private object? serverValue;
            private object? serverValueStatus;
            private object? referenceStatus;
            private string? checkResult;

            /// <summary>
            /// Full mnemonic path, fixed at construction; rows are matched by this path with
            /// ordinal comparison throughout the view.
            /// </summary>
            public string Path { get; }

            /// <summary>
            /// Assigned by the value fetches before the request type is decided; the edit getters
            /// dereference it, so a row can only enter edit mode after a fetch has run.
            /// </summary>
            public MnemonicAttribute Attribute { get; set; }


            /// <summary>
            /// Visibility switches bound by the row templates. Each is derived from the edit flags,
            /// whose setters raise change notifications for these names rather than for themselves.
            /// </summary>
            public bool ValueTextBlockVisible => !IsValueEdit;

            /// <summary>
            /// Text box for non-enum values and combo box for enum values; while Attribute is null
            /// both comparisons give false and neither editor shows.
            /// </summary>
            public bool ValueTextBoxVisible => Attribute?.IsEnum == false && IsValueEdit;

            public bool ValueComboBoxVisible => (Attribute?.IsEnum ?? false) && IsValueEdit;

            public bool ServerValueTextBlockVisible => !IsServerValueEdit;
            public bool ServerValueTextBoxVisible => IsServerValueEdit;

            public bool ReferenceTextBlockVisible => !IsReferenceEdit;

            public bool ReferenceTextBoxVisible => IsReferenceEdit;

            /// <summary>
            /// Shown only when CheckResult holds text, which ParamResultsString gives only for
            /// input paths with recorded errors.
            /// </summary>
            public bool CheckResultTextBlockVisible => !string.IsNullOrEmpty(CheckResult);

            public ObservableCollection<string>? enumTypes { get; set; }
            /// <summary>
            /// Enum symbol choices for the combo box; filled only for writable enum values.
            /// Notifies only when a different collection is assigned.
            /// </summary>
            public ObservableCollection<string>? EnumTypes
            {
                get => enumTypes;
                set
                {
                    if (enumTypes == value) { return; }
                    enumTypes = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("EnumTypes"));
                }
            }

            /// <summary>
            /// Edit mode needs both the stored flag and an editable attribute: even after
            /// MnemonicGrid_MouseUp sets the flag, a read-only permission keeps the text block
            /// shown.
            /// </summary>
            public bool IsValueEdit
            {
                get
                {
                    if (!isValueEdit) { return false; }
                    return Attribute!.CanEditValue();
                }
                // Switching on is ignored unless the last value fetch succeeded; the three
                // visibility names are raised in either case so the row re-renders.
                set
                {
                    if (ValidValue)
                    {
                        isValueEdit = value;
                    }
                    else
                    {
                        isValueEdit = false;
                    }
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ValueTextBlockVisible"));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ValueTextBoxVisible"));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ValueComboBoxVisible"));
                }
            }

            /// <summary>
            /// The getter answers false regardless of the stored flag, so the server value cell
            /// always shows its text block.
            /// </summary>
            public bool IsServerValueEdit
            {
                get => false;
                set
                {
                    if (ValidServerValue)
                    {
                        isServerValueEdit = value;
                    }
                    else
                    {
                        isServerValueEdit = false;
                    }
                    isServerValueEdit = value;
                }
            }

            /// <summary>
            /// Reference editing follows the value pattern, gated by ValidValue in the setter and
            /// by CanEditReference in the getter.
            /// </summary>
            public bool IsReferenceEdit
            {
                get
                {
                    if (!isReferenceEdit) { return false; }
                    return Attribute!.CanEditReference();
                }
                set
                {
                    if (ValidValue)
                    {
                        isReferenceEdit = value;
                    }
                    else
                    {
                        isReferenceEdit = false;
                    }
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ReferenceTextBlockVisible"));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ReferenceTextBoxVisible"));
                }
            }

            /// <summary>
            /// Raises a change on every assignment, even of the same value, unlike the other value
            /// setters below.
            /// </summary>
            public object? Reference
            {
                get => reference;
                set
                {
                    reference = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Reference"));
                }
            }

            /// <summary>
            /// Values are boxed objects, so != compares references: a freshly parsed token with the
            /// same content still counts as a change and notifies.
            /// </summary>
            public object? Value
            {
                get => value;
                set
                {
                    if (this.value != value)
                    {
                        this.value = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Value"));
                    }
                }
            }

            public object? ValueStatus
            {
                get => valueStatus;
                set
                {
                    if (valueStatus != value)
                    {
                        valueStatus = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ValueStatus"));
                    }
                }
            }

            public object? ServerValue
            {
                get => serverValue;
                set
                {
                    if (serverValue != value)
                    {
                        serverValue = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ServerValue"));
                    }
                }
            }

            public object? ServerValueStatus
            {
                get => serverValueStatus;
                set
                {
                    if (serverValueStatus != value)
                    {
                        serverValueStatus = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ServerValueStatus"));
                    }
                }
            }

            public object? ReferenceStatus
            {
                get => referenceStatus;
                set
                {
                    if (referenceStatus != value)
                    {
                        referenceStatus = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ReferenceStatus"));
                    }
                }
            }

            /// <summary>
            /// Filled from CheckResultLists.ParamResultsString after each full value fetch;
            /// notifies on every assignment.
            /// </summary>
            public string? CheckResult
            {
                get => checkResult;
                set
                {
                    checkResult = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CheckResult"));
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;

            public MnemonicItem(string path)
            {
                Path = path;
            }
            #endregion
        }

        /// <summary>
        /// One entry of the check response's errorList; ToString yields "reason:level," with a
        /// trailing comma so entries can be joined directly.
        /// </summary>
        public class CheckError
        {
            public CheckError(string reason, string level)
            {
                Reason = reason;
                Level = level;
            }

            public string Reason { get; set; }

            public string Level { get; set; }

            public override string ToString() => $"{Reason}:{Level},";
        }

        /// <summary>
        /// Errors recorded for one location. ToString joins entries with no extra separator, so two
        /// errors give "Missing:Error,Range:Warning,".
        /// </summary>
        public class CheckResult
        {
            public List<CheckError> Errors { get; set; } = new List<CheckError>();

            public override string ToString()
            {
                var ret = string.Empty;
                foreach (var err in Errors)
                {
                    ret += err.ToString();
                }

                return ret;
            }
        }

        /// <summary>
        /// Result of the last check request, split into package-wide errors and errors keyed by
        /// full mnemonic path. UpdateCheckResultImpl clears and refills it; each row's CheckResult
        /// and the check report read from it.
        /// </summary>
        public class CheckResultList
        {
            /// <summary>
            /// Errors per full mnemonic path; a bucket is created on the first error for that path.
            /// </summary>
            private readonly Dictionary<string, CheckResult> _paramError = new Dictionary<string, CheckResult>();
            /// <summary>
            /// Package-wide errors, including every error that carries no location.
            /// </summary>
            private readonly CheckResult _packageError = new CheckResult();

            public void Clear()
            {
                _paramError.Clear();
                _packageError.Errors.Clear();
            }

            /// <summary>
            /// Files each entry of errorList by its location: an absent location or one that is
            /// neither an input nor an output path goes to the package bucket, others to a per-path
            /// bucket. Example: locations "Tool[1].Input.A" twice and "Tool[1]" once give one path
            /// key holding two errors plus one package error.
            /// </summary>
            public void Parse(JObject jObject)
            {
                if (jObject is null)
                {
                    throw new ArgumentNullException(nameof(jObject));
                }

                var errArray = jObject["errorList"] as JArray;
                foreach (var err in errArray!)
                {
                    var location = err["location"]?.Value<string>();
                    var reason = err["reason"]?.Value<string>();
                    var level = err["level"]?.Value<string>();
                    // A missing reason or level stays null and prints as empty text in the
                    // interpolated ToString.
                    var checkError = new CheckError(reason!, level!);
                    if (string.IsNullOrEmpty(location) || IsPackageOnlyMnemonic(location))
                    {
                        // Location指定が無い場合はPackage全体とみなす
                        _packageError.Errors.Add(checkError);
                    }
                    else
                    {
                        if (!_paramError.ContainsKey(location!))
                        {
                            _paramError[location!] = new CheckResult();
                        }
                        _paramError[location!].Errors.Add(checkError);
                    }
                }
            }

            /// <summary>
            /// Exact, case-sensitive key lookup by full path.
            /// </summary>
            public bool ExistsMnemonicError(string mnemonic) => _paramError.ContainsKey(mnemonic);

            public bool ExistsPackageError => 0 < _packageError.Errors.Count;

            /// <summary>
            /// True when there is any package error or any path bucket; UpdateCheckResult uses it
            /// to enable CheckResultButton.
            /// </summary>
            public bool Exists => ExistsPackageError || 0 < _paramError.Count;

            /// <summary>
            /// Gives the joined errors of one input path, or empty text when the path is an output
            /// path or has no bucket.
            /// </summary>
            public string ParamResultsString(string mnemonicFullPath)
            {
                // CheckLogAPIの仕様変更によりOutputは無視する
                if (IsOutputMnemonic(mnemonicFullPath))
                {
                    return string.Empty;
                }

                if (!ExistsMnemonicError(mnemonicFullPath))
                {
                    return string.Empty;
                }

                return _paramError[mnemonicFullPath].ToString();
            }

            /// <summary>
            /// Multi-line report shown by CheckResultButton_Click: a package line first when
            /// package errors exist, then one "path : errors" line per bucket.
            /// </summary>
            public override string ToString()
            {
                var sb = new StringBuilder();
                if (ExistsPackageError)
                {
                    sb.AppendLine($"PackageError = {_packageError}");
                }

                foreach (var par in _paramError)
                {
                    sb.AppendLine($"{par.Key} : {par.Value}");
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Trigger target used by ExecuteTrigger; All sends an empty target list. Bindings are
        /// notified only when the value actually changes.
        /// </summary>
        private TriggerId _nowTriggerId = TriggerId.All;
        public TriggerId NowTriggerId
        {
            get => _nowTriggerId;
            set
            {
                if (value == _nowTriggerId) { return; }

                _nowTriggerId = value;
                OnPropertyChanged();
            }
        }

        // BackPropが遅い時があり、バックグラウンドで処理しているので、違うスレッドからのアクセスを防御しとく
        private System.Threading.ReaderWriterLockSlim rwLockHistory = new System.Threading.ReaderWriterLockSlim();
        /// <summary>
        /// Read under the read lock and written under the write lock; UpdateMnemonicValues switches
        /// it off for the bulk refresh and back on in its finally block.
        /// </summary>
        private bool _historyRecord = true;
        public bool HistoryRecord
        {
            get
            {
                try
                {
                    rwLockHistory.EnterReadLock();
                    return _historyRecord;
                }
                finally
                {
                    // Checked before exiting so that a failed EnterReadLock does not lead to
                    // exiting a lock that is not held, which would throw.
                    if (rwLockHistory.IsReadLockHeld)
                    {
                        rwLockHistory.ExitReadLock();
                    }
                }
            }
            set
            {
                try
                {
                    rwLockHistory.EnterWriteLock();
                    if (value != _historyRecord)
                    {
                        _historyRecord = value;
                    }
                }
                finally
                {
                    // Same guard for the write lock.
                    if (rwLockHistory.IsWriteLockHeld)
                    {
                        rwLockHistory.ExitWriteLock();
                    }
                }
            }
        }

        /// <summary>
        /// Releases the lock's resources when the view is finalized.
        /// </summary>
        ~MnemonicView()
        {
            rwLockHistory.Dispose();
        }

        /// <summary>
        /// Package type string of a routine; isParentType accepts it as a parent, and
        /// DeletePackageButton_Click routes its packages to DeleteRoutine.
        /// </summary>
        public readonly string InspRoutine = "Task";

        /// <summary>
        /// Names of local packages created successfully through CreateLocalPackage in this view.
        /// DeletePackage and GrabResult treat these names differently; it starts empty, so packages
        /// created elsewhere count as non-local.
        /// </summary>
        private readonly List<string> localPackages = new List<string>();

        /// <summary>
        /// Holds the communication object and answers operation-mode reads and writes;
        /// CommMarshalObject forwards to it.
        /// </summary>
        public OperationModeController OperationController = new OperationModeController();

        /// <summary>
        /// Must be set before any request is sent. The operation-mode controller shares it.
        /// </summary>
        public ICommMarshalObject CommMarshalObject { get => OperationController.CommMarshalObject; set => OperationController.CommMarshalObject = value; }

        /* VisionApiDotNet.Mnemonic.MnemonicView.xaml内の表記と同じである必要がある */
        public ObservableCollection<PackageItem> Packages { get; } = new ObservableCollection<PackageItem>();
        /// <summary>
        /// All mnemonics of the current package; InputMnemonics and OutputMnemonics partition them
        /// by IsOutputMnemonic.
        /// </summary>
        public ObservableCollection<MnemonicItem> Mnemonics { get; } = new ObservableCollection<MnemonicItem>();
        public Collection<MnemonicItem> InputMnemonics { get; } = new Collection<MnemonicItem>();
        public Collection<MnemonicItem> OutputMnemonics { get; } = new Collection<MnemonicItem>();
        /// <summary>
        /// Filtered and ordered views bound to the two list views, rebuilt by
        /// FilterAndSortMnemonics; they must be cleared before each refill because the fill only
        /// appends.
        /// </summary>
        public ObservableCollection<MnemonicItem> SortedInputMnemonics { get; } = new ObservableCollection<MnemonicItem>();
        public ObservableCollection<MnemonicItem> SortedOutputMnemonics { get; } = new ObservableCollection<MnemonicItem>();
        /// <summary>
        /// Last check results, refreshed at the start of UpdateMnemonicValues.
        /// </summary>
        public CheckResultList CheckResultLists { get; } = new CheckResultList();

        /* VisionApiDotNet.Mnemonic.MnemonicView.xaml内の表記と同じである必要がある */


        public ClientType RequestClientType
        {
            // The combo box item order must match the ClientType numbering, since the selected
            // index is cast straight to the enum and back.
            get => (ClientType)RequestClientTypeComboBox.SelectedIndex;
            set => RequestClientTypeComboBox.SelectedIndex = (int)value;
        }

        private string? _requestUri;
        private string? selectedMnemonic;
        /// <summary>
        /// Stored option; the IsAutoLockResult getter still reports false for the system service.
        /// </summary>
        private bool isAutoLockResult = true;
        private bool isAllManually = false;
        private bool isAbleGetServerValue = false;
        /// <summary>
        /// Re-entrancy guard: set while lists or selections are changed in code, so the
        /// SelectionChanged handlers return at once instead of fetching again.
        /// </summary>
        private bool isUpdating;
        /// <summary>
        /// Revision number from the last LockResult, -1 when none was taken or locking failed; sent
        /// as revisionNumber in read requests and handed back to UnlockResult.
        /// </summary>
        private long lockResultRevisionNumber = -1;
        /// <summary>
        /// Hook for rewriting URIs, identity by default. It is applied when RequestUri is stored,
        /// again when it is read, and once more on each request's full URI.
        /// </summary>
        public Func<string, string> ConvertUri { get; set; } = delegate (string uri) { return uri; };

        /// <summary>
        /// Notifies only when the converted new value differs from the stored one.
        /// </summary>
        public string RequestUri
        {
            get => ConvertUri(_requestUri);
            set
            {
                var tmp = ConvertUri(value);
                if (tmp == _requestUri) { return; }

                _requestUri = tmp;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Agent string for every request header, read from the text box at send time.
        /// </summary>
        public string RequestAgent
        {
            get => RequestAgentTextBox.Text;
            set => RequestAgentTextBox.Text = value;
        }

        /// <summary>
        /// Selects by exact name; a null or unknown name clears the selection.
        /// </summary>
        public string? SelectedPackage
        {
            get => (PackageListView.SelectedItem as PackageItem)?.Package;
            set => PackageListView.SelectedItem = Packages.FirstOrDefault(p => string.Equals(p.Package, value, StringComparison.Ordinal));
        }

        public string? SelectedPackageType => (PackageListView.SelectedItem as PackageItem)?.Type;

        /// <summary>
        /// Every assignment, even of the same path, fetches the value and attribute again for the
        /// detail pane.
        /// </summary>
        public string? SelectedMnemonic
        {
            get => selectedMnemonic;
            set
            {
                selectedMnemonic = value;
                UpdateSelectedMnemonicValueAndAttribute();
            }
        }

        /// <summary>
        /// Path of the selected input row; the setter looks the row up by exact path, and an
        /// unknown path clears the selection.
        /// </summary>
        public string? SelectedInputMnemonic
        {
            get => (InputMnemonicListView.SelectedItem as MnemonicItem)?.Path;
            set => InputMnemonicListView.SelectedItem = InputMnemonics.FirstOrDefault(p => string.Equals(p.Path, value, StringComparison.Ordinal));
        }

        public string? SelectedOutputMnemonic
        {
            get => (OutputMnemonicListView.SelectedItem as MnemonicItem)?.Path;
            set => OutputMnemonicListView.SelectedItem = OutputMnemonics.FirstOrDefault(p => string.Equals(p.Path, value, StringComparison.Ordinal));
        }

        public string? SelectedOperationMode { get; private set; }

        /// <summary>
        /// Read by each single-path fetch to decide whether to wrap it in LockResult and
        /// UnlockResult.
        /// </summary>
        public bool IsAutoLockResult
        {
            get
            {
                // SystemApiServiceの場合は対象外
                if (UriIsSystemApiService)
                {
                    return false;
                }
                return isAutoLockResult;
            }
            set
            {
                isAutoLockResult = value;
            }
        }

        /// <summary>
        /// When true, a committed edit refreshes only the edited row; otherwise every mnemonic is
        /// fetched again (see the UpdateView calls).
        /// </summary>
        public bool IsGetAllManually
        {
            get => isAllManually;
            set => isAllManually = value;
        }

        /// <summary>
        /// Gates the extra server_value request in UpdateMnemonicServerValue.
        /// </summary>
        public bool IsAbleGetServerValue
        {
            get => isAbleGetServerValue;
            set => isAbleGetServerValue = value;
        }

        /// <summary>
        /// Decides locking for the mnemonic list request; it reads the check box directly, so it
        /// always follows the UI state.
        /// </summary>
        public bool IsAutoLockResultForMnemonicList
        {
            get
            {
                // SystemApiServiceの場合は対象外
                if (UriIsSystemApiService)
                {
                    return false;
                }
                return AutoLockResultCheckBoxForMnemonicList.IsChecked ?? false;
            }
            set => AutoLockResultCheckBoxForMnemonicList.IsChecked = value;
        }

        /// <summary>
        /// Case-sensitive substring test on the current URI; it turns off locking, reference
        /// fetching and GrabResult.
        /// </summary>
        public bool UriIsSystemApiService
        {
            get => -1 != RequestUri.IndexOf("SystemApiService");
        }

        private bool _isVisionEngineMode;

        /// <summary>
        /// Also enables GrabResultButton and shows or collapses the two server value columns.
        /// </summary>
        public bool IsVisionEngineMode
        {
            get => _isVisionEngineMode;
            set
            {
                _isVisionEngineMode = value;
                GrabResultButton.IsEnabled = value;
                SetVisibleServerValue();
            }
        }

        /// <summary>
        /// Zero width hides the server value columns; in vision engine mode they are auto-sized
        /// again instead.
        /// </summary>
        private void SetVisibleServerValue()
        {
            if (_isVisionEngineMode)
            {
                FitColumnWidth(InputMnemonicServerValueColumn);
                FitColumnWidth(InputMnemonicServerValueStatusColumn);
                return;
            }

            InputMnemonicServerValueColumn.Width = 0;
            InputMnemonicServerValueStatusColumn.Width = 0;
        }

        /// <summary>
        /// Appends nine fixed entries, one system service and eight numbered vision services; a
        /// second call would add them again.
        /// </summary>
        public void SetUriList()
        {
            RequestUriComboBox.Items.Add("interDomain://system/SystemApiService/");
            RequestUriComboBox.Items.Add("interDomain://vision/0/VisionApiService/");
            RequestUriComboBox.Items.Add("interDomain://vision/1/VisionApiService/");
            RequestUriComboBox.Items.Add("interDomain://vision/2/VisionApiService/");
            RequestUriComboBox.Items.Add("interDomain://vision/3/VisionApiService/");
            RequestUriComboBox.Items.Add("interDomain://vision/4/VisionApiService/");
            RequestUriComboBox.Items.Add("interDomain://vision/5/VisionApiService/");
            RequestUriComboBox.Items.Add("interDomain://vision/6/VisionApiService/");
            RequestUriComboBox.Items.Add("interDomain://vision/7/VisionApiService/");
        }

        /// <summary>
        /// Filter history as plain strings; the setter replaces all combo box items with the given
        /// sequence.
        /// </summary>
        public IEnumerable<string> MnemonicFilterHistory
        {
            get => MnemonicFilterComboBox.Items.OfType<string>();
            set
            {
                MnemonicFilterComboBox.Items.Clear();
                foreach (var filter in value)
                {
                    MnemonicFilterComboBox.Items.Add(filter);
                }
            }
        }

        /// <summary>
        /// Makes this instance the binding source for the XAML. The filter's text changes are
        /// caught through the routed TextBoxBase.TextChangedEvent, raised by the editable combo
        /// box's inner text box. The trigger timer is wired here but only started by the endless
        /// toggle.
        /// </summary>
        public MnemonicView()
        {
            InitializeComponent();

            DataContext = this;

            MnemonicFilterComboBox.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(FilterComboBox_TextChanged));

            runTimer.Tick += RunTimer_Tick;
        }

        /// <summary>
        /// Owner window for the dialogs opened by this view.
        /// </summary>
        private static Window ParentWindow => Application.Current.MainWindow;

        /// <summary>
        /// Rebuilds Packages from package_members while keeping the selection by name: "Tool[2]" is
        /// reselected if it still exists, otherwise nothing stays selected. Errors go to a message
        /// box, and the finally block restores the selection and column widths even then.
        /// </summary>
        private void UpdatePackageList()
        {
            var selectedPackage = SelectedPackage;
            try
            {
                Packages.Clear();

                // Sent with an empty body; each array element must carry package and type fields.
                var jsonString = Process(CommMethod.GET, "package_members", new JObject()).Body.JSON;
                var rootJson = JObject.Parse(jsonString);
                var jsonArray = (JArray?)rootJson["array"];
                foreach (var json in jsonArray!)
                {
                    var package = json["package"]?.Value<string>();
                    var type = json["type"]?.Value<string>();
                    Packages.Add(new PackageItem(package!, type));
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
            finally
            {
                SelectedPackage = selectedPackage;

                FitColumnWidth(PackageNameColumn);
                FitColumnWidth(PackageTypeColumn);
            }
        }

        private void UpdateMnemonicList()
        {
            UpdateMnemonicList(SelectedPackage, SelectedPackageType);
        }

        /// <summary>
        /// Rebuilds every mnemonic collection for one package. The request part may fail or return
        /// early, but the finally block always re-partitions, filters, sorts and restores the
        /// previous selection, so the lists are rebuilt consistently in every case.
        /// </summary>
        private void UpdateMnemonicList(string? package, string packageType)
        {
            var selectedMnemonic = SelectedMnemonic;
            try
            {
                // Optional lock for the members request; released in the finally block.
                if (IsAutoLockResultForMnemonicList)
                {
                    lockResultRevisionNumber = LockResult();
                }

                Mnemonics.Clear();
                // Load and Save stay disabled until UpdateMnemonicValues has fetched values, which
                // also sets the Attribute of each row that LoadValuesButton_Click reads.
                LoadValuesButton.IsEnabled = false;
                SaveValuesButton.IsEnabled = false;
                // No package: return early, which leaves empty lists once the finally block has
                // run.
                if (string.IsNullOrEmpty(package))
                {
                    return;
                }

                var jsonRequest = new JObject()
                {
                    ["schemaType"] = "GetValueDefinition",
                    ["path"] = package,
                    ["revisionNumber"] = lockResultRevisionNumber,
                };
                var response = Process(CommMethod.GET, "members", jsonRequest);
                // An invalid JSON body leaves the list empty without any message.
                if (response.Body.ValidJson)
                {
                    var rootJson = JObject.Parse(response.Body.JSON);
                    var jsonArray = (JArray?)rootJson["array"];
                    foreach (var json in jsonArray!)
                    {
                        // Each array element is a full mnemonic path string.
                        var fieldPath = json.Value<string>();
                        Mnemonics.Add(new MnemonicItem(fieldPath));
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
            finally
            {
                if (IsAutoLockResultForMnemonicList)
                {
                    UnlockResult(lockResultRevisionNumber);
                }

                InputMnemonics.Clear();
                OutputMnemonics.Clear();
                SortedInputMnemonics.Clear();
                SortedOutputMnemonics.Clear();
                // Partition: paths matching the output or result pattern go to OutputMnemonics,
                // every other path to InputMnemonics.
                foreach (var mnemonic in Mnemonics)
                {
                    if (IsOutputMnemonic(mnemonic.Path))
                    {
                        OutputMnemonics.Add(mnemonic);
                    }
                    else
                    {
                        InputMnemonics.Add(mnemonic);
                    }
                }
                // Runs after the split and before filtering, so the sorted views reflect whatever
                // it does to the collections.
                var addMnemonicLogic = new AppendMnemonics(Mnemonics, InputMnemonics, OutputMnemonics);
                addMnemonicLogic.Execute(package, packageType);

                FilterAndSortMnemonics(InputMnemonics, SortedInputMnemonics);
                FilterAndSortMnemonics(OutputMnemonics, SortedOutputMnemonics);

                // Reselects the previous mnemonic in whichever list its path belongs to; if the
                // path is gone the lookup yields null and that list has no selection.
                if (!string.IsNullOrEmpty(selectedMnemonic))
                {
                    if (IsOutputMnemonic(selectedMnemonic))
                    {
                        SelectedOutputMnemonic = selectedMnemonic;
                    }
                    else
                    {
                        SelectedInputMnemonic = selectedMnemonic;
                    }
                }

                // Assigning the property fetches the detail pane value and attribute for the
                // remembered path again.
                SelectedMnemonic = selectedMnemonic;

                FitColumnWidth(InputMnemonicPathColumn);
                FitColumnWidth(OutputMnemonicPathColumn);
            }
        }

        /// <summary>
        /// Case-sensitive, and needs at least one character before ".Output." or ".result.":
        /// "Tool[1].Output.Count" matches, "Output.Count" does not.
        /// </summary>
        private static bool IsOutputMnemonic(string? mnemonic)
        {
            return Regex.IsMatch(mnemonic!, @"^(.+)\.Output\..*") ||
                   Regex.IsMatch(mnemonic!, @"^(.+)\.result\..*");
        }

        /// <summary>
        /// Same shape for ".Input.": "Tool[1].Input.Gain" matches.
        /// </summary>
        private static bool IsInputMnemonic(string? mnemonic)
        {
            return Regex.IsMatch(mnemonic!, @"^(.+)\.Input\..*");
        }

        /// <summary>
        /// Neither input nor output, such as a bare package name; CheckResultList files errors at
        /// such locations as package errors.
        /// </summary>
        private static bool IsPackageOnlyMnemonic(string? mnemonic)
        {
            return !IsOutputMnemonic(mnemonic) && !IsInputMnemonic(mnemonic);
        }

        /// <summary>
        /// Appends the items passing the space-separated filter to sortedMnemonics, ordered by
        /// SortOrder. Plain words must occur and words starting with "-" must not, both ignoring
        /// case: "camera -light" keeps "Tool[1].Input.Camera[0].Gain" but drops
        /// "Tool[1].Input.Camera[0].LightLevel". Callers clear the target first.
        /// </summary>
        private void FilterAndSortMnemonics(Collection<MnemonicItem> mnemonics, ObservableCollection<MnemonicItem> sortedMnemonics)
        {
            IEnumerable<MnemonicItem> filteredMnemonics = mnemonics;

            var filterStrings = MnemonicFilterComboBox.Text.Split(' ');
            foreach (var filterString in filterStrings)
            {
                // Consecutive spaces produce empty parts, which are skipped.
                if (string.IsNullOrEmpty(filterString))
                {
                    continue;
                }

                if (filterString[0] == '-')
                {
                    // 除外フィルタ
                    var actualFilterString = filterString.Substring(1);
                    // A bare "-" excludes nothing.
                    if (!string.IsNullOrEmpty(actualFilterString))
                    {
                        filteredMnemonics = filteredMnemonics.Where(value => value.Path.IndexOf(actualFilterString, StringComparison.OrdinalIgnoreCase) == -1);
                    }
                }
                else
                {
                    // 包含フィルタ
                    filteredMnemonics = filteredMnemonics.Where(value => value.Path.IndexOf(filterString, StringComparison.OrdinalIgnoreCase) >= 0);
                }
            }

            // OrderBy is stable, so mnemonics with an equal order keep the order the server
            // returned.
            var sorted = filteredMnemonics.OrderBy(value => SortOrder(value));
            foreach (var mec in sorted)
            {
                sortedMnemonics.Add(mec);
            }
        }

        /// <summary>
        /// Reads the bracketed number following target, or -1 when there is none. The dots in
        /// target act as regex wildcards. Example: text "X.Input.Camera[12].Gain" with target
        /// "Input.Camera" matches "Input.Camera[12]", and stripping non-digits leaves 12.
        /// </summary>
        private int GetNumberPartValue(string text, string target)
        {
            var match = Regex.Match(text, target + "\\[[0-9]{1,}\\]");
            if (!match.Success) { return -1; }

            int val = -1;
            try
            {
                // Removes every non-digit from the whole match; a number too large for int throws,
                // is written to the console and leaves -1.
                val = int.Parse(Regex.Replace(match.Value, @"[^0-9]", ""));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

            return val;
        }

        /// <summary>
        /// Coarse ordering key for the list views: the first matching substring test wins, and some
        /// groups add the bracketed index. Example: "Tool[1].Input.Camera[2].Exposure" passes no
        /// earlier test, hits "Input.Camera" and gets 200 + 2 = 202; without an index it would get
        /// 200 - 1 = 199. Paths matching nothing get 800.
        /// </summary>
        private int SortOrder(MnemonicItem mnemonic)
        {
            int order = 0;

            if (mnemonic.Path == null)
            {
                order = 800; // 分類なしの項目
                return order;
            }

            else if (mnemonic.Path.Contains("General"))
            {
                order = 0;
            }
            else if (mnemonic.Path.Contains("Input.Origin"))
            {
                order = 100;
            }
            else if (mnemonic.Path.Contains("Input.Detection"))
            {
                order = 200;
            }
            else if (mnemonic.Path.Contains("Detail"))
            {
                order = 300;
            }
            else if (mnemonic.Path.Contains("Input.Region.Shape"))
            {
                order = 300;
            }
            else if (mnemonic.Path.Contains("Input.PatternRegion.Shape"))
            {
                order = 400;
            }
            else if (mnemonic.Path.Contains("Input.Extraction"))
            {
                order = 500;
            }
            else if (mnemonic.Path.Contains("ImageEnhancement.Filter"))
            {
                order = 700;
            }
            else if (mnemonic.Path.Contains("System.CaptureCommon.Input.CameraGroup.Camera"))
            {
                // Tested before the shorter CameraGroup and Camera tests below, whose substrings
                // this one contains; "...CameraGroup.Camera[3]" gets 150 + 3 = 153.
                order = 150 + GetNumberPartValue(mnemonic.Path, @"System.CaptureCommon.Input.CameraGroup.Camera");
            }
            else if (mnemonic.Path.Contains("System.CaptureCommon.Input.CameraGroup.Light"))
            {
                order = 200 + GetNumberPartValue(mnemonic.Path, @"System.CaptureCommon.Input.CameraGroup.Light");
            }
            else if (mnemonic.Path.Contains("System.CaptureCommon.Input.CameraGroup"))
            {
                order = 100 + GetNumberPartValue(mnemonic.Path, @"System.CaptureCommon.Input.CameraGroup");
            }
            else if (mnemonic.Path.Contains("System.CaptureCommon.Input.Camera"))
            {
                order = 300 + GetNumberPartValue(mnemonic.Path, @"System.CaptureCommon.Input.Camera");
            }
            else if (mnemonic.Path.Contains("System.CaptureCommon.Input.Light"))
            {
                order = 400 + GetNumberPartValue(mnemonic.Path, @"System.CaptureCommon.Input.Light");
            }
            else if (mnemonic.Path.Contains("System.CaptureCommon.Input.Bandwidth.Camera"))
            {
                order = 450 + GetNumberPartValue(mnemonic.Path, @"System.CaptureCommon.Input.Bandwidth.Camera");
            }
            else if (mnemonic.Path.Contains("Input.Camera"))
            {
                order = 200 + GetNumberPartValue(mnemonic.Path, @"Input.Camera");
            }
            else if (mnemonic.Path.Contains("Input.Light"))
            {
                order = 300;
            }
            else if (mnemonic.Path.Contains("Input.Trigger"))
            {
                order = 400 + GetNumberPartValue(mnemonic.Path, @"Input.Trigger");
            }
            else if (mnemonic.Path.Contains("Input.CaptureMode"))
            {
                order = 500 + GetNumberPartValue(mnemonic.Path, @"Input.CaptureMode");
            }
            else if (mnemonic.Path.Contains("Input.Flash"))
            {
                order = 600;
            }
            else if (mnemonic.Path.Contains("Input.FlashPlug"))
            {
                order = 700;
            }
            else if (Regex.IsMatch(mnemonic.Path, @"^(.+)\.Limit\..*") ||
                     Regex.IsMatch(mnemonic.Path, @"^(.+)\.Graphic\..*"))
            {
                // Inside this branch the path contains ".Limit." or ".Graphic.", so Limit gives
                // 900, otherwise Graphic gives 1000; a path containing both ranks as Limit.
                if (mnemonic.Path.Contains("Limit"))
                {
                    order = 900;
                }
                else if (mnemonic.Path.Contains("Graphic"))
                {
                    order = 1000;
                }
                else
                {
                    order = 800;
                }
            }
            else
            {
                order = 800;
            }

            return order;
        }

        /// <summary>
        /// Adds an output row to the full and output collections only; it reaches the list views
        /// after the next FilterAndSortMnemonics.
        /// </summary>
        private void AddOutputMnemonic(string mnemonic)
        {
            var item = new MnemonicItem(mnemonic);
            Mnemonics.Add(item);
            OutputMnemonics.Add(item);
        }

        /// <summary>
        /// Refreshes the detail pane for SelectedMnemonic; each of the two calls takes and releases
        /// its own lock when auto lock is on.
        /// </summary>
        private void UpdateSelectedMnemonicValueAndAttribute()
        {
            UpdateMnemonicValue(SelectedMnemonic);
            UpdateMnemonicAttribute(SelectedMnemonic);
        }

        /// <summary>
        /// Fills the detail pane for one path: takes the lock if enabled, clears the pane, fetches
        /// the attribute to choose the request type, then shows formatted JSON, image size with
        /// bitmap, or graphic text. Any exception puts its message in the status text and a message
        /// box; the finally block unlocks.
        /// </summary>
        private void UpdateMnemonicValue(string? mnemonic)
        {
            try
            {
                if (IsAutoLockResult)
                {
                    lockResultRevisionNumber = LockResult();
                }

                ClearMnemonicValue();
                // An empty path leaves the pane cleared; the finally block still unlocks.
                if (string.IsNullOrEmpty(mnemonic))
                {
                    return;
                }

                var attribute = CreateAttribute(mnemonic!, lockResultRevisionNumber);
                var type = GetMnemonicValueType(mnemonic!, attribute);
                var response = GetMnemonicValue(type, mnemonic!);
                // The numeric response status is shown as invariant text.
                ValueStatusTextBlock.Text = response.Header.ResponseStatus.ToString(CultureInfo.InvariantCulture);
                switch (type)
                {
                    case MnemonicValueType.Value:
                        {
                            // Plain values show the pretty-printed response body and no image.
                            SetValueText(JsonFormatter.Format(response.Body.JSON));
                            SetValueImage(null);
                            break;
                        }
                    case MnemonicValueType.ViewImage:
                        {
                            // Large images arrive in named shared memory instead of the body: the
                            // mapping is opened by name and SharedMemorySize bytes are copied into
                            // Binary, after which both delivery ways are handled alike.
                            if (response.Body.SharedMemorySize != 0 && response.Body.Binary == null)
                            {
                                using var memoryMappedFile = MemoryMappedFile.OpenExisting(response.Body.SharedMemoryFileName);
                                using var stream = memoryMappedFile.CreateViewStream();
                                response.Body.Binary = new byte[response.Body.SharedMemorySize];
                                stream.Read(response.Body.Binary, 0, response.Body.SharedMemorySize);
                            }

                            // Images show their size as text plus the bitmap, tagged with the path
                            // for saving.
                            SetValueText(GetImageInfo(response.Body.Binary));
                            SetValueImage(GetImage(response.Body.Binary), mnemonic);
                            break;
                        }
                    case MnemonicValueType.Graphic:
                    case MnemonicValueType.Graphic3D:
                        {
                            if (response.Body.SharedMemorySize != 0 && response.Body.Binary == null)
                            {
                                using var memoryMappedFile = MemoryMappedFile.OpenExisting(response.Body.SharedMemoryFileName);
                                using var stream = memoryMappedFile.CreateViewStream();
                                response.Body.Binary = new byte[response.Body.SharedMemorySize];
                                stream.Read(response.Body.Binary, 0, response.Body.SharedMemorySize);
                            }

                            // A failed status writes an error line first; if the body still
                            // carries binary data, that text then replaces the error line.
                            if (response.Header.ResponseStatus != 200)
                            {
                                // 取得失敗
                                var name = type == MnemonicValueType.Graphic ? "graphic" : "graphic3d";
                                SetValueText("GET " + name + "にてError: " + response.Header.ResponseStatus + "\n");
                            }

                            // 正常時はbinaryが返ってくるので、それをテキストとして表示する
                            if (response.Body.Binary != null)
                            {
                                // Decodes the body with Encoding.Default, which is the system code
                                // page on .NET Framework and UTF-8 on .NET Core and later.
                                SetValueText(Encoding.Default.GetString(response.Body.Binary));
                            }
                            SetValueImage(null);
                            break;
                        }
                    // GetMnemonicValueType never returns ServerValue, the only value left for this
                    // branch.
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (Exception ex)
            {
                ValueStatusTextBlock.Text = ex.Message;
                MessageBox.Show(ex.ToString());
            }
            finally
            {
                if (IsAutoLockResult)
                {
                    UnlockResult(lockResultRevisionNumber);
                }
            }
        }

        /// <summary>
        /// Kind of read request; it selects both the schemaType and the URI tail in
        /// GetMnemonicValue. ServerValue is requested only by UpdateMnemonicServerValue.
        /// </summary>
        private enum MnemonicValueType
        {
            Value,
            ServerValue,
            ViewImage,
            Graphic,
            Graphic3D
        }

        /// <summary>
        /// Builds and sends a GET for one path. Value and ServerValue share the GetValueDefinition
        /// schema but go to value and server_value; images add a 1:1 resolution; both graphic kinds
        /// add an empty externalId and settings array. Every kind carries the stored
        /// lockResultRevisionNumber.
        /// </summary>
        private CommResponseObject GetMnemonicValue(MnemonicValueType valueType, string mnemonic)
        {
            string schemaType;
            switch (valueType)
            {
                case MnemonicValueType.Value:
                case MnemonicValueType.ServerValue:
                    schemaType = "GetValueDefinition";
                    break;
                case MnemonicValueType.ViewImage:
                    schemaType = "VisionGetImage";
                    break;
                case MnemonicValueType.Graphic:
                case MnemonicValueType.Graphic3D:
                    schemaType = "GetGraphicConfiguration";
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            JObject jsonObj;
            if (valueType == MnemonicValueType.ViewImage)
            {
                jsonObj = new JObject
                {
                    ["schemaType"] = schemaType,
                    ["path"] = mnemonic,
                    ["revisionNumber"] = lockResultRevisionNumber,
                    ["resolution"] = "RATIO_1_1",
                };
            }
            else if (valueType == MnemonicValueType.Graphic)
            {
                jsonObj = new JObject
                {
                    ["schemaType"] = schemaType,
                    ["path"] = mnemonic,
                    ["revisionNumber"] = lockResultRevisionNumber,
                    ["externalId"] = "",
                    ["settings"] = new JArray(),
                };
            }
            else if (valueType == MnemonicValueType.Graphic3D)
            {
                jsonObj = new JObject
                {
                    ["schemaType"] = schemaType,
                    ["path"] = mnemonic,
                    ["revisionNumber"] = lockResultRevisionNumber,
                    ["externalId"] = "",
                    ["settings"] = new JArray(),
                };
            }
            else
            {
                jsonObj = new JObject
                {
                    ["schemaType"] = schemaType,
                    ["path"] = mnemonic,
                    ["revisionNumber"] = lockResultRevisionNumber,
                };
            }

            string requestPath;
            switch (valueType)
            {
                case MnemonicValueType.Value:
                    requestPath = "value";
                    break;
                case MnemonicValueType.ServerValue:
                    requestPath = "server_value";
                    break;
                case MnemonicValueType.ViewImage:
                    requestPath = "image";
                    break;
                case MnemonicValueType.Graphic:
                    requestPath = "graphic";
                    break;
                case MnemonicValueType.Graphic3D:
                    requestPath = "graphic3d";
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            return Process(CommMethod.GET, requestPath, jsonObj);
        }

        /// <summary>
        /// Requests value and type together for a single path through values_and_types; used for
        /// .Output.CalcResult rows, whose type is needed to decode the value.
        /// </summary>
        private CommResponseObject GetMnemonicValueAndType(string mnemonic)
        {
            var jsonObj = new JObject
            {
                ["schemaType"] = "GetValues",
                ["paths"] = new JArray
                {
                    new JObject
                    {
                        ["path"] = mnemonic,
                    }
                },
                ["revisionNumber"] = lockResultRevisionNumber,
            };
            return Process(CommMethod.GET, "values_and_types", jsonObj);
        }

        private void ClearMnemonicValue()
        {
            ValueStatusTextBlock.Text = string.Empty;
            SetValueText(string.Empty);
            SetValueImage(null);
        }

        /// <summary>
        /// An image attribute wins first, then the graphic patterns on output paths. The 3D test
        /// must run before the plain one because the plain pattern also matches a .3D path: in
        /// "T.Output.Graphic.Edge.3D", (.+)(\w+)$ matches "Edge.3" and "D". Everything else is a
        /// plain value.
        /// </summary>
        private static MnemonicValueType GetMnemonicValueType(string mnemonic, MnemonicAttribute attribute)
        {
            if (attribute.IsImage)
            {
                return MnemonicValueType.ViewImage;
            }

            if (Regex.Match(mnemonic, @"^(.+)\.Output\.(.*)Graphic\.(.+)(\w+)\.3D$").Success)
            {
                return MnemonicValueType.Graphic3D;
            }

            if (Regex.Match(mnemonic, @"^(.+)\.Output\.(.*)Graphic\.(.+)(\w+)$").Success)
            {
                return MnemonicValueType.Graphic;
            }

            return MnemonicValueType.Value;
        }

        /// <summary>
        /// Text for the value column: "null" without data, the size from BinaryImage.GetSize, or
        /// the exception message when the bytes cannot be read as an image.
        /// </summary>
        private static string GetImageInfo(byte[]? binary)
        {
            if (binary == null) { return "null"; }

            try
            {
                var size = BinaryImage.GetSize(binary);
                return size.ToString();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Bitmap for the detail pane, or null when there is no data or decoding throws;
        /// SetValueImage then collapses the image.
        /// </summary>
        private static ImageSource? GetImage(byte[]? binary)
        {
            if (binary == null) { return null; }

            try
            {
                return RequestView.CreateBitmapImage(binary);
            }
            catch // 画像取得失敗も考えられるので、Nullを返す
            {
                return null;
            }
        }

        private void SetValueText(string? text)
        {
            ValueTextBox.Text = text;
        }

        /// <summary>
        /// Shows or collapses the image and mirrors it into the tooltip, sized as the image plus
        /// padding and capped at 800 per side: a 1024x600 image with 4-unit padding gives 800x608.
        /// The mnemonic goes into Tag to name saved files.
        /// </summary>
        private void SetValueImage(ImageSource? imageSource, string? mnemonic = "")
        {
            ValueImage.Source = imageSource;
            ValueImage.Visibility = imageSource != null ? Visibility.Visible : Visibility.Collapsed;

            ValueImageToolTipImage.Source = imageSource;

            if (imageSource is null) { return; }

            ValueImageToolTipImage.Width = Math.Min(imageSource.Width + ValueImageToolTip.Padding.Left + ValueImageToolTip.Padding.Right, 800);
            ValueImageToolTipImage.Height = Math.Min(imageSource.Height + ValueImageToolTip.Padding.Top + ValueImageToolTip.Padding.Bottom, 800);
            ValueImageToolTipImage.Tag = mnemonic;
        }

        /// <summary>
        /// Saves the tooltip bitmap through a save dialog. The default file name is the mnemonic
        /// plus a local timestamp; the chosen extension, compared in lower case, picks the encoder,
        /// and an extension outside the list saves nothing.
        /// </summary>
        private void ValueImage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var mnemonic = ValueImageToolTipImage.Tag as string;
            System.Windows.Forms.SaveFileDialog sfd = new System.Windows.Forms.SaveFileDialog();
            sfd.Filter = "png|*.png|bmp|*.bmp|jpg|*.jpg|gif|*.gif|tif|*.tif";
            sfd.FileName = mnemonic + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".png";
            sfd.DefaultExt = "png";

            if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                System.Windows.Media.Imaging.BitmapEncoder encoder = null;

                switch (System.IO.Path.GetExtension(sfd.FileName).ToLower())
                {
                    case ".bmp":
                        encoder = new System.Windows.Media.Imaging.BmpBitmapEncoder();
                        break;
                    case ".gif":
                        encoder = new System.Windows.Media.Imaging.GifBitmapEncoder();
                        break;
                    case ".jpg":
                        encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder();
                        break;
                    case ".png":
                        encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                        break;
                    case ".tif":
                        encoder = new System.Windows.Media.Imaging.TiffBitmapEncoder();
                        break;
                    default:
                        return;
                }

                var item = ValueImageToolTipImage.Source as System.Windows.Media.Imaging.BitmapSource;
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(item));

                using (System.IO.Stream stream = new System.IO.FileStream(sfd.FileName, System.IO.FileMode.Create))
                {
                    encoder.Save(stream);
                }
            }
        }

        /// <summary>
        /// Fills the attribute text box with the formatted attribute JSON for one path, with the
        /// same locking and error handling as UpdateMnemonicValue.
        /// </summary>
        private void UpdateMnemonicAttribute(string? mnemonic)
        {
            try
            {
                if (IsAutoLockResult)
                {
                    lockResultRevisionNumber = LockResult();
                }

                ClearMnemonicAttribute();
                if (string.IsNullOrEmpty(mnemonic))
                {
                    return;
                }

                var jsonObj = new JObject
                {
                    ["schemaType"] = "GetValueDefinition",
                    ["path"] = mnemonic,
                    ["revisionNumber"] = lockResultRevisionNumber,
                };
                var response = Process(CommMethod.GET, "attribute", jsonObj);
                AttributeTextBox.Text = JsonFormatter.Format(response.Body.JSON);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
            finally
            {
                if (IsAutoLockResult)
                {
                    UnlockResult(lockResultRevisionNumber);
                }
            }
        }

        private void ClearMnemonicAttribute()
        {
            AttributeTextBox.Text = string.Empty;
        }

        /// <summary>
        /// Builds the full URI and sends one JSON request synchronously through CommMarshalObject.
        /// With a serviceName the last segment of RequestUri is swapped, so "a/b/OldService/"
        /// becomes "a/b/NewService/"; without one the base is kept. A slash is ensured before uri
        /// is appended, e.g. "a/b/OldService/" plus "value" gives "a/b/OldService/value". The body
        /// goes out as indented JSON with client type and agent from the UI.
        /// </summary>
        private CommResponseObject Process(CommMethod method, string? serviceName, string uri, JObject body)
        {
            var fullUri = RequestUri;
            if (!string.IsNullOrEmpty(serviceName))
            {
                // Trailing slashes are trimmed first so LastIndexOf finds the slash before the
                // service segment rather than the final one.
                fullUri = fullUri.TrimEnd('/');
                fullUri = fullUri.Remove(fullUri.LastIndexOf('/'));
                fullUri = fullUri + "/" + serviceName;
            }

            if (!fullUri.EndsWith("/"))
            {
                fullUri = fullUri + "/";
            }

            fullUri += uri;

            var request = new CommRequestObject()
            {
                Header = new CommRequestHeaderObject()
                {
                    ClientType = RequestClientType,
                    Method = method,
                    Uri = ConvertUri(fullUri),
                    ContentType = ContentType.JSON,
                    Agent = RequestAgent
                },
                Body = new CommRequestBodyObject()
                {
                    JSON = body.ToString(Formatting.Indented)
                }
            };

            CommMarshalObject.Process(request, out var response);

            return response;
        }

        private CommResponseObject Process(CommMethod method, string uri, JObject body)
        {
            return Process(method, null, uri, body);
        }

        /// <summary>
        /// Refreshes the check results for a package and enables CheckResultButton only when some
        /// error was recorded.
        /// </summary>
        private void UpdateCheckResult(string? packageId)
        {
            UpdateCheckResultImpl(packageId);
            CheckResultButton.IsEnabled = CheckResultLists.Exists;
        }

        /// <summary>
        /// Posts a check request; the list is cleared before the status test, so a failed check
        /// leaves no stale errors and the button disabled.
        /// </summary>
        private void UpdateCheckResultImpl(string? packageId)
        {
            var body = new JObject
            {
                ["schemaType"] = "CheckErrorRequest",
                ["packageId"] = packageId,
                ["version"] = "1.0",
            };
            var response = Process(CommMethod.POST, "check", body);
            CheckResultLists.Clear();

            if (response.Header.ResponseStatus != 200)
            {
                // Error時はグレーのまま
                return;
            }

            var jsonObj = JObject.Parse(response.Body.JSON);
            CheckResultLists.Parse(jsonObj);
        }

        /// <summary>
        /// Adds the server-side value and status to a row when the option is on; a failed request
        /// stores the status code as error text and leaves ValidServerValue false.
        /// </summary>
        private void UpdateMnemonicServerValue(MnemonicItem mnemonic)
        {
            if (!IsAbleGetServerValue)
            {
                return;
            }
            var response = GetMnemonicValue(MnemonicValueType.ServerValue, mnemonic.Path!);
            mnemonic.ValidServerValue = response.Header.ResponseStatus == 200;

            if (mnemonic.ValidServerValue)
            {
                var rootJson = JObject.Parse(response.Body.JSON);
                mnemonic.ServerValue = rootJson["value"]?.Value<object>();
                mnemonic.ServerValueStatus = rootJson["status"]?.Value<object>();
            }
            else
            {
                mnemonic.ServerValue = "Error: " + response.Header.ResponseStatus.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Refreshes one list row: fetches the attribute, fills enum choices for writable enum
        /// values, reads the value (CalcResult through values_and_types, others by type), then the
        /// reference unless the system service is targeted, and finally the check text. Any
        /// exception becomes "Error: message" in Value. It takes no lock itself and reads at the
        /// stored revision number.
        /// </summary>
        private void UpdateMnemonicValue(MnemonicItem mnemonic)
        {
            try
            {
                mnemonic.Attribute = CreateAttribute(mnemonic.Path!, lockResultRevisionNumber);
                MnemonicValueType type = GetMnemonicValueType(mnemonic.Path!, mnemonic.Attribute);
                // Enum choices are built only when the row can actually be edited as an enum
                // value.
                if (type == MnemonicValueType.Value && mnemonic.Attribute.IsEnum && mnemonic.Attribute.PermissionWrite)
                {
                    mnemonic.EnumTypes = new ObservableCollection<string>();
                    foreach (var enumSelect in mnemonic.Attribute.EnumSelects!.Values("symbolString"))
                    {
                        mnemonic.EnumTypes.Add(enumSelect.Value<string>());
                    }
                }

                // Output CalcResult rows are read together with their type so DoubleBytes values
                // can be decoded.
                if (mnemonic.Path!.EndsWith(".Output.CalcResult"))
                {
                    var response = GetMnemonicValueAndType(mnemonic.Path);

                    mnemonic.ValidValue = response.Header.ResponseStatus == 200;
                    if (mnemonic.ValidValue)
                    {
                        try
                        {
                            var rootJsonValuesAndTypes = JObject.Parse(response.Body.JSON)["valuesAndTypes"];
                            if (rootJsonValuesAndTypes is null)
                            {
                                throw new FormatException("valuesAndTypes");
                            }

                            // Only the first element is used, since the request named a single
                            // path.
                            var rootJsonValueAndType = rootJsonValuesAndTypes[0];
                            if (rootJsonValueAndType is null)
                            {
                                throw new FormatException("valueAndType");
                            }
                            var value = rootJsonValueAndType["value"];
                            var valueType = rootJsonValueAndType["type"]?.Value<string>();
                            var status = rootJsonValueAndType["status"]?.Value<int>();
                            if (value != null)
                            {
                                // The double arrives as its raw 64-bit pattern in a long and the
                                // bytes are reinterpreted, so 4607182418800017408
                                // (0x3FF0000000000000) becomes 1.0 and the row shows "1,
                                // DoubleBytes".
                                if (string.Equals(valueType, "DoubleBytes", StringComparison.OrdinalIgnoreCase))
                                {
                                    value = BitConverter.ToDouble(BitConverter.GetBytes(value.Value<long>()), 0);
                                }
                            }
                            // Value becomes a display string combining value and type, not the raw
                            // token.
                            mnemonic.Value = $"{value}, {valueType}";
                            mnemonic.ValueStatus = status;
                        }
                        catch (Exception e)
                        {
                            mnemonic.Value = e.Message;
                        }
                    }
                    else
                    {
                        mnemonic.Value = "Error: " + response.Header.ResponseStatus.ToString(CultureInfo.InvariantCulture);
                    }
                }
                else
                {
                    var response = GetMnemonicValue(type, mnemonic.Path!);
                    mnemonic.ValidValue = response.Header.ResponseStatus == 200;
                    if (mnemonic.ValidValue)
                    {
                        switch (type)
                        {
                            case MnemonicValueType.Value:
                                {
                                    var rootJsonValue = JObject.Parse(response.Body.JSON);
                                    mnemonic.Value = rootJsonValue["value"]?.Value<object>();
                                    mnemonic.ValueStatus = rootJsonValue["status"]?.Value<object>();
                                    // Only plain values get the optional server value.
                                    UpdateMnemonicServerValue(mnemonic);
                                    break;
                                }
                            case MnemonicValueType.ViewImage:
                                {
                                    if (response.Body.SharedMemorySize != 0 && response.Body.Binary == null)
                                    {
                                        using var memoryMappedFile = MemoryMappedFile.OpenExisting(response.Body.SharedMemoryFileName);
                                        using var stream = memoryMappedFile.CreateViewStream();
                                        response.Body.Binary = new byte[response.Body.SharedMemorySize];
                                        stream.Read(response.Body.Binary, 0, response.Body.SharedMemorySize);
                                    }

                                    mnemonic.Value = GetImageInfo(response.Body.Binary);
                                    break;
                                }
                            // The graphic body is not kept for the row; a placeholder text is
                            // shown, and selecting the row loads the graphic in the detail pane.
                            case MnemonicValueType.Graphic:
                                {
                                    mnemonic.Value = "svgを取得するにはここをクリック";
                                    break;
                                }
                            case MnemonicValueType.Graphic3D:
                                {
                                    mnemonic.Value = "3Dグラフィックを取得するにはここをクリック";
                                    break;
                                }
                            default:
                                throw new ArgumentOutOfRangeException();
                        }
                    }
                    else
                    {
                        // Graphic rows show the same placeholder even when the request fails.
                        if (type == MnemonicValueType.Graphic)
                        {
                            mnemonic.Value = "svgを取得するにはここをクリック";
                        }
                        else if (type == MnemonicValueType.Graphic3D)
                        {
                            mnemonic.Value = "3Dグラフィックを取得するにはここをクリック";
                        }
                        else
                        {
                            mnemonic.Value = "Error: " + response.Header.ResponseStatus.ToString(CultureInfo.InvariantCulture);
                        }
                    }
                }

                if (!UriIsSystemApiService)
                {
                    // SystemApiServiceにはリファレンスが存在しない
                    var jsonObj = new JObject
                    {
                        ["schemaType"] = "ReferenceGetParam",
                        ["path"] = mnemonic.Path
                    };
                    var response = Process(CommMethod.GET, "reference", jsonObj);
                    // The body is parsed before the status test, so an unparsable error body ends
                    // in the catch block instead.
                    var rootJson = JObject.Parse(response.Body.JSON);
                    mnemonic.ReferenceStatus = rootJson["status"]?.Value<object>();
                    if (response.Header.ResponseStatus != 200)
                    {
                        mnemonic.Reference = "Error: " + response.Header.ResponseStatus.ToString(CultureInfo.InvariantCulture);
                        // This early return also skips the CheckResult update below.
                        return;
                    }

                    mnemonic.Reference = rootJson["path"]?.Value<object>();
                }

                // Reads the list filled by UpdateCheckResult at the start of UpdateMnemonicValues.
                mnemonic.CheckResult = CheckResultLists.ParamResultsString(mnemonic.Path!);
            }
            catch (Exception ex)
            {
                mnemonic.Value = "Error: " + ex.Message;
            }
        }

        /// <summary>
        /// Full refresh of every row: check results first, then one lock around all per-row
        /// fetches. The finally block unlocks, re-fits the value columns, enables Load and Save
        /// (rows now have attributes) and restores history recording.
        /// </summary>
        private void UpdateMnemonicValues()
        {
            // No rows: nothing is fetched and Load and Save stay disabled.
            if (Mnemonics.Count <= 0) { return; }

            UpdateCheckResult(SelectedPackage);

            try
            {
                HistoryRecord = false; // 生成時処理が重い

                if (IsAutoLockResult)
                {
                    // One lock covers every row, so all rows read the same revision number.
                    lockResultRevisionNumber = LockResult();
                }

                foreach (var mnemonic in Mnemonics)
                {
                    UpdateMnemonicValue(mnemonic);
                }
            }
            finally
            {
                if (IsAutoLockResult)
                {
                    UnlockResult(lockResultRevisionNumber);
                }

                FitColumnWidth(InputMnemonicValueColumn);
                FitColumnWidth(OutputMnemonicValueColumn);

                LoadValuesButton.IsEnabled = true;
                SaveValuesButton.IsEnabled = true;

                HistoryRecord = true;
            }
        }

        /// <summary>
        /// Lighter fetch for the export: value and reference only, without enum choices, server
        /// value or check text. Failures and non-plain types store empty strings instead of error
        /// text, so the export does not carry them.
        /// </summary>
        private void UpdateMnemonicValueSimple(MnemonicItem mnemonic)
        {
            try
            {
                mnemonic.Attribute = CreateAttribute(mnemonic.Path!, lockResultRevisionNumber);
                // Value
                var type = GetMnemonicValueType(mnemonic.Path!, mnemonic.Attribute);
                var response = GetMnemonicValue(type, mnemonic.Path!);
                mnemonic.ValidValue = response.Header.ResponseStatus == 200;
                if (mnemonic.ValidValue)
                {
                    if (type == MnemonicValueType.Value)
                    {
                        var rootJsonValue = JObject.Parse(response.Body.JSON);
                        mnemonic.Value = rootJsonValue["value"]?.Value<object>();
                        mnemonic.ValueStatus = rootJsonValue["status"]?.Value<object>();
                    }
                    else
                    {
                        mnemonic.Value = "";
                    }
                }
                else
                {
                    mnemonic.Value = "";
                }

                if (!UriIsSystemApiService)
                {
                    // SystemApiServiceにはリファレンスが存在しない
                    var jsonObj = new JObject
                    {
                        ["schemaType"] = "ReferenceGetParam",
                        ["path"] = mnemonic.Path
                    };
                    var referenceResponse = Process(CommMethod.GET, "reference", jsonObj);
                    var rootJson = JObject.Parse(referenceResponse.Body.JSON);
                    mnemonic.ReferenceStatus = rootJson["status"]?.Value<object>();
                    if (referenceResponse.Header.ResponseStatus != 200)
                    {
                        mnemonic.Reference = "";
                    }
                    else
                    {
                        mnemonic.Reference = rootJson["path"]?.Value<object>();
                    }
                }
            }
            catch (Exception ex)
            {
                mnemonic.Value = "Error: " + ex.Message;
            }
        }

        /// <summary>
        /// Merges one row into the export tree by walking its dot-separated path. Example:
        /// "Tool[1].Input.Camera[0].Exposure" = "100" adds
        /// {"Tool":{"ARRAY":[{"INDEX":1,"Input":{"Camera":{"ARRAY":[{"INDEX":0,"Exposure":100}]}}}]}},
        /// reusing nodes that exist. A non-empty reference is also stored under References by full
        /// path; root must already hold a References object, which OutputJson creates.
        /// </summary>
        private void AddMnemonicItemToJson(JObject root, MnemonicItem mnemonic)
        {
            if (mnemonic.Reference != null)
            {
                if (!string.IsNullOrEmpty(mnemonic.Reference.ToString()))
                {
                    root["References"]![mnemonic.Path!] = mnemonic.Reference.ToString();
                }
            }
            // The program name row extends the workspace name: Name "ws" and value "prog" give
            // "ws_prog".
            if (mnemonic.Path == "Project.Input.Program.FullName")
            {
                root["Name"] = root["Name"]?.ToString() + "_" + mnemonic.Value?.ToString();
            }

            var workRoot = root;

            var tokens = mnemonic.Path!.Split('.');
            var value = mnemonic.Value?.ToString();

            // A first token of capitals then digits, such as "A1", selects the Cell array entry
            // with that Address, created if missing, and the walk then starts at the second token.
            int startIndex = 0;
            // Worksheetの場合
            if (Regex.IsMatch(tokens.First(), @"^([A-Z]+[0-9]+)$"))
            {
                if (root["Cell"] == null)
                {
                    root["Cell"] = new JArray();
                }

                var cellArray = (JArray)root["Cell"];
                // Looks for an existing entry whose Address equals the first token; entries
                // without Address never match.
                var foundItem = cellArray.FirstOrDefault(data => data["Address"] != null && (string)data["Address"] == tokens.First());
                if (foundItem == null)
                {
                    foundItem = new JObject();
                    foundItem["Address"] = tokens.First();
                    cellArray.Add(foundItem);
                }

                workRoot = (JObject)foundItem;

                startIndex++;
            }

            for (int i = startIndex; i < tokens.Length; i++)
            {
                var token = tokens[i];

                // A token "Name[n]" becomes Name.ARRAY, a list of objects told apart by INDEX; the
                // entry for n is reused or appended.
                var matches = Regex.Matches(token, @"(\w+)\[(\d+)\]");
                if (matches.Count > 0)
                {
                    // インデックスによる繰り返し変数
                    foreach (Match match in matches)
                    {
                        var key = match.Groups[1].Value;
                        var index = int.Parse(match.Groups[2].Value);

                        const string arrayKeyword = "ARRAY";

                        if (workRoot[key] == null)
                        {
                            workRoot[key] = new JObject();
                        }

                        if (workRoot[key]![arrayKeyword] == null)
                        {
                            workRoot[key]![arrayKeyword] = new JArray();
                        }

                        var imageProcList = (JArray)workRoot[key]![arrayKeyword]!;

                        // 存在しないインデックス番号ならば生成する
                        int findIndex = 0;
                        foreach (var jToken in imageProcList)
                        {
                            // Stops at the first entry with this INDEX; when none matches,
                            // findIndex equals the count and a new entry is appended.
                            if ((int)jToken["INDEX"]! == index)
                            {
                                break;
                            }
                            findIndex++;
                        }
                        if (findIndex >= imageProcList.Count)
                        {
                            var item = new JObject();
                            item["INDEX"] = new JObject();
                            item["INDEX"] = index;
                            // mnemonicがINDEXだけの場合は値の設定場所がなので、VALUEを作る
                            if (i == tokens.Length - 1)
                            {
                                // When the indexed token is the last one, the row's value is
                                // stored as VALUE, but only on a newly created entry.
                                item["VALUE"] = value;
                            }
                            imageProcList.Add(item);
                            findIndex = imageProcList.Count - 1;
                        }

                        // Later tokens attach below this indexed entry.
                        workRoot = (JObject)imageProcList[findIndex];

                        // 先のIndex拡張がある場合(例：ImageProc[0001][0001])
                        var subMatches = Regex.Matches(token.Replace(match.Groups[0].Value, ""), @"\[(\d+)\]");
                        if (subMatches.Count > 0)
                        {
                            foreach (Match subMatche in subMatches)
                            {
                                var subkey = subMatche.Groups[1].Value;
                                var subindex = int.Parse(subkey);

                                // 存在しないインデックス番号ならば生成する
                                int subfindIndex = 0;
                                foreach (var jToken in imageProcList)
                                {
                                    // Needs both INDEX and INDEX_SUB to match; entries without
                                    // INDEX_SUB never match here.
                                    if ((int)jToken["INDEX"]! == index &&
                                        jToken["INDEX_SUB"] != null &&
                                        (int)jToken["INDEX_SUB"]! == subindex)
                                    {
                                        break;
                                    }
                                    subfindIndex++;
                                }
                                if (subfindIndex >= imageProcList.Count)
                                {
                                    var item = new JObject();
                                    item["INDEX"] = new JObject();
                                    item["INDEX"] = index;
                                    item["INDEX_SUB"] = new JObject();
                                    item["INDEX_SUB"] = subindex;
                                    imageProcList.Add(item);
                                    subfindIndex = imageProcList.Count - 1;
                                }
                                workRoot = (JObject)imageProcList[subfindIndex];
                            }
                        }
                    }
                }
                else if (i == tokens.Length - 1)
                {
                    // 末尾の場合は値かもしれない
                    if (workRoot[token] != null && workRoot[token]!.Type == JTokenType.Object)
                    {
                        // 値が子要素を持つ場合
                        workRoot = (JObject)workRoot[token]!;
                        // An existing object at the leaf means child paths were already merged, so
                        // the value goes into its VALUE key.
                        token = "VALUE";
                    }

                    int numericValue;
                    // Typing order: int, then decimal in the current culture, then the exact
                    // strings true and false, else the text as is. "100" gives 100, "1.5" gives
                    // 1.5 under a culture with a dot separator, "abc" stays a string.
                    if (int.TryParse(value, out numericValue))
                    {
                        // int
                        workRoot[token] = numericValue;
                    }
                    else
                    {
                        decimal decimalValue;
                        if (decimal.TryParse(value, out decimalValue))
                        {
                            // decimal
                            workRoot[token] = decimalValue;
                        }
                        else if (value == "true")
                        {
                            // bool
                            workRoot[token] = true;
                        }
                        else if (value == "false")
                        {
                            // bool
                            workRoot[token] = false;
                        }
                        else
                        {
                            // string
                            workRoot[token] = value;
                        }
                    }
                }
                else
                {
                    // Intermediate tokens become objects; a scalar already stored there by a
                    // shorter path is moved under VALUE in a new object, so A: 5 becomes A:
                    // {VALUE: 5} before A.B is added.
                    if (workRoot[token] == null)
                    {
                        // ない場合は生成する
                        workRoot[token] = new JObject();
                    }
                    else if (workRoot[token]!.Type != JTokenType.Object)
                    {
                        // 存在するけど値でoject型でない場合は、object型に置き換える
                        var swapModel = workRoot[token];
                        workRoot.Remove(token);
                        workRoot[token] = new JObject();
                        workRoot[token]![@"VALUE"] = swapModel;
                    }

                    workRoot = (JObject)workRoot[token]!;
                }
            }
        }

        /// <summary>
        /// Refresh after an edit: only the given row, or every row when none is given.
        /// </summary>
        private void UpdateView(MnemonicItem? mnemonic = null)
        {
            if (mnemonic != null)
            {
                UpdateMnemonicValue(mnemonic);
            }
            else
            {
                UpdateMnemonicValues();
            }
        }

        /// <summary>
        /// Asks the server to hold the view results and returns the revision number to read at; any
        /// failure, including a missing field, gives -1.
        /// </summary>
        private long LockResult()
        {
            try
            {
                var jsonObj = new JObject();
                var response = Process(CommMethod.POST, "lock_view_result", jsonObj);
                return JObject.Parse(response.Body.JSON)["revisionNumber"]!.Value<long>();
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Releases the hold for a revision number; errors are swallowed so finally blocks can
        /// always call it.
        /// </summary>
        private void UnlockResult(long revisionNumber = -1)
        {
            try
            {
                var jsonObj = new JObject
                {
                    ["schemaType"] = "VisionRepositoryRevisionNumber",
                    ["revisionNumber"] = revisionNumber,
                };
                Process(CommMethod.POST, "unlock_view_result", jsonObj);
            }
            catch
            {
                // ignor
            }
        }

        #region Window内のUIコントロール

        /// <summary>
        /// Forces a GridView column to re-measure its content: assigning NaN has no effect when
        /// Width already is NaN, so a fixed width is set first and auto width afterwards.
        /// </summary>
        private static void FitColumnWidth(GridViewColumn column)
        {
            if (double.IsNaN(column.Width))
            {
                column.Width = column.ActualWidth;
            }

            column.Width = double.NaN;
        }
        #endregion

        #region Json式の要求を送信しそれぞれの結果を処理する

        // Mnemonic値のSet
        private void SetMnemonicValue(string path, string value)
        {
            // Sends the value as a string whatever the mnemonic's type, and discards the response;
            // callers refresh the view to show the outcome.
            var jsonObj = new JObject
            {
                ["schemaType"] = "AppVisionSchemaMnemonicValue",
                ["path"] = path,
                ["value"] = value
            };
            Process(CommMethod.PATCH, "value", jsonObj);
        }

        // Mnemonic値のReference設定
        private CommResponseObject SetMnemonicReference(string path, string reference)
        {
            // Returns the response so callers can report a non-200 status through
            // checkReferenceError.
            var jsonObj = new JObject
            {
                ["schemaType"] = "ReferencePatchParam",
                ["path"] = path,
                ["reference"] = reference
            };
            return Process(CommMethod.PATCH, "reference", jsonObj);
        }

        // Mnemonic値のReference設定解除
        private CommResponseObject DeleteMnemonicReference(string path)
        {
            var jsonObj = new JObject
            {
                ["schemaType"] = "ReferenceDeleteParam",
                ["path"] = path
            };
            return Process(CommMethod.DELETE, "reference", jsonObj);
        }

        // 属性の取得
        private MnemonicAttribute CreateAttribute(string mnemonic, long revisionNumber = -1)
        {
            // Fetches the attribute at the given revision, -1 by default when no lock is held. It
            // never throws: a non-200 status or a parse error yields an invalid attribute.
            try
            {
                var jsonObj = new JObject
                {
                    ["schemaType"] = "GetValueDefinition",
                    ["path"] = mnemonic,
                    ["revisionNumber"] = revisionNumber,
                };
                var response = Process(CommMethod.GET, "attribute", jsonObj);
                if (response.Header.ResponseStatus != 200)
                {
                    return new MnemonicAttribute();
                }

                return new MnemonicAttribute(JObject.Parse(response.Body.JSON));
            }
            catch
            {
                return new MnemonicAttribute();
            }
        }
        #endregion

        #region ボタン操作

        /// <summary>
        /// Opens the button's context menu on mouse down, positioned relative to the button.
        /// </summary>
        private void CreatePackageButton_OnMouseDown(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var menu = button.ContextMenu;
            menu.PlacementTarget = button;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Fires ExecuteTrigger on the UI thread while the endless toggle is on; each tick sends
        /// its request synchronously.
        /// </summary>
        private readonly DispatcherTimer runTimer = new DispatcherTimer(DispatcherPriority.Normal);

        private void RunTimer_Tick(object sender, EventArgs e)
        {
            ExecuteTrigger();
        }

        /// <summary>
        /// Posts a software trigger. For All the target list is empty; otherwise it names the
        /// selected id, so ID3 sends [{"target":"ID3"}]. Errors appear in a message box, which
        /// during endless triggering opens on every failing tick.
        /// </summary>
        private void ExecuteTrigger()
        {
            try
            {
                var targetsArray = new JArray();

                // Default は全トリガ対象
                if (NowTriggerId != TriggerId.All)
                {
                    targetsArray.Add(new JObject
                    {
                        ["target"] = NowTriggerId.ToString()
                    });
                }

                var jsonObj = new JObject
                {
                    ["targets"] = targetsArray,
                    ["source"] = "Software"
                };

                Process(CommMethod.POST, "trigger", jsonObj);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Asks the client service to run unit tests, listing image-type output mnemonics as extra
        /// image paths. For non-local packages every output row gets its attribute fetched, one
        /// request per row; local packages send an empty list. Nothing is sent for the system
        /// service.
        /// </summary>
        private void GrabResult()
        {
            // Vision固有処理のため、SystemApiServiceの場合は何もしない
            if (UriIsSystemApiService)
            {
                return;
            }

            try
            {
                var additionalImagePathsArray = new JArray();

                // ローカルパッケージ以外の場合
                if (!isLocalPackage(SelectedPackage!))
                {
                    // NOTE: パフォーマンス向上のためにOutputMnemonicsからMnemonicAttributeを生成する
                    foreach (var mnemonic in OutputMnemonics)
                    {
                        mnemonic.Attribute = CreateAttribute(mnemonic.Path!, lockResultRevisionNumber);
                        // 画像型のMnemonicのみ追加する
                        if (GetMnemonicValueType(mnemonic.Path!, mnemonic.Attribute) == MnemonicValueType.ViewImage)
                        {
                            var imagePath = new JObject
                            {
                                ["path"] = mnemonic.Path
                            };
                            additionalImagePathsArray.Add(imagePath);
                        }
                    }
                }

                var jsonObj = new JObject
                {
                    ["schemaType"] = "VisionApiUnitTestsParam",
                    ["additionalImagePaths"] = additionalImagePathsArray,
                };

                // Uses the service-name overload, so the request goes to VisionClientService
                // beside the configured service.
                Process(CommMethod.POST, "VisionClientService", "unit_tests", jsonObj);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        private void TriggerButton_Click(object sender, RoutedEventArgs e)
        {
            ExecuteTrigger();
        }

        /// <summary>
        /// Starts or stops endless triggering. The interval box is read as milliseconds; unparsable
        /// or empty text falls back to 100, while values below 1 such as 0.5 or -5 are refused and
        /// the toggle is unchecked.
        /// </summary>
        private void TriggerEndlessToggleButton_Click(object sender, RoutedEventArgs e)
        {
            if (TriggerEndlessToggleButton.IsChecked.GetValueOrDefault())
            {
                if (!double.TryParse(TriggerIntervalBox.Text, out var interval))
                {
                    interval = 100;
                }

                if (interval < 1)
                {
                    MessageBox.Show("Trg間隔が1ms未満となっています。1ms以上の値に修正して下さい。", "VisionApiTester", MessageBoxButton.OK);
                    TriggerEndlessToggleButton.IsChecked = false;
                    return;
                }

                runTimer.Interval = TimeSpan.FromMilliseconds(interval);
                runTimer.Start();
            }
            else
            {
                runTimer.Stop();
            }
        }

        /// <summary>
        /// Blocks typed characters other than digits, dot and minus; PreviewTextInput covers typed
        /// text only.
        /// </summary>
        private void TriggerIntervalBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = new Regex("[^0-9.-]+").IsMatch(e.Text);
        }

        /// <summary>
        /// Runs a test chosen by package type: Capture packages start the image processing test on
        /// camera 0, vision engine mode runs the client unit tests for the selected package, and
        /// any other package starts its General test action.
        /// </summary>
        private void UTButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (isCaptureType(SelectedPackageType))
                {
                    var jsonObj = new JObject
                    {
                        ["schemaType"] = "ScmActionNoParameterOperationDefinition",
                        ["path"] = $"{SelectedPackage}.Input.Camera[0].ImageProcessingTest"
                    };
                    // 実行前のCheckErrorはいらないので、Comm的に処理する
                    Process(CommMethod.POST, "action", jsonObj);
                }
                else if (IsVisionEngineMode)
                {
                    RunClientUnitTests(new[] { SelectedPackage! });
                }
                else
                {
                    var jsonObj = new JObject
                    {
                        ["schemaType"] = "ScmActionNoParameterOperationDefinition",
                        ["path"] = $"{SelectedPackage}.Input.General.Test"
                    };
                    // 実行前のCheckErrorはいらないので、Comm的に処理する
                    Process(CommMethod.POST, "action", jsonObj);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Posts a NORMAL-mode unit test request naming each given package path.
        /// </summary>
        private void RunClientUnitTests(IEnumerable<string> packageIdList)
        {
            var jsonArray = new JArray();
            foreach (var packageID in packageIdList)
            {
                var jsonObj = new JObject
                {
                    ["path"] = packageID
                };
                jsonArray.Add(jsonObj);
            }

            var unitTestsParam = new JObject
            {
                ["schemaType"] = "VisionApiUnitTestsParam",
                ["mode"] = "NORMAL",
                ["targetPaths"] = jsonArray
            };

            Process(CommMethod.POST, "VisionClientService", "unit_tests", unitTestsParam);
        }

        /// <summary>
        /// Starts the capture test action on camera 0 of the selected package.
        /// </summary>
        private void CTButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var jsonObj = new JObject
                {
                    ["schemaType"] = "ScmActionNoParameterOperationDefinition",
                    ["path"] = $"{SelectedPackage}.Input.Camera[0].CaptureTest"
                };
                // 実行前のCheckErrorはいらないので、Comm的に処理する
                Process(CommMethod.POST, "action", jsonObj);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Sends the Invoke action of the selected package, except for Task[0000], which is
        /// skipped.
        /// </summary>
        private void InvokeButton_Click(object sender, RoutedEventArgs e)
        {
            if ("Task[0000]" == SelectedPackage)
            {
                return; // 処理は行わない
            }

            try
            {
                var jsonObj = new JObject
                {
                    ["schemaType"] = "ScmActionNoParameterOperationDefinition",
                    ["path"] = $"{SelectedPackage}.Input.Invoke"
                };
                // 実行前のCheckErrorはいらないので、Comm的に処理する
                Process(CommMethod.POST, "action", jsonObj);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            UpdatePackages();
        }

        /// <summary>
        /// Full refresh: package list, then the mnemonic list of the restored selection, with
        /// isUpdating set so the selection handlers do not fetch again during the rebuild.
        /// </summary>
        private void UpdatePackages()
        {
            try
            {
                isUpdating = true;
                Cursor = Cursors.Wait;
                UpdatePackageList();
                UpdateMnemonicList();
            }
            finally
            {
                Cursor = null;
                isUpdating = false;
            }
        }

        private bool isCellType(string? packageType)
        {
            return packageType == @"Cell";
        }

        private static bool isCaptureType(string? packageType)
        {
            return packageType == @"Capture";
        }

        /// <summary>
        /// Package types that can hold user tools: the routine type and four container types. Used
        /// to offer parent choices and to validate the chosen parent in CreateTool.
        /// </summary>
        private bool isParentType(string? packageType)
        {
            return packageType == InspRoutine
                   || packageType == @"Group"
                   || packageType == @"CustomTool"
                   || packageType == @"GroupExecuteCondition"
                   || packageType == @"Thread";
        }

        private bool isLocalPackage(string packageName)
        {
            return localPackages.Contains(packageName);
        }

        /// <summary>
        /// Refreshes packages, then shows the create dialog with the server's package types and the
        /// sorted names of parent-capable packages. The result goes to cell, user tool or local
        /// package creation, after which the lists are refreshed and the entered name selected.
        /// </summary>
        private void CreatePackageButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                isUpdating = true;
                Cursor = Cursors.Wait;
                UpdatePackageList();
            }
            finally
            {
                Cursor = null;
                isUpdating = false;
            }

            // GetPackageTypes is lazy, so its request is sent here while the array is built.
            var createPackage = new CreatePackageWindow(
                GetPackageTypes().OrderBy(v => v).ToArray(),
                Packages.Where(x => isParentType(x.Type)).Select(x => x.Package).OrderBy(p => p).ToArray())
            {
                Owner = ParentWindow
            };
            if (!createPackage.ShowDialog()!.GetValueOrDefault(false))
            {
                return; // キャンセル
            }

            if (isCellType(createPackage.PackageType))
            {
                CreateCell(createPackage.PackageName);
            }
            else if (createPackage.IsUser)
            {
                CreateTool(createPackage.PackageType, createPackage.PackageName, createPackage.ParentName, createPackage.DirectoryIndex, createPackage.Count);
            }
            else
            {
                CreateLocalPackage(createPackage.PackageType, createPackage.PackageName, createPackage.Count);
            }

            UpdatePackages();
            SelectedPackage = createPackage.PackageName;
        }

        /// <summary>
        /// Default name offered in the create-task dialog.
        /// </summary>
        private readonly string lastRoutineName = "Task[1]";

        private void CreateRoutineButton_Click(object sender, RoutedEventArgs e)
        {
            var createItem = new CreateItemWindow("Create Task", lastRoutineName)
            {
                Owner = ParentWindow
            };
            if (!createItem.ShowDialog()!.GetValueOrDefault(false))
            {
                return; // キャンセル
            }

            CreateRoutine(createItem.PackageName);

            UpdatePackages();
            SelectedPackage = createItem.PackageName!;
        }

        /// <summary>
        /// Iterator: the package_capability request runs only when the result is enumerated, and
        /// again on every enumeration.
        /// </summary>
        private IEnumerable<string?> GetPackageTypes()
        {
            var str = Process(CommMethod.GET, "package_capability", new JObject()).Body.JSON;
            var rootJsonObj = JObject.Parse(str);
            var jsonArray = (JArray?)rootJsonObj["array"];
            foreach (var json in jsonArray!)
            {
                var fieldPath = json.Value<string>();
                yield return fieldPath;
            }
        }

        /// <summary>
        /// Reads the first bracketed number: "Tool[7]" gives 7, a name without brackets gives -1
        /// and false. Digits too large for int make TryParse fail and the method return false. The
        /// regex is built and compiled on every call.
        /// </summary>
        private bool TryParsePackageIndex(string? packageName, out int packageIndex)
        {
            var regex = new Regex(@"\[(\d+)\]", RegexOptions.Compiled);

            var match = regex.Match(packageName!);
            if (!match.Success)
            {
                packageIndex = -1;
                return false;
            }

            var indexGroup = match.Groups[1];
            if (!int.TryParse(packageName!.Substring(indexGroup.Index, indexGroup.Length), out packageIndex))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Inserts count user tools under a parent. The parent lookup uses Single, so parentName
        /// must name exactly one package, or the exception leaves the method before its try block.
        /// Names are renumbered from the entered index with the fixed prefix Tool: "Tool[3]" with
        /// count 2 sends Tool[3] and Tool[4].
        /// </summary>
        private void CreateTool(string packageType, string? packageName, string parentName, int directoryIndex, int count)
        {
            // 指定したディレクトリがUserToolを生成可能なタイプか(Task, Group, CustomTool)を判断する
            if (!isParentType(Packages.Single(x => x.Package == parentName).Type))
            {
                MessageBox.Show("Task未指定のユーザーパッケージは作成出来ません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            try
            {
                // バッチ作成での採番を調整する
                int packageIndex = 0;
                if (!TryParsePackageIndex(packageName, out packageIndex))
                {
                    throw new Exception("想定と異なるNameが指定されています : " + packageName);
                }

                for (int pindex = 0; pindex < count; pindex++)
                {
                    string strpindex = $"Tool[{pindex + packageIndex}]";

                    var jsonObj = new JObject
                    {
                        ["schemaType"] = "ActionPaletteInsertTool",
                        ["path"] = "Palette.Input.InsertTool",
                        ["packageType"] = packageType,
                        ["package"] = strpindex,
                        ["parentPackage"] = parentName,
                        ["directoryIndex"] = directoryIndex,
                    };
                    Process(CommMethod.POST, "action", jsonObj);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Creates count local packages named Local[n] from the entered index, so "Local[0]" with
        /// count 3 gives Local[0] to Local[2]; only those answered with 200 are recorded in
        /// localPackages.
        /// </summary>
        private void CreateLocalPackage(string packageType, string? packageName, int count)
        {
            try
            {
                // バッチ作成での採番を調整する
                int packageIndex = 0;
                if (!TryParsePackageIndex(packageName, out packageIndex))
                {
                    throw new Exception("想定と異なるNameが指定されています : " + packageName);
                }

                for (int pindex = 0; pindex < count; pindex++)
                {
                    string strpindex = $"Local[{pindex + packageIndex}]";

                    var jsonObj = new JObject
                    {
                        ["schemaType"] = "VisionCreatePackageStringRequest",
                        ["packageType"] = packageType,
                        ["package"] = strpindex,
                    };
                    var res = Process(CommMethod.PATCH, "local_package", jsonObj);
                    if (res.Header.ResponseStatus == 200)
                    {
                        localPackages.Add(strpindex);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Inserts a worksheet cell at the given address with an empty formula; errors reach the
        /// caller.
        /// </summary>
        private void CreateCell(string address)
        {
            var jsonObj = new JObject
            {
                ["schemaType"] = "ActionWorksheetInsert",
                ["path"] = "Worksheet.Input.Worksheet.Insert",
                ["address"] = address,
                ["formula"] = ""
            };
            Process(CommMethod.POST, "action", jsonObj);
        }

        private void CreateRoutine(string? packageName)
        {
            try
            {
                var jsonObj = new JObject
                {
                    ["schemaType"] = "ActionPaletteOperation",
                    ["path"] = "Palette.Input.InsertTask",
                    ["package"] = packageName,
                };
                Process(CommMethod.POST, "action", jsonObj);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Removes a task by name; errors are shown in a message box and not passed on.
        /// </summary>
        private void DeleteRoutine(string? packageName)
        {
            try
            {
                var jsonObj = new JObject
                {
                    ["schemaType"] = "ActionPaletteOperation",
                    ["path"] = "Palette.Input.RemoveTask",
                    ["package"] = packageName,
                };
                Process(CommMethod.POST, "action", jsonObj);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Asks for confirmation, removes the selected package according to its type (cell, task or
        /// other), then refreshes.
        /// </summary>
        private void DeletePackageButton_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show($"{SelectedPackage} を削除します。", "VisionApiTester", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
            {
                return; // キャンセル
            }

            if (isCellType(SelectedPackageType))
            {
                DeleteCell(SelectedPackage!);
            }
            else if (SelectedPackageType == InspRoutine)
            {
                DeleteRoutine(SelectedPackage);
            }
            else
            {
                DeletePackage(SelectedPackage!);
            }

            UpdatePackages();
        }

        /// <summary>
        /// Local packages are removed with DELETE on the package endpoint and dropped from
        /// localPackages only on success; all others go through the remove-tool action.
        /// </summary>
        private void DeletePackage(string packageName)
        {
            if (localPackages.Contains(packageName))
            {
                // ローカルパッケージの場合はメモリから削除
                var jsonObj = new JObject
                {
                    ["schemaType"] = "AppVisionSchemaMnemonicPackage",
                    ["package"] = packageName
                };
                var res = Process(CommMethod.DELETE, "package", jsonObj);
                if (res.Header.ResponseStatus == 200)
                {
                    localPackages.Remove(packageName);
                }
            }
            else
            {
                var jsonObj = new JObject
                {
                    ["schemaType"] = "ActionPaletteRemoveTool",
                    ["path"] = "Palette.Input.RemoveTool",
                    ["package"] = packageName
                };
                Process(CommMethod.POST, "action", jsonObj);
            }
        }

        private void DeleteCell(string address)
        {
            var jsonObj = new JObject
            {
                ["schemaType"] = "ActionWorksheetRemove",
                ["path"] = "Worksheet.Input.Worksheet.Remove",
                ["address"] = address
            };
            Process(CommMethod.POST, "action", jsonObj);
        }

        /// <summary>
        /// User selection change: reloads the mnemonic list, and does nothing while code itself is
        /// changing the lists.
        /// </summary>
        private void PackageListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (isUpdating)
            {
                return;
            }

            try
            {
                isUpdating = true;
                Cursor = Cursors.Wait;
                UpdateMnemonicList();
            }
            finally
            {
                Cursor = null;
                isUpdating = false;
            }
        }

        /// <summary>
        /// Clearing the output selection raises its SelectionChanged, which returns at once because
        /// isUpdating is already set; the detail pane then loads the input path.
        /// </summary>
        private void InputMnemonicListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (isUpdating)
            {
                return;
            }

            try
            {
                isUpdating = true;
                Cursor = Cursors.Wait;

                OutputMnemonicListView.SelectedIndex = -1;
                SelectedMnemonic = SelectedInputMnemonic;
            }
            finally
            {
                Cursor = null;
                isUpdating = false;
            }
        }

        private void OutputMnemonicListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (isUpdating)
            {
                return;
            }

            try
            {
                isUpdating = true;
                Cursor = Cursors.Wait;

                InputMnemonicListView.SelectedIndex = -1;
                SelectedMnemonic = SelectedOutputMnemonic;
            }
            finally
            {
                Cursor = null;
                isUpdating = false;
            }
        }

        /// <summary>
        /// Runs GrabResult with the wait cursor and the re-entrancy guard.
        /// </summary>
        private void GrabResultButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                isUpdating = true;
                Cursor = Cursors.Wait;
                GrabResult();
            }
            finally
            {
                Cursor = null;
                isUpdating = false;
            }
        }

        /// <summary>
        /// Refreshes all values and then the operation mode.
        /// </summary>
        private void GetValuesButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                isUpdating = true;
                Cursor = Cursors.Wait;
                UpdateMnemonicValues();
                UpdateOperationMode();
            }
            finally
            {
                Cursor = null;
                isUpdating = false;
            }
        }

        /// <summary>
        /// Shows the option dialog seeded with the current settings and applies three of them on
        /// OK; IsVisionEngineMode is passed in but not written back.
        /// </summary>
        private void SetOptionButton_Click(object sender, RoutedEventArgs e)
        {
            var setOption = new SetOptionWindow(IsVisionEngineMode, IsAutoLockResult, IsGetAllManually, IsAbleGetServerValue)
            {
                Owner = ParentWindow
            };
            if (!setOption.ShowDialog()!.GetValueOrDefault(false))
            {
                return; // キャンセル
            }

            IsAutoLockResult = setOption.AutoLockResult;
            IsGetAllManually = setOption.GetAllManually;
            IsAbleGetServerValue = setOption.GetServerValue;
        }

        /// <summary>
        /// Imports values from a JSON file in the format SaveValuesButton_Click writes, into the
        /// selected package. Package names found in values and references can be renamed in a
        /// dialog first; each path is moved to the selected package and matched against the current
        /// input rows. A non-empty reference is set where referencing is allowed, otherwise the
        /// value is written after dropping any reference. All rows are then refreshed.
        /// </summary>
        private void LoadValuesButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var loadFilePath = FileDialog.OpenJsonFile(ParentWindow, string.Empty);
                if (string.IsNullOrEmpty(loadFilePath))
                {
                    return;
                }

                isUpdating = true;
                Cursor = Cursors.Wait;

                var rootJson = JObject.Parse(File.ReadAllText(loadFilePath));
                var mnemonicArray = rootJson["Mnemonics"] as JArray;
                if (mnemonicArray is null)
                {
                    return;
                }

                // Collects the leading package of each value or reference that looks like a
                // mnemonic path, so a reference "Tool[2].Output.X" contributes "Tool[2]"; the
                // sorted set drops duplicates.
                var packageIdSet = new SortedSet<string>();
                foreach (var mnemonic in mnemonicArray)
                {
                    var value = mnemonic["Value"]?.Value<string>();
                    if (!string.IsNullOrEmpty(value))
                    {
                        var packageName = GetPackageName(value);
                        if (!string.IsNullOrEmpty(packageName))
                        {
                            packageIdSet.Add(packageName);
                        }
                    }
                    var reference = mnemonic["Reference"]?.Value<string>();
                    if (!string.IsNullOrEmpty(reference))
                    {
                        var packageName = GetPackageName(reference);
                        if (!string.IsNullOrEmpty(packageName))
                        {
                            packageIdSet.Add(packageName);
                        }
                    }
                }

                Dictionary<string, string> dictionary;
                if (0 < packageIdSet.Count)
                {
                    var editPackageIdWindow = new EditPackageIdWindow(packageIdSet.ToArray())
                    {
                        IsVisibleSave = false,
                        Owner = ParentWindow
                    };
                    if (!editPackageIdWindow.ShowDialog()!.GetValueOrDefault(false))
                    {
                        return; // キャンセル
                    }

                    // Before-to-after map; ToDictionary throws on a repeated Before name.
                    dictionary = editPackageIdWindow.EditPackageIdDetails.ToDictionary(i => i.Before, i => i.After);
                }
                else
                {
                    dictionary = new Dictionary<string, string>();
                }

                var selectedPackage = SelectedPackage;
                foreach (var mnemonic in mnemonicArray)
                {
                    var path = mnemonic["Path"]?.Value<string>();
                    if (string.IsNullOrEmpty(path))
                    {
                        continue;
                    }

                    // Paths always move to the selected package, unlike values and references,
                    // which use the map: "Tool[1].Input.Gain" becomes "Tool[5].Input.Gain" when
                    // Tool[5] is selected.
                    path = ReplacePackageName(path, selectedPackage!);
                    // Only rows of the current input list are written; unknown paths are skipped
                    // silently.
                    var inputMnemonic = InputMnemonics.FirstOrDefault(m => string.Equals(m.Path, path, StringComparison.Ordinal));
                    if (inputMnemonic is null)
                    {
                        continue;
                    }

                    // Attribute is set by the value fetch, and Load is enabled only after
                    // UpdateMnemonicValues has run.
                    if (inputMnemonic.Attribute.CanEditReference())
                    {
                        // リファレンスの設定を試す
                        // ※ネットワーク的なエラーかもしれないので、参照記号("@")チェックはしない
                        var reference = mnemonic["Reference"]?.Value<string>();
                        if (!string.IsNullOrEmpty(reference))
                        {
                            reference = ReplacePackageName(reference, dictionary);
                            SetMnemonicReference(path, reference);
                            // A row whose reference was set skips the value.
                            continue;
                        }
                    }

                    // 値設定
                    var value = mnemonic["Value"]?.Value<string>();
                    if (!string.IsNullOrEmpty(value) && inputMnemonic.Attribute.CanEditValue())
                    {
                        // リファレンスの解除を試す
                        if (inputMnemonic.Reference != null && inputMnemonic.Attribute.CanEditReference())
                        {
                            DeleteMnemonicReference(path);
                        }

                        // Values that are paths are renamed through the map as well.
                        value = ReplacePackageName(value, dictionary);
                        SetMnemonicValue(path, value);
                    }
                }

                UpdateMnemonicValues();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ParentWindow, ex.Message);
            }
            finally
            {
                Cursor = null;
                isUpdating = false;
            }
        }

        /// <summary>
        /// Returns the package part of a path per PACKAGE_NAME_PATTERN, or empty text when it does
        /// not match.
        /// </summary>
        private static string GetPackageName(string mnemonic)
        {
            var match = Regex.Match(mnemonic, PACKAGE_NAME_PATTERN);
            if (!match.Success)
            {
                return string.Empty;
            }

            return match.Groups[1].Value;
        }

        /// <summary>
        /// Replaces the package part with packageName and keeps the rest including the dot:
        /// ("Tool[1].Input.A", "Tool[4]") gives "Tool[4].Input.A". Text that does not match is
        /// returned unchanged.
        /// </summary>
        private static string ReplacePackageName(string mnemonic, string? packageName)
        {
            var match = Regex.Match(mnemonic, PACKAGE_NAME_PATTERN);
            if (!match.Success)
            {
                return mnemonic;
            }

            return packageName + mnemonic.Substring(match.Groups[1].Index + match.Groups[1].Length);
        }

        /// <summary>
        /// Same replacement, but only for packages present in the map; others stay unchanged.
        /// </summary>
        private static string ReplacePackageName(string mnemonic, Dictionary<string, string> packageNameDictionary)
        {
            var match = Regex.Match(mnemonic, PACKAGE_NAME_PATTERN);
            if (!match.Success)
            {
                return mnemonic;
            }

            if (!packageNameDictionary.TryGetValue(match.Groups[1].Value, out var packageName))
            {
                return mnemonic;
            }

            return packageName + mnemonic.Substring(match.Groups[1].Index + match.Groups[1].Length);
        }

        /// <summary>
        /// Attribute checks without a lock, at the default revision -1.
        /// </summary>
        private bool CanSetValue(string mnemonic)
        {
            return CreateAttribute(mnemonic).CanEditValue();
        }

        private bool CanSetReference(string mnemonic)
        {
            return CreateAttribute(mnemonic).CanEditReference();
        }

        /// <summary>
        /// Writes the selected package's input rows to a JSON file named after the package type and
        /// local time. Each field is kept only when it is a JValue; strings such as error texts are
        /// not JValues and are written as null.
        /// </summary>
        private void SaveValuesButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var time = DateTime.Now;
                var fileName = $"{SelectedPackageType}_{time:yyyyMMdd}_{time:HHmmss}.json";
                var saveFilePath = FileDialog.SaveJsonFile(ParentWindow, fileName);
                if (string.IsNullOrEmpty(saveFilePath))
                {
                    return;
                }

                var rootJson = new JObject
                {
                    ["Name"] = SelectedPackage,
                    ["Type"] = SelectedPackageType,
                };
                var mnemonicJsonArray = new JArray();
                foreach (var mnemonic in InputMnemonics)
                {
                    var mnemonicJson = new JObject
                    {
                        ["Path"] = mnemonic.Path,
                        ["Value"] = mnemonic.Value as JValue,
                        ["Reference"] = mnemonic.Reference as JValue,
                        ["ValueStatus"] = mnemonic.ValueStatus as JValue,
                        ["ReferenceStatus"] = mnemonic.ReferenceStatus as JValue,
                    };
                    mnemonicJsonArray.Add(mnemonicJson);
                }

                rootJson["Mnemonics"] = mnemonicJsonArray;

                // JsonTextWriter writes the file without indentation.
                using (var sw = File.CreateText(saveFilePath))
                using (var writer = new JsonTextWriter(sw))
                {
                    rootJson.WriteTo(writer);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ParentWindow, ex.Message);
            }
        }

        /// <summary>
        /// Commits an inline edit when the text box loses focus. Unchanged text only leaves edit
        /// mode. The text box named ValueTextBox writes the value; any other edits the reference,
        /// where empty text deletes it. Reference failures are reported, then the view is refreshed
        /// for the row or for all rows, according to IsGetAllManually.
        /// </summary>
        private void MnemonicTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(SelectedInputMnemonic)) { return; }

                var textBox = (TextBox)sender;
                var item = InputMnemonicListView.SelectedItem as MnemonicItem;
                // oldValue was captured when the text box became visible, in
                // MnemonicTextBox_IsVisibleChanged.
                if (textBox.Text == oldValue)
                {
                    item!.IsValueEdit = false;
                    item.IsReferenceEdit = false;
                    return;
                }

                isUpdating = true;
                Cursor = Cursors.Wait;

                if (textBox.Name == "ValueTextBox")
                {
                    SetMnemonicValue(SelectedInputMnemonic, textBox.Text);
                    item!.IsValueEdit = false;
                }
                else
                {
                    if (string.IsNullOrEmpty(textBox.Text))
                    {
                        var response = DeleteMnemonicReference(SelectedInputMnemonic);
                        checkReferenceError(response);
                    }
                    else
                    {
                        var response = SetMnemonicReference(SelectedInputMnemonic, textBox.Text);
                        checkReferenceError(response);
                    }
                    item!.IsReferenceEdit = false;
                }
                // IsGetAllManually picks a one-row refresh over the full one.
                UpdateView(IsGetAllManually ? item : null);
            }
            finally
            {
                Cursor = null;
                isUpdating = false;
            }
        }

        /// <summary>
        /// Combo box commit on focus loss: an unchanged or null selection only leaves edit mode;
        /// otherwise the selected symbol is written as the value.
        /// </summary>
        private void MnemonicComboBox_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(SelectedInputMnemonic)) { return; }

                var combobox = (ComboBox)sender;
                var item = InputMnemonicListView.SelectedItem as MnemonicItem;
                if ((string)combobox.SelectedValue == oldValue || combobox.SelectedValue == null)
                {
                    item!.IsValueEdit = false;
                    item.IsReferenceEdit = false;
                    return;
                }

                isUpdating = true;
                Cursor = Cursors.Wait;

                SetMnemonicValue(SelectedInputMnemonic, (string)combobox.SelectedValue);
                item!.IsValueEdit = false;

                UpdateView(IsGetAllManually ? item : null);
            }
            finally
            {
                Cursor = null;
                isUpdating = false;
            }
        }

        /// <summary>
        /// Shows the status code in a message box when a reference request did not return 200.
        /// </summary>
        private void checkReferenceError(CommResponseObject response)
        {
            if (response.Header.ResponseStatus != 200)
            {
                MessageBox.Show("Error: " + response.Header.ResponseStatus.ToString(CultureInfo.InvariantCulture) + "\nReferenceの設定に失敗しました。", "VisionApiTester");
                return;
            }
        }

        /// <summary>
        /// Enter moves focus to the list view, which raises LostFocus and so commits the edit.
        /// </summary>
        private void MnemonicTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                InputMnemonicListView.Focus();
            }
        }

        /// <summary>
        /// Text shown when an inline editor appeared; the commit handlers compare against it to
        /// skip unchanged edits. One field serves both the text box and the combo box editors.
        /// </summary>
        string oldValue = string.Empty;

        private void MnemonicTextBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var textBox = (TextBox)sender;
            if (!textBox.IsVisible)
            {
                return;
            }

            // Deferred through the dispatcher so focus, caret and captured text apply after the
            // newly visible box has been laid out.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                textBox.Focus();
                textBox.Select(0, 0);
                oldValue = textBox.Text;
            }));
        }

        private void MnemonicComboBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var comboBox = (ComboBox)sender;
            if (!comboBox.IsVisible)
            {
                return;
            }

            // Opens the drop-down at once and records the text shown before the choice.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                comboBox.Focus();
                comboBox.IsDropDownOpen = true;
                oldValue = comboBox.Text;
            }));
        }

        /// <summary>
        /// Clicking a cell of the selected input row enters edit mode: the grid named ValueGrid
        /// edits the value, any other grid the reference. The edit flags may still refuse.
        /// </summary>
        private void MnemonicGrid_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var item = InputMnemonicListView.SelectedItem as MnemonicItem;
            if (item == null) { return; }

            // valueとreferenceの判定
            if (((Grid)sender).Name == "ValueGrid")
            {
                item.IsValueEdit = true;
            }
            else
            {
                item.IsReferenceEdit = true;
            }
        }

        /// <summary>
        /// Begins an edit transaction with a fixed test event; on 200 only the commit button stays
        /// enabled.
        /// </summary>
        private void BeginEditTransactionButton_Click(object sender, RoutedEventArgs e)
        {
            var response = beginEditTransaction();
            if (response.Header.ResponseStatus == 200)
            {
                BeginEditTransactionButton.IsEnabled = false;
                commitEditTransactionButton.IsEnabled = true;
            }
        }

        private CommResponseObject beginEditTransaction()
        {
            // テスト用のイベント
            var jsonObj = new JObject
            {
                ["schemaType"] = "XfwSchemaTestEvent",
                ["eventArg1"] = "5",
                ["eventArg2"] = "5.6",
                ["eventArg3"] = "6"
            };

            return Process(CommMethod.POST, "beginTransaction", jsonObj);
        }

        /// <summary>
        /// Commits; 200 and 400 both end the transaction in the UI, any other status keeps the
        /// buttons as they are. Values are refreshed either way.
        /// </summary>
        private void commitEditTransactionButton_Click(object sender, RoutedEventArgs e)
        {
            var response = commitEditTransaction();
            if (response.Header.ResponseStatus == 200 || response.Header.ResponseStatus == 400)
            {
                BeginEditTransactionButton.IsEnabled = true;
                commitEditTransactionButton.IsEnabled = false;
            }
            UpdateMnemonicValues();
        }

        /// <summary>
        /// Commit without backup; needsBackup is sent as the string "false".
        /// </summary>
        private CommResponseObject commitEditTransaction()
        {
            var jsonObj = new JObject
            {
                ["schemaType"] = "EditCommitTransaction",
                ["needsBackup"] = "false",
                ["backupFile"] = "",
            };

            return Process(CommMethod.POST, "commitTransaction", jsonObj);
        }

        /// <summary>
        /// Shows the whole check report, or nothing when no errors exist.
        /// </summary>
        private void CheckResultButton_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckResultLists.Exists)
            {
                return;
            }

            MessageBox.Show(CheckResultLists.ToString());
        }

        /// <summary>
        /// Source paths for partial paste, filled by the two Store context menu actions; the plain
        /// Store action appends, so duplicates can occur.
        /// </summary>
        private readonly List<string> partialCopyPasteMnemonicList = new List<string>();

        /// <summary>
        /// Copies each stored source value to the same relative path in the current package, taking
        /// the target package from the first input row: source "Tool[1].Input.A" with first input
        /// "Tool[4].Input.B" gives destination "Tool[4].Input.A". A failing pair is reported and
        /// the rest continue. The lists are not refreshed afterwards.
        /// </summary>
        private void PartialPasteButton_Click(object sender, RoutedEventArgs e)
        {
            if (partialCopyPasteMnemonicList.Count < 1)
            {
                MessageBox.Show(@"リスト行を選択して、コンテキストメニューからコピー元ニーモニックを指定してください。");
                return;
            }

            if (InputMnemonics.Count < 1)
            {
                MessageBox.Show(@"貼り付け先のPackageを選択してください。");
                return;
            }

            var sb = new StringBuilder();
            sb.AppendLine("↓を部分貼り付けします。");
            foreach (var copyItem in partialCopyPasteMnemonicList)
            {
                sb.AppendLine(copyItem);
            }

            if (MessageBox.Show(sb.ToString(), "", MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
            {
                return;
            }

            // コピー先のPackageName
            var toPackageName = GetPackageName(InputMnemonics[0].Path!);
            // 置換済みの文字配列
            var pasteMnemonicArray = partialCopyPasteMnemonicList.Select(i => ReplacePackageName(i, toPackageName)).ToArray();

            for (int i = 0; i < partialCopyPasteMnemonicList.Count; i++)
            {
                var copyMnemonic = partialCopyPasteMnemonicList[i];
                var pasteMnemonic = pasteMnemonicArray[i];

                var jsonObj = new JObject
                {
                    ["schemaType"] = "VisionCopyValue",
                    ["srcPath"] = copyMnemonic,
                    ["dstPath"] = pasteMnemonic
                };
                try
                {
                    Process(CommMethod.PATCH, "copy_value", jsonObj);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Copy handlers pass one string array per selected row to ClipboardAccessor, such as name
        /// and type for packages or path and value text for mnemonics.
        /// </summary>
        private void PackageListView_CopyMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ClipboardAccessor.SetTexts(PackageListView.SelectedItems.OfType<PackageItem>().Select(i => new[] { i.Package, i.Type }));
        }

        private void PackageListView_CopyNameMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ClipboardAccessor.SetTexts(PackageListView.SelectedItems.OfType<PackageItem>().Select(i => new[] { i.Package }));
        }

        private void PackageListView_CopyTypeItem_Click(object sender, RoutedEventArgs e)
        {
            ClipboardAccessor.SetTexts(PackageListView.SelectedItems.OfType<PackageItem>().Select(i => new[] { i.Type }));
        }

        private void InputMnemonicListView_CopyMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ClipboardAccessor.SetTexts(InputMnemonicListView.SelectedItems.OfType<MnemonicItem>().Select(i => new[] { i.Path, i.Value?.ToString() ?? string.Empty }));
        }

        private void InputMnemonicListView_CopyPathMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ClipboardAccessor.SetTexts(InputMnemonicListView.SelectedItems.OfType<MnemonicItem>().Select(i => new[] { i.Path }));
        }

        /// <summary>
        /// Drops the package part: "Tool[1].Input.Gain" gives "Input.Gain"; for a path without a
        /// dot IndexOf gives -1 and the whole path is copied.
        /// </summary>
        private void InputMnemonicListView_CopyPathWithoutPackageMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ClipboardAccessor.SetTexts(InputMnemonicListView.SelectedItems.OfType<MnemonicItem>().Select(i => new[] { i.Path.Substring(i.Path.IndexOf('.') + 1) }));
        }

        private void InputMnemonicListView_CopyValueItem_Click(object sender, RoutedEventArgs e)
        {
            ClipboardAccessor.SetTexts(InputMnemonicListView.SelectedItems.OfType<MnemonicItem>().Select(i => new[] { i.Value?.ToString() ?? string.Empty }));
        }

        /// <summary>
        /// Replaces the stored partial copy sources with the selected input paths.
        /// </summary>
        private void InputMnemonicListView_ClearAndStorePartialCopyTarget_Click(object sender, RoutedEventArgs e)
        {
            var targets = InputMnemonicListView.SelectedItems.OfType<MnemonicItem>().Select(i => i.Path);
            partialCopyPasteMnemonicList.Clear();
            partialCopyPasteMnemonicList.AddRange(targets);
        }

        /// <summary>
        /// Appends the selected input paths to the stored sources without clearing them.
        /// </summary>
        private void InputMnemonicListView_StorePartialCopyTarget_Click(object sender, RoutedEventArgs e)
        {
            var targets = InputMnemonicListView.SelectedItems.OfType<MnemonicItem>().Select(i => i.Path);
            partialCopyPasteMnemonicList.AddRange(targets);
        }

        private void OutputMnemonicListView_CopyMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ClipboardAccessor.SetTexts(OutputMnemonicListView.SelectedItems.OfType<MnemonicItem>().Select(i => new[] { i.Path, i.Value?.ToString() ?? string.Empty }));
        }

        private void OutputMnemonicListView_CopyPathMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ClipboardAccessor.SetTexts(OutputMnemonicListView.SelectedItems.OfType<MnemonicItem>().Select(i => new[] { i.Path }));
        }

        private void OutputMnemonicListView_CopyPathWithoutPackageMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ClipboardAccessor.SetTexts(OutputMnemonicListView.SelectedItems.OfType<MnemonicItem>().Select(i => new[] { i.Path.Substring(i.Path.IndexOf('.') + 1) }));
        }

        private void OutputMnemonicListView_CopyValueItem_Click(object sender, RoutedEventArgs e)
        {
            ClipboardAccessor.SetTexts(OutputMnemonicListView.SelectedItems.OfType<MnemonicItem>().Select(i => new[] { i.Value?.ToString() ?? string.Empty }));
        }

        /// <summary>
        /// Fetches the value and attribute of the selected mnemonic again for the detail pane.
        /// </summary>
        private void UpdateValueButton_Click(object sender, RoutedEventArgs e)
        {
            UpdateSelectedMnemonicValueAndAttribute();
        }

        /// <summary>
        /// Copies the shown bitmap when the detail pane has one, otherwise the value text.
        /// </summary>
        private void CopyValueButton_Click(object sender, RoutedEventArgs e)
        {
            if (ValueImage.Source is System.Windows.Media.Imaging.BitmapSource source)
            {
                ClipboardAccessor.SetImage(System.Windows.Media.Imaging.BitmapFrame.Create(source));
            }
            else
            {
                ClipboardAccessor.SetText(ValueTextBox.Text);
            }
        }


        /// <summary>
        /// Same commit as MnemonicComboBox_LostFocus, but fired when the drop-down closes; an
        /// unchanged or null choice also clears the input list selection.
        /// </summary>
        private void MnemonicComboBox_Closed(object sender, EventArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(SelectedInputMnemonic)) { return; }

                var combobox = (ComboBox)sender;
                var item = InputMnemonicListView.SelectedItem as MnemonicItem;
                if (((string)combobox.SelectedValue == oldValue) || (combobox.SelectedValue == null))
                {
                    item!.IsValueEdit = false;
                    item.IsReferenceEdit = false;

                    InputMnemonicListView.SelectedIndex = -1;
                    return;
                }

                isUpdating = true;
                Cursor = Cursors.Wait;

                SetMnemonicValue(SelectedInputMnemonic, (string)combobox.SelectedValue);
                item!.IsValueEdit = false;

                UpdateView(IsGetAllManually ? item : null);
            }
            finally
            {
                Cursor = null;
                isUpdating = false;
            }
        }

        #endregion

        #region プロパティ バインディング
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged, with the caller's member name unless a name is passed.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region 操作モード

        /// <summary>
        /// Bound to the mode radio buttons; notifies on every assignment.
        /// </summary>
        public OperationMode NowOperationMode
        {
            get => _operationMode;
            set
            {
                _operationMode = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Numbered modes; Unknown (0) means the mode could not be read and is never applied by
        /// UpdateOperationMode.
        /// </summary>
        public enum OperationMode
        {
            Unknown = 0,
            RunMode = 1,
            SetupModeNoPrivilege = 2,
            SetupMode = 3,
            ExclusiveMode = 4
        }

        /// <summary>
        /// Reads the mode for the current URI, client type and agent; an Unknown answer keeps the
        /// displayed mode.
        /// </summary>
        public void UpdateOperationMode()
        {
            var lastMode = OperationController.GetMode(RequestUri, RequestClientType, RequestAgent);

            if (lastMode != OperationMode.Unknown)
            {
                NowOperationMode = lastMode;
            }
        }

        private OperationMode _operationMode;

        /// <summary>
        /// Converts the radio button's Tag to a mode and asks the controller to set it; when that
        /// fails, the actual mode is read back so the radio buttons return to it.
        /// </summary>
        private void OperationMode_OnChecked(object sender, RoutedEventArgs e)
        {
            var radioButton = sender as RadioButton;

            var converter = new BoolToEnumConverter();
            var operationMode = (OperationMode)converter.ConvertBack(null, typeof(OperationMode), radioButton!.Tag, null!);

            var stat = OperationController.SetMode(RequestUri, operationMode, RequestClientType, RequestAgent);
            if (!stat)
            {
                operationMode = OperationController.GetMode(RequestUri, RequestClientType, RequestAgent);
                NowOperationMode = operationMode;
            }
        }

        #endregion

        #region Domain

        public enum Domain
        {
            Unknown = 0,
            VisionDomain,
            SystemDomain
        }

        private Domain _domain;

        /// <summary>
        /// Set from the URI text; Save, Load, Sync, AddNew and Reset act for the vision domain, and
        /// Save also for the system domain.
        /// </summary>
        public Domain CurrentDomain
        {
            get => _domain;
            set => _domain = value;
        }

        #endregion

        /// <summary>
        /// On each URI text change, reads the mode for the typed text and picks the domain: text
        /// containing "system" (case-sensitive) is the system domain, anything else vision.
        /// </summary>
        private void RequestUriComboBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            var uri = (sender as ComboBox)!.Text;

            var curMode = OperationController.GetMode(uri, RequestClientType, RequestAgent);
            NowOperationMode = curMode;

            CurrentDomain = uri.Contains("system") ? Domain.SystemDomain : Domain.VisionDomain;
        }

        /// <summary>
        /// Refilters on every keystroke in the filter box.
        /// </summary>
        private void FilterComboBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            FilterAndSortMnemonics();
        }

        private void ClearMnemonicFilterButton_Click(object sender, RoutedEventArgs e)
        {
            MnemonicFilterComboBox.Text = string.Empty;
            FilterAndSortMnemonics();
        }

        /// <summary>
        /// Rebuilds both sorted views from the unfiltered collections, clearing them first because
        /// the fill appends.
        /// </summary>
        private void FilterAndSortMnemonics()
        {
            SortedInputMnemonics.Clear();
            SortedOutputMnemonics.Clear();
            FilterAndSortMnemonics(InputMnemonics, SortedInputMnemonics);
            FilterAndSortMnemonics(OutputMnemonics, SortedOutputMnemonics);
        }

        /// <summary>
        /// Moves the current filter to the top of the history: an entry equal ignoring case is
        /// removed first, so adding "B" to [a, b] gives [B, a]. At most 30 entries are kept,
        /// dropping from the bottom.
        /// </summary>
        private void AddMnemonicFilterHistoryButton_Click(object sender, RoutedEventArgs e)
        {
            var filterText = MnemonicFilterComboBox.Text;
            var items = MnemonicFilterComboBox.Items;
            var index = items.OfType<string>().ToList().FindIndex(t => string.Equals(t, filterText, StringComparison.OrdinalIgnoreCase));
            if (0 <= index)
            {
                items.RemoveAt(index);
            }

            items.Insert(0, filterText);
            while (30 < items.Count) // 最大30まで
            {
                items.RemoveAt(items.Count - 1);
            }

            MnemonicFilterComboBox.SelectedIndex = 0;
        }

        #region 設定ファイルの読込/保存

        /// <summary>
        /// Three parent steps from the entry assembly file: "R/a/b/App.exe" gives "R", then
        /// sim\default\CDRV\ is appended.
        /// </summary>
        private static string GetDriveDirectory()
        {
            var programPath = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetEntryAssembly()!.Location)));
            return Path.Combine(programPath!, @"sim\default\CDRV\");
        }

        /// <summary>
        /// Camera settings folder under the drive directory.
        /// </summary>
        private static string GetSettingFileBasePath()
        {
            return Path.Combine(GetDriveDirectory(), @"VS\Camera\");
        }

        /// <summary>
        /// 接続してるプログラム実行サーバのプログラムディレクトリのPathを返す
        /// </summary>
        /// <returns>恐らく vision/0/Local/Program</returns>
        private string GetProgramDirectory()
        {
            // Reads the shared program path at revision 0 without a lock; a non-200 status returns
            // null, which callers test with IsNullOrEmpty.
            var root = new JObject
            {
                ["schemaType"] = "GetValueDefinition",
                ["path"] = "Project.Input.Program.Path.Shared",
                ["revisionNumber"] = 0
            };

            var response = Process(CommMethod.GET, "value", root);
            if (response.Header.ResponseStatus != 200)
            {
                return null!;
            }

            var json = JObject.Parse(response.Body.JSON);

            // Forward slashes become backslashes before the path is joined to the drive directory.
            var path = json?["value"].ToString().Replace('/', '\\');
            return Path.Combine(GetDriveDirectory(), path!);
        }

        /// <summary>
        /// Relative path from folder uri1 to uri2, with backslashes, also printed to the console.
        /// The trailing slash makes uri1 count as a folder: "C:\p\Prog" to "C:\p\Prog\set1" gives
        /// "set1", whereas without it the last segment would count as a file and the result would
        /// be "Prog\set1".
        /// </summary>
        private static string GetRelativePath(string uri1, string uri2)
        {
            if (!uri1.EndsWith("/") && !uri1.EndsWith("\\"))
            {
                uri1 += "/";
            }
            Uri u1 = new Uri(uri1);
            Uri u2 = new Uri(uri2);
            string relPath = u1.MakeRelativeUri(u2).ToString().Replace('/', '\\');
            Console.WriteLine(relPath);
            return relPath;
        }

        /// <summary>
        /// Exports the whole program to one JSON file: switches RequestUri to the system or vision
        /// service, reloads packages, then for each package loads its mnemonics and merges each
        /// filtered input row through UpdateMnemonicValueSimple and AddMnemonicItemToJson. Name
        /// holds workSpaceName, and References collects the references.
        /// </summary>
        public void OutputJson(string outputFilePath, string workSpaceName, bool env = false)
        {
            try
            {
                HistoryRecord = false; // 生成時処理が重い

                isUpdating = true;
                Cursor = Cursors.Wait;
                // Overrides the user's URI for the export; it stays changed afterwards.
                RequestUri = env ? "interDomain://system/SystemApiService/" : "interDomain://vision/0/VisionApiService/";
                UpdatePackageList();
            }
            finally
            {
                isUpdating = false;
            }

            var rootJson = new JObject();
            rootJson["Name"] = new JObject();
            rootJson["Name"] = workSpaceName;
            // Must exist before AddMnemonicItemToJson writes references into it.
            rootJson["References"] = new JObject();

            foreach (var package in Packages)
            {
                try
                {
                    isUpdating = true;
                    UpdateMnemonicList(package.Package, package.Type);
                }
                finally
                {
                    isUpdating = false;
                }

                try
                {
                    // SortedInputMnemonics holds only rows passing the current filter text, so the
                    // filter also limits what is exported.
                    foreach (var mnemonic in SortedInputMnemonics)
                    {
                        // WorkSpaceのDirectory.jsonなのでValueだけ更新、Attribute情報などは更新しない
                        UpdateMnemonicValueSimple(mnemonic);
                        AddMnemonicItemToJson(rootJson, mnemonic);
                    }
                }
                finally
                {
                    Cursor = null;
                }
            }

            string json = JsonConvert.SerializeObject(rootJson, Formatting.Indented);

            File.WriteAllText(outputFilePath, json);
        }

        /// <summary>
        /// Saves settings. Vision domain: ensures the program folder exists, lets the user pick a
        /// target folder and format, and sends the path relative to the program folder; "Success"
        /// passes, "InternalError" shows a dedicated message, and other results or empty bodies
        /// raise an error shown in a box. System domain: sends the Save action and checks the same
        /// result field.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentDomain == Domain.VisionDomain)
            {
                var path = GetProgramDirectory();
                if (string.IsNullOrEmpty(path)) { return; }

                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                var result = FileDialog.InspSettingSaveFolderPath(ParentWindow, path, out string format);
                if (string.IsNullOrEmpty(result)) { return; }

                try
                {
                    // Relative to the program folder, so program "C:\p\Prog" and choice
                    // "C:\p\Prog\set1" give "set1".
                    var relative = GetRelativePath(path, result);

                    var jsonObj = new JObject
                    {
                        ["schemaType"] = "ActionSaveSettingFileImpl",
                        ["path"] = "Project.Input.Program.SaveAs",
                        ["drive"] = "C",
                        ["filePath"] = relative ?? "",
                        ["format"] = format ?? "",
                    };
                    CommResponseObject response = Process(CommMethod.POST, "action", jsonObj);
                    var save_status_check = response.Body.JSON;
                    // An empty body or a missing result aborts with an error message.
                    if (string.IsNullOrEmpty(save_status_check)) { throw new Exception("設定保存に失敗しました。"); }
                    string save_status = JObject.Parse(save_status_check)?["result"].ToString();
                    if (string.IsNullOrEmpty(save_status)) { throw new Exception("設定保存に失敗しました。"); }
                    if (save_status != "Success")
                    {
                        if (save_status == "InternalError")
                        {
                            MessageBox.Show("検査設定禁止状態です。\n新規作成または検査設定を読み込んでください。", "検査設定保存", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        else
                        {
                            throw new Exception("設定保存に失敗しました。status=" + save_status);
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString());
                }
            }
            else if (CurrentDomain == Domain.SystemDomain)
            {
                // Mnemonicリスト上に表示されていないが、System Project.Input.Program.Save は存在する
                try
                {
                    var jsonObj = new JObject
                    {
                        ["schemaType"] = "ScmActionNoParameterOperationDefinition",
                        ["path"] = "System.Project.Input.Program.Save"
                    };
                    CommResponseObject response = Process(CommMethod.POST, "action", jsonObj);
                    var save_status_check = response.Body.JSON;
                    if (string.IsNullOrEmpty(save_status_check)) { throw new Exception("設定読み込みに失敗しました。"); }
                    string save_status = JObject.Parse(save_status_check)?["result"].ToString();
                    if (string.IsNullOrEmpty(save_status)) { throw new Exception("設定読み込みに失敗しました。"); }
                    if (save_status != "Success")
                    {
                        throw new Exception("設定読み込みに失敗しました。status=" + save_status);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Vision domain only: loads a setting folder given relative to the program folder, checks
        /// for "Success", and synchronizes afterwards even when loading failed.
        /// </summary>
        private void LoadButton_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentDomain == Domain.VisionDomain)
            {
                var path = GetProgramDirectory();
                if (string.IsNullOrEmpty(path)) { return; }

                var result = FileDialog.InspSettingLoadFolderPath(ParentWindow, path);
                if (string.IsNullOrEmpty(result)) { return; }

                try
                {
                    var relative = GetRelativePath(path, result);

                    var jsonObj = new JObject
                    {
                        ["schemaType"] = "ActionLoadSettingFileImpl",
                        ["path"] = "Project.Input.Program.Load",
                        ["drive"] = "C",
                        ["filePath"] = relative ?? "",
                        ["password"] = "",
                    };
                    CommResponseObject response = Process(CommMethod.POST, "action", jsonObj);
                    var loadstatusCheck = response.Body.JSON;
                    if (string.IsNullOrEmpty(loadstatusCheck)) { throw new Exception("設定読み込みに失敗しました。"); }
                    string load_status = JObject.Parse(loadstatusCheck)?["result"].ToString();
                    if (string.IsNullOrEmpty(load_status)) { throw new Exception("設定読み込みに失敗しました。"); }
                    if (load_status != "Success")
                    {
                        throw new Exception("設定読み込みに失敗しました。status=" + load_status);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString());
                }
                finally
                {
                    // The finally block guarantees the sync even after an exception.
                    SyncProgram();
                }
            }
        }
        /// <summary>
        /// Vision domain only; the package refresh follows the sync request whatever its outcome.
        /// </summary>
        private void SyncProgram()
        {
            if (CurrentDomain == Domain.VisionDomain)
            {
                // Mnemonicリスト上に表示されていないが、Project.Input.Program.Sync は存在する
                try
                {
                    var jsonObj = new JObject
                    {
                        ["schemaType"] = "ActionSettingSync",
                        ["path"] = "Project.Input.Program.Sync",
                        ["password"] = "",
                    };
                    Process(CommMethod.POST, "action", jsonObj);
                    // コマンド実行時のバーの表示で-1000のタイムアウトになるため、
                    // 実行応答を受け取らず成功扱いとする
                    UpdatePackages();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString());
                }
            }
        }
        private void SyncButton_Click(object sender, RoutedEventArgs e)
        {
            SyncProgram();
        }

        /// <summary>
        /// Creates a new program and synchronizes; vision domain only.
        /// </summary>
        private void AddNewButton_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentDomain == Domain.VisionDomain)
            {
                try
                {
                    var jsonObj = new JObject
                    {
                        ["schemaType"] = "ScmActionNoParameterOperationDefinition",
                        ["path"] = "Project.Input.Program.AddNew",
                    };
                    Process(CommMethod.POST, "action", jsonObj);
                    SyncProgram();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Sends reset and reset_client with the same empty body; an exception from the first skips
        /// the second.
        /// </summary>
        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentDomain == Domain.VisionDomain)
            {
                try
                {
                    var jsonObj = new JObject();
                    Process(CommMethod.POST, "reset", jsonObj);
                    Process(CommMethod.POST, "reset_client", jsonObj);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString());
                }
            }
        }
        /// <summary>
        /// Creates a new program of the version stored in the menu item's Tag, then synchronizes; a
        /// missing Tag only shows a message.
        /// </summary>
        private void AddNewVersionButton_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentDomain == Domain.VisionDomain)
            {
                try
                {
                    var select = (sender as MenuItem)?.Tag as string;
                    if (string.IsNullOrEmpty(select))
                    {
                        MessageBox.Show(@"AddNewのメニューにバージョン定義なし");
                        return;
                    }

                    var jsonObj = new JObject
                    {
                        ["schemaType"] = "ActionAddNewSetting",
                        ["path"] = "Project.Input.Program.AddNew",
                        ["version"] = select
                    };
                    Process(CommMethod.POST, "action", jsonObj);
                    SyncProgram();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString());
                }
            }
        }

        #endregion
        /// <summary>
        /// Parses the menu item's Name as a TriggerId, so names must be All or ID1 to ID8; other
        /// names leave the selection unchanged.
        /// </summary>
        private void MenuItemTriggerID_Click(object sender, RoutedEventArgs e)
        {
            if (Enum.TryParse((sender as MenuItem)!.Name, out TriggerId id))
            {
                NowTriggerId = id;
            }
        }

        /// <summary>
        /// Opens the trigger id menu anchored to the button.
        /// </summary>
        private void TriggerID_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var menu = button.ContextMenu;
            menu.PlacementTarget = button;
            menu.IsOpen = true;
        }
        /// <summary>
        /// All (0) triggers every target; ID1 to ID8 are sent by their names.
        /// </summary>
        public enum TriggerId
        {
            All = 0,
            ID1,
            ID2,
            ID3,
            ID4,
            ID5,
            ID6,
            ID7,
            ID8
        }
    }
}
