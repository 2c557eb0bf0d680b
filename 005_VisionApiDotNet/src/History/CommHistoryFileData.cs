namespace VisionApiDotNet.History
{
    /// <summary>
    /// 通信履歴ファイルデータクラス
    /// </summary>
    class CommHistoryFileData
    {
        # region プロパティ（JSONに出力するもの）

        /// <summary>
        /// 通信履歴(CommHistoryItem)配列
        /// </summary>
        public CommHistoryItem[] Items { get; set; } = null;

        #endregion
    }
}
