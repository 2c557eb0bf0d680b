/*
 * Value object for a task identifier in the form "Task[NNNN]". It can be built from an index,
 * which is formatted into the text, or from text, whose index is parsed back out. Equality and
 * hashing use only the text, never the parsed index.
 */
using Keyence.VSSdk.Framework;
using System;

namespace Keyence.VSSdk
{
    /// <summary>
    /// タスクID（Task[NNNN]のフォーマット）。
    /// </summary>
    public class VSTaskId : ValueObjectBase<VSTaskId>
    {
        /// <summary>
        /// Never null, because the string constructor replaces null with an empty string.
        /// </summary>
        private readonly string _value;   // 例: "Task[0000]"
        /// <summary>
        /// Holds -1 (InvalidIndex) when the text did not parse.
        /// </summary>
        private readonly int _index;      // 数値部分（0..)

        public const int InvalidIndex = -1; // 不正なIndexを意味する定数

        /// <summary>
        /// Index（0..）からVSTaskIdを生成。
        /// </summary>
        public VSTaskId(int taskIndex)
        {
            _index = taskIndex;
            // D4 pads to at least four digits: 3 gives "Task[0003]", 12345 gives "Task[12345]",
            // and -1 gives "Task[-0001]".
            _value = $"Task[{taskIndex:D4}]";
        }

        /// <summary>
        /// VS Framework形式の文字列からVSTaskIdを生成する。
        /// 無効な文字列を与えた場合、Indexは-1となる。
        /// </summary>
        public VSTaskId(string value)
        {
            // Null becomes an empty string, which fails parsing and yields InvalidIndex.
            _value = value ?? string.Empty;
            _index = ParseIndex(_value);
        }

        /// <summary>
        /// VS Framework形式の文字列表現。
        /// 例："Task[0000]", "Task[0001]"
        /// </summary>
        public string Value => _value;

        /// <summary>
        /// Index番号。
        /// 例"Task[0000]"なら0、"Task[0002]"なら2。
        /// 不正な場合は-1（InvalidIndex）が設定される。
        /// </summary>
        public int Index => _index;

        /// <summary>
        /// メインタスク（Task[0000]）を表すインスタンス
        /// </summary>
        public static VSTaskId MainTask => new VSTaskId(0);

        // 値比較で等価性を定義
        protected override bool EqualsCore(VSTaskId other)
        {
            // Because only text is compared, "Task[1]" and "Task[0001]" both have Index 1 but are
            // not equal.
            return _value == other._value;
        }

        // ハッシュもValueを元に
        protected override int GetHashCodeCore()
        {
            return _value.GetHashCode();
        }

        /// <summary>
        /// 文字列からタスク番号（Index）を抽出する。
        /// </summary>
        private static int ParseIndex(string value)
        {
            // Substring(5, Length-6) takes the text between "Task[" and the final "]":
            // "Task[0002]" gives "0002" and then 2, while "Task[]" gives an empty string and
            // fails. int.TryParse also accepts a sign, so "Task[-1]" yields -1, which cannot be
            // told apart from InvalidIndex.
            if (value != null
                && value.StartsWith("Task[", StringComparison.Ordinal)
                && value.EndsWith("]")
                && int.TryParse(value.Substring(5, value.Length - 6), out var index))
            {
                return index;
            }
            return InvalidIndex;
        }
    }
}
