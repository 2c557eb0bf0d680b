/*
 * Holds one configuration entry as a bindable item. Only Value raises PropertyChanged, through a
 * compare-and-assign helper; Name, InitValue, Type and Tips are plain auto-properties that raise
 * nothing.
 */
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Collections.Generic;

namespace VisionApiDotNet.DebugTab
{
	public class ConfigItem : INotifyPropertyChanged
	{
		/// <summary>
		/// Returns without raising when the old and new values are equal by the default comparer,
		/// so setting Value to the same string twice fires one event at most. CallerMemberName
		/// supplies the calling property's name, e.g. "Value".
		/// </summary>
		void RaisePropertyChanged<TResult>(ref TResult source, TResult value, [CallerMemberName] string propertyName = null)
		{
			if (EqualityComparer<TResult>.Default.Equals(source, value))
				return;

			source = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		void RaisePropertyChanged<TResult>(TResult source, TResult value, [CallerMemberName] string propertyName = null)
		{
			if (EqualityComparer<TResult>.Default.Equals(source, value))
				return;

			source = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// PropertyChangedイベントハンドラ
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		public string Name { get; set; }

		public string _value;
		/// <summary>
		/// ファイルに記載されている値
		/// </summary>
		public string Value
		{
			get => _value;
			// Passing the field by ref lets the helper store the new value before it raises the
			// event.
			set => RaisePropertyChanged(ref _value, value);
		}

		/// <summary>
		/// 初期値
		/// </summary>
		public string InitValue { get; set; }

		/// <summary>
		/// 入力タイプ
		/// </summary>
		public ConfigType Type { get; set; }

		/// <summary>
		/// ツールチップ表示 
		/// </summary>
		public string Tips { get; set; }

	}
}
