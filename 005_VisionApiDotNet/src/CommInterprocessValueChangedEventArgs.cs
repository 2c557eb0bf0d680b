using System;
using System.Runtime.Serialization;

namespace VisionApiDotNet
{
    /// <summary>
    /// プロセス間値が変更された際に呼出すイベントに渡す引数.
    /// </summary>
    [Serializable]
    [DataContract]
    public class CommInterprocessValueChangedEventArgs : EventArgs
    {
        /// <summary>
        /// プロセス間共有値のパス.
        /// </summary>
        [DataMember]
        public string Path { get; private set; }

        /// <summary>
        /// 変更後の値.
        /// </summary>
        [DataMember]
        public object NewValue { get; private set; }

        /// <summary>
        /// 変更前の値.
        /// </summary>
        [DataMember]
        public object OldValue { get; private set; }

        /// <summary>
        /// コンストラクタ.
        /// </summary>
        /// <param name="path">プロセス間共有値のパス.</param>
        /// <param name="newValue">変更後の値.</param>
        /// <param name="oldValue">変更前の値.</param>
        public CommInterprocessValueChangedEventArgs(string path, object newValue, object oldValue)
        {
            // OldValue is null when the path had no entry before. Both values are object-typed, so
            // their runtime types must be serializable for the data contract serializer when the
            // arguments cross WCF.
            this.Path = path;
            this.NewValue = newValue;
            this.OldValue = oldValue;
        }
    }
}
