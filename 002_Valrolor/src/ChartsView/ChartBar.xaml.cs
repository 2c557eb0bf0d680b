/*
 * Code-behind for a bar user control: maximum, progress, label text and label visibility are plain
 * properties that raise PropertyChanged only when the stored value changes. Two brush properties
 * forward straight to the ChartProgressBar element. A size handler keeps a text block placed
 * relative to the control's centre.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;
using System.Runtime.CompilerServices;
namespace Valrolor.ChartsView
{
    /// <summary>
    /// ChartBar.xaml 的交互逻辑
    /// </summary>
    public partial class ChartBar : UserControl, INotifyPropertyChanged
    {
        private double maximumValue;
        public double MaximumValue
        {
            get { return maximumValue; }
            set
            {
                // Plain != comparison, so assigning NaN raises PropertyChanged every time, since
                // NaN never equals itself.
                if (maximumValue != value)
                {
                    maximumValue = value;
                    OnPropertyChanged();
                }
            }
        }
        private double progressValue;

        public double ProgressValue
        {
            get { return progressValue; }
            set
            {
                if (progressValue != value)
                {
                    progressValue = value;
                    OnPropertyChanged();
                }
            }
        }
        private string label;
        public string Label
        {
            get { return label; }
            set
            {
                if (label != value)
                {
                    label = value;
                    OnPropertyChanged();
                }
            }
        }
        private Visibility labelVisibility;
        public Visibility LabelVisibility
        {
            get { return labelVisibility; }
            set
            {
                if (labelVisibility != value)
                {
                    labelVisibility = value;
                    OnPropertyChanged();
                }
            }
        }
        /// <summary>
        /// No backing field: these read and write the inner element directly, so they raise no
        /// PropertyChanged.
        /// </summary>
        public Brush ForegroundBar { get { return ChartProgressBar.Foreground; } set { ChartProgressBar.Foreground = value; } }
        public Brush BackgroundBar { get { return ChartProgressBar.Background; } set { ChartProgressBar.Background = value; } }
        public ChartBar()
        {
            InitializeComponent();
        }

        private void Label_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (sender is TextBlock textBlock)
            {
                // Puts the text's right edge at half the control's width. Example: control width
                // 40 and text width 30 give a left offset of -10.
                Canvas.SetLeft(textBlock, -e.NewSize.Width + ActualWidth / 2);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters pass no argument.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
