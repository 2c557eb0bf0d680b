using System.IO.Compression;

namespace CoreToolKit.IO
{
    /// <summary>Text or table rows content for a Word bookmark.</summary>
    public sealed class WordBookmarkContent
    {
        /// <summary>
        /// Text and TableStyle start empty rather than null; Rows, RowStyles, TableLayout and
        /// FollowingTable start null.
        /// </summary>
        public string Text { get; set; } = string.Empty;
        public string[][] Rows { get; set; }
        public string[] RowStyles { get; set; }
        public int MaximumRows { get; set; } = 1000;
        /// <summary>Table layout used when writing the rows.</summary>
        public WordTableLayout TableLayout { get; set; }
        public string TableStyle { get; set; } = string.Empty;
        public WordBookmarkContent FollowingTable { get; set; }
    }
}
