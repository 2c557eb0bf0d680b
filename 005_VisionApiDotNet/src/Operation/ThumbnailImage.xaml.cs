using System.Windows.Controls;
using System.Windows.Media;

namespace VisionApiDotNet.Operation
{
    /// <summary>
    /// 履歴サムネイル1枚分の表示.
    /// </summary>
    public partial class ThumbnailImage : UserControl
    {
        int number;
        long masterRevision;
        long historyRevision;

        public ThumbnailImage()
        {
            InitializeComponent();
        }

        public int Number { get => number; set { number = value; NumberText.Text = $"No.{value}"; } }

        public ImageSource ImageSource { get => ThumbnailImageControl.Source; set => ThumbnailImageControl.Source = value; }

        public string Path { get => PathText.Text; set => PathText.Text = value; }

        public long MasterRevision { get => masterRevision; set { masterRevision = value; MasterRevisionText.Text = $"MasterRevision={value}"; } }

        public long HistoryRevision { get => historyRevision; set { historyRevision = value; HistoryRevisionText.Text = $"HistoryRevision={value}"; } }

        public Brush Color { get => ThumbnailBorder.Background; set => ThumbnailBorder.Background = value; }

        public string Date { get => DateText.Text; set => DateText.Text = value; }
    }
}
