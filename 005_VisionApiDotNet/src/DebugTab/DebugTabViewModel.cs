/*
 * Holds the bindable state of the debug tab: device and version strings, the config list and
 * editing flags. Each property raises PropertyChanged through one helper, only when its value
 * actually changes. The view's code-behind reads IsChangedOnly and ConfigList when filtering and
 * sets IsConfigEditting when the list is clicked.
 */
using VisionApiDotNet.Common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace VisionApiDotNet.DebugTab
{
    public class DebugTabViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Assigns the field and raises PropertyChanged with the calling property's name, which
        /// CallerMemberName supplies. A value equal under the default comparer changes nothing and
        /// raises no event, so setting IsReadOnly to true while it is already true is silent.
        /// </summary>
        private void RaisePropertyChanged<TResult>(ref TResult source, TResult value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<TResult>.Default.Equals(source, value)) return;
            source = value;
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Starts as true, so anything bound to it begins read-only.
        /// </summary>
        private bool _isReadOnly = true;
        public bool IsReadOnly
        {
            get => this._isReadOnly;
            set => this.RaisePropertyChanged(ref this._isReadOnly, value);
        }

        private bool _isChangedOnly = false;
        public bool IsChangedOnly
        {
            get => this._isChangedOnly;
            set => this.RaisePropertyChanged(ref this._isChangedOnly, value);
        }

        private string _configSearch = "";
        public string ConfigSearch
        {
            get => this._configSearch;
            set => this.RaisePropertyChanged(ref this._configSearch, value);
        }

        private string _clientProjectVersion;
        public string ClientProjectVersion
        {
            get => this._clientProjectVersion;
            set => this.RaisePropertyChanged(ref this._clientProjectVersion, value);
        }

        /// <summary>
        /// Fixed choices OFF and ON, matching the strings the config handlers write and compare.
        /// The list is never replaced, so it needs no change notification.
        /// </summary>
        private ObservableCollection<string> _configOffOn = new ObservableCollection<string>() { "OFF", "ON" };
        public ObservableCollection<string> ConfigOffOn => this._configOffOn;

        public string _clientSchemaVersion;
        public string ClientSchemaVersion
        {
            get => this._clientSchemaVersion;
            set => this.RaisePropertyChanged(ref this._clientSchemaVersion, value);
        }

        public string _hardwareInformation;
        public string HardwareInformation
        {
            get => this._hardwareInformation;
            set => this.RaisePropertyChanged(ref this._hardwareInformation, value);
        }

        public string _firmwareVersion;
        public string FirmwareVersion
        {
            get => this._firmwareVersion;
            set => this.RaisePropertyChanged(ref this._firmwareVersion, value);
        }

        public string _serverSchemaVersion;
        public string ServerSchemaVersion
        {
            get => this._serverSchemaVersion;
            set => this.RaisePropertyChanged(ref this._serverSchemaVersion, value);
        }

        public string _hardwareMode;
        public string HardwareMode
        {
            get => this._hardwareMode;
            set => this.RaisePropertyChanged(ref this._hardwareMode, value);
        }

        public string _boardVersion;
        public string BoardVersion
        {
            get => this._boardVersion;
            set => this.RaisePropertyChanged(ref this._boardVersion, value);
        }

        public string _jig;
        public string JIG
        {
            get => this._jig;
            set => this.RaisePropertyChanged(ref this._jig, value);
        }

        #region VisionApiDotNetIni
        /// <summary>
        /// Replacing the whole collection raises a change for ConfigList, while adding or removing
        /// items is reported by ObservableCollection itself. Collections are compared by reference,
        /// so assigning the same instance is silent.
        /// </summary>
        private ObservableCollection<ConfigItem> _configList = new ObservableCollection<ConfigItem>();

        public ObservableCollection<ConfigItem> ConfigList
        {
            get => this._configList;
            set => this.RaisePropertyChanged(ref this._configList, value);
        }

        /// <summary>
        /// Starts false; the list's mouse-up handler sets it to true.
        /// </summary>
        private bool _configEditting;
        public bool IsConfigEditting
        {
            get => this._configEditting;
            set => this.RaisePropertyChanged(ref this._configEditting, value);
        }
        #endregion
    }
}
