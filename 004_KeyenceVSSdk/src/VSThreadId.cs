/*
 * Value object for a thread identifier in the form "Thread[TTTT][NNNN]". It can be built from two
 * indices, from a VSTaskId plus a thread index, or from text. Only the thread index is stored as a
 * number; the task index exists only inside the text. A null task counts as task 0. Equality and
 * hashing use only the text, so zero-padded and unpadded forms differ.
 */
using Keyence.VSSdk.Framework;
using System;

namespace Keyence.VSSdk
{
    /// <summary>
    /// スレッドID（Thread[NNNN][NNNN]のフォーマット）。
    /// 第一引数がタスクのIndex（0始まり）、
    /// 第二引数がタスク内でのスレッドIndex（0始まり）。
    /// </summary>
    public class VSThreadId : ValueObjectBase<VSThreadId>
    {
        private readonly string _value;         // 例: "Thread[0000][0000]"
        /// <summary>
        /// Parsed from the last bracket group when built from text; it is InvalidIndex (-1) when
        /// parsing fails.
        /// </summary>
        private readonly int _threadIndex;      // スレッドIndex（0..）

        public const int InvalidIndex = -1; // 不正なIndexを意味する定数

        /// <summary>
        /// TaskIndex・ThreadIndex（0..）から VSThreadId を生成。
        /// </summary>
        public VSThreadId(int taskIndex, int threadIndex)
        {
            _threadIndex = threadIndex;
            // Each index is padded to four digits, so (1, 2) gives "Thread[0001][0002]", and
            // negative values keep their sign, as in "-0001".
            _value = $"Thread[{taskIndex:D4}][{threadIndex:D4}]";
        }

        /// <summary>
        /// VSタスクオブジェクトとThreadIndexからVSThreadIdを生成。
        /// VSタスクがnullの場合、当該タスクのIndexは0.
        /// </summary>
        public VSThreadId(VSTaskId taskId, int threadIndex)
        {
            // A task built from invalid text has Index -1, which produces "Thread[-0001][...]"
            // rather than being rejected.
            var taskIndex = taskId != null ? taskId.Index : 0;
            _threadIndex = threadIndex;
            _value = $"Thread[{taskIndex:D4}][{threadIndex:D4}]";
        }

        /// <summary>
        /// VS Framework形式の文字列からVSThreadIdを生成する。
        /// 無効な文字列を与えた場合、Indexは-1となる。
        /// </summary>
        public VSThreadId(string value)
        {
            _value = value ?? string.Empty;
            // Null becomes an empty string, which fails parsing and yields InvalidIndex.
            _threadIndex = ParseThreadIndex(_value);
        }

        /// <summary>
        /// VS Framework形式の文字列表現。
        /// 例："Thread[0000][0000]", "Thread[0000][0001]"
        /// </summary>
        public string Value => _value;

        /// <summary>
        /// スレッド番号
        /// 例"Thread[0000][0000]"なら0。 
        /// 不正な場合は-1（InvalidIndex）が設定される。
        /// </summary>
        public int ThreadIndex => _threadIndex;

        /// <summary>
        /// VSタスクオブジェクトから、メインスレッド（Thread[TTTT][0000]）を表すインスタンスを生成。
        /// VSタスクがnullの場合、当該タスクのIndexは0.
        /// </summary>
        public static VSThreadId DefaultThread(VSTaskId taskId)
        {
            // Null falls back to task 0, the same as in the VSTaskId constructor; the thread index
            // is always 0.
            var taskIndex = taskId != null ? taskId.Index : 0;

            return new VSThreadId(taskIndex, 0);
        }

        /// <summary>
        /// 値比較で等価性を定義
        /// </summary>
        protected override bool EqualsCore(VSThreadId other)
        {
            // Compares only the text, so two ids that differ only in zero padding are not equal.
            return _value == other._value;
        }

        /// <summary>
        /// ハッシュもValueを元に
        /// </summary>
        protected override int GetHashCodeCore()
        {
            return _value.GetHashCode();
        }

        /// <summary>
        /// 文字列からスレッド番号を抽出する。
        /// </summary>
        private static int ParseThreadIndex(string value)
        {
            if (value != null
                && value.StartsWith("Thread[", StringComparison.Ordinal)
                && value.EndsWith("]"))
            {
                // '[' at index 6 belongs to "Thread[". Requiring the last '[' to be above 7 means
                // a second group exists with at least one character before it. Example:
                // "Thread[0000][0003]" has '[' at 12, and Substring(13, 18-12-2) gives "0003",
                // which is 3. The text before the last '[' is not checked, so "Thread[x[5]" also
                // yields 5.
                var beginSecond = value.LastIndexOf('[');
                if (beginSecond > 7 && int.TryParse(value.Substring(beginSecond + 1, value.Length - beginSecond - 2), out var threadIndex))
                {
                    return threadIndex;
                }
            }
            return InvalidIndex;
        }
    }
}
