/*
 * Shows traceability records as a row of one-minute bars over a window whose length in minutes
 * comes from a numeric text box and whose end either follows the newest records or is stepped by
 * the user. UpdateCharts first adds or removes ChartBar controls to match the window length, then
 * derives StartDate from EndDate. Setting StartDate rewrites EndDate, and setting EndDate refills
 * every bar through UpdateValueChartBars. Per-bar values come from UpdateChartBarsCallback, and
 * their sums are published in TotalPeriod. The RecordAdded subscription is dropped on Unloaded,
 * restored on Loaded, and moved when the source is replaced.
 */
namespace Valrolor.ChartsView
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using Valrolor.Data;
    using Valrolor.Extensions;
    using Valrolor.UI;

    /// <summary>
    /// Interaction logic for Reporting.xaml
    /// </summary>
    public partial class Reporting : UserControl, INotifyPropertyChanged
    {

        public static readonly DependencyProperty ChevronBrushProperty = DependencyProperty.Register(nameof(ChevronBrush), typeof(Brush), typeof(Reporting),
            new PropertyMetadata(Brushes.White));

        public static readonly DependencyProperty ChevronTemplateProperty = DependencyProperty.Register(nameof(ChevronTemplate), typeof(DataTemplate), typeof(Reporting));

        public Brush ChevronBrush
        {
            get => (Brush)GetValue(ChevronBrushProperty);
            set => SetValue(ChevronBrushProperty, value);
        }

        public DataTemplate ChevronTemplate
        {
            get => (DataTemplate)GetValue(ChevronTemplateProperty);
            set => SetValue(ChevronTemplateProperty, value);
        }

        private Traceability<object>? prodDataTraceability;
        public Traceability<object>? ProdDataTraceability
        {
            get => prodDataTraceability;
            // The old source is unsubscribed first so it stops driving this control, then the bars
            // and dates are rebuilt for the new source, which may be null.
            set
            {
                if (prodDataTraceability is not null)
                {
                    prodDataTraceability.RecordAdded -= ProdDataTraceability_RecordAdded;
                }

                prodDataTraceability = value;

                if (prodDataTraceability is not null)
                {
                    prodDataTraceability.RecordAdded += ProdDataTraceability_RecordAdded;
                }
                UpdateCharts();
            }
        }

        /// <summary>
        /// Bar i covers minute i of the window and is also a child of BarGraphContainer.
        /// lastAxisValue is the number of bars built so far, and currentAxisValue is the requested
        /// window length in minutes.
        /// </summary>
        private readonly List<ChartBar> chartBars = new();
        private int lastAxisValue;
        private int currentAxisValue;

        private string startDate = string.Empty;
        public string StartDate
        {
            get => startDate;
            // Keeps the window length fixed by moving EndDate, which refills the bars. For
            // example, a start of 10:00:59 with a 15-minute window gives an end of 10:15:59.
            // Unparsable text leaves EndDate unchanged.
            set
            {
                startDate = value;
                if (DateTime.TryParse(startDate, out var parsedStartDateTime))
                {
                    parsedStartDateTime = parsedStartDateTime.AddMinutes(currentAxisValue);
                    EndDate = parsedStartDateTime.ToString();
                }
                OnPropertyChanged(nameof(StartDate));
            }
        }

        private string endDate = string.Empty;
        public string EndDate
        {
            get => endDate;
            set
            {
                endDate = value;
                UpdateValueChartBars();
                OnPropertyChanged(nameof(EndDate));
            }
        }

        /// <summary>
        /// While true, each new record moves the window end to the current minute. DecDateTime
        /// clears it, and IncDateTime sets it again once the end reaches the present.
        /// </summary>
        private bool viewMoreRecent = true;

        private string totalPeriod = string.Empty;
        public string TotalPeriod
        {
            get => totalPeriod;
            set
            {
                totalPeriod = value;
                OnPropertyChanged(nameof(TotalPeriod));
            }
        }

        public UpdateChartBarsDelegate? UpdateChartBarsCallback { get; set; }

        /// <summary>
        /// The returned pair is stored into the bar's ProgressValue and MaximumValue. A
        /// ProgressValue of -1 stops the filling of later bars.
        /// </summary>
        public delegate (double Value, double MaximumValue) UpdateChartBarsDelegate(int index, ChartBar currentChartBar);

        public Reporting()
        {
            InitializeComponent();
            this.Loaded += Reporting_Loaded;
            this.Unloaded += Reporting_Unloaded;
        }

        /// <summary>
        /// Removing before adding keeps exactly one subscription when Loaded follows Unloaded or
        /// follows the setter's own subscription.
        /// </summary>
        private void Reporting_Loaded(object sender, RoutedEventArgs e)
        {
            if (prodDataTraceability is not null)
            {
                prodDataTraceability.RecordAdded -= ProdDataTraceability_RecordAdded;
                prodDataTraceability.RecordAdded += ProdDataTraceability_RecordAdded;
            }
        }

        private void Reporting_Unloaded(object sender, RoutedEventArgs e)
        {
            if (prodDataTraceability is not null)
            {
                prodDataTraceability.RecordAdded -= ProdDataTraceability_RecordAdded;
            }
        }

        private void ProdDataTraceability_RecordAdded(object? sender, Traceability<object>.TraceabilityRecord e)
        {
            if (viewMoreRecent)
            {
                // The work is posted to the UI thread because it changes bars and bound
                // properties.
                this.Dispatcher.BeginInvokeOnUIThread(() =>
                {
                    // Rounds up to the last second of the current minute, so 10:15:23 becomes
                    // 10:15:59.
                    var date = DateTime.Now.AddSeconds((59) - (DateTime.Now.Second));
                    EndDate = (date).ToString();
                    UpdateCharts();
                });
            }
        }

        /// <summary>
        /// The bars must be resized first, because UpdateDate sets StartDate, which sets EndDate,
        /// which fills the bars.
        /// </summary>
        private void UpdateCharts()
        {
            UpdateChartBars();
            UpdateDate();
        }

        private void UpdateDate()
        {
            DateTime currentEndDateTime = DateTime.Now;
            // An empty or unparsable EndDate, as at first load, falls back to the end of the
            // current minute and resumes following new records.
            if (!DateTime.TryParse(EndDate, out currentEndDateTime))
            {
                currentEndDateTime = DateTime.Now.AddSeconds((59) - (DateTime.Now.Second));
                viewMoreRecent = true;
            }
            var currentStartDateTime = currentEndDateTime.AddMinutes(-currentAxisValue);
            StartDate = currentStartDateTime.ToString();
        }

        private void UpdateChartBars()
        {
            // Growing appends bars at the end. Shrinking removes them from the last index down, so
            // going from 5 to 3 removes indices 4 then 3. The Count guard skips indices that were
            // never built.
            if (currentAxisValue != lastAxisValue)
            {
                if (currentAxisValue > lastAxisValue)
                {
                    for (int i = lastAxisValue; i < currentAxisValue; i++)
                    {
                        ChartBar chartBar = new ChartBar
                        {
                            Margin = new Thickness(4),
                            MinWidth = 24,
                            MaximumValue = 0,
                            ProgressValue = 0,
                            Label = "",
                        };
                        chartBars.Add(chartBar);
                        BarGraphContainer.Children.Add(chartBar);
                    }
                }
                else
                {
                    for (int i = lastAxisValue - 1; i >= currentAxisValue; i--)
                    {
                        if (i < chartBars.Count)
                        {
                            BarGraphContainer.Children.Remove(chartBars[i]);
                            chartBars.RemoveAt(i);
                        }
                    }
                }

                // One column per bar, so every bar gets an equal share of the width.
                BarGraphContainer.Columns = currentAxisValue;
                lastAxisValue = currentAxisValue;
            }
        }

        private void UpdateValueChartBars()
        {
            // If either date fails to parse, the bars keep their previous values.
            if (!DateTime.TryParse(StartDate, out DateTime parsedStartDate) || !DateTime.TryParse(EndDate, out DateTime parsedEndDate))
            {
                return;
            }

            // Both ends of the window are inclusive. With no record in the window, the bars are
            // cleared and TotalPeriod shows zero.
            var datedTraceability = ProdDataTraceability?.Values
                .Where(record => record.Timestamp >= parsedStartDate && record.Timestamp <= parsedEndDate)
                .ToList();

            // Every bar is reset first so that values from an earlier window do not remain.
            foreach (var chartBar in chartBars)
            {
                chartBar.MaximumValue = 0;
                chartBar.ProgressValue = 0;
                chartBar.Label = "";
            }

            if (datedTraceability is null || datedTraceability.Count == 0)
            {
                TotalPeriod = "0 conformes / 0";
                return;
            }

            int max = 0;
            int progress = 0;
            int j = 0;
            int i = 0;

            // Walks records with j and minute buckets with i. Bucket i spans start+i to start+i+1
            // minutes, inclusive at both ends, so a record exactly on a boundary lands in the
            // lower bucket. For a start of 10:00:59, a record at 10:02:30 is past bucket 0, which
            // ends at 10:01:59, so i becomes 1. Bucket 1 ends at 10:02:59, so the record matches
            // and the callback gets index 1. A record earlier than bucket i is passed over.
            while ((j < datedTraceability.Count) && (i < chartBars.Count))
            {
                if (chartBars[i].Label == "")  // Check if the label has not been set
                {
                    // Labels the bucket start plus one second, so bucket 2 from 10:00:59 reads
                    // 10:03:00. Only buckets the walk reaches receive a label.
                    chartBars[i].Label = parsedStartDate.AddMinutes(i).AddSeconds(1).ToString();
                }

                if ((datedTraceability[j].Timestamp >= parsedStartDate.AddMinutes(i)) && (datedTraceability[j].Timestamp <= parsedStartDate.AddMinutes(i + 1)))
                {
                    // Called once per matching record. The result replaces the bar's values rather
                    // than adding to them.
                    var values = UpdateChartBarsCallback?.Invoke(i, chartBars[i]);
                    if (values != null)
                    {
                        (chartBars[i].ProgressValue, chartBars[i].MaximumValue) = values.Value;
                    }

                    // Stops the whole walk, so later bars stay at zero.
                    if (chartBars[i].ProgressValue == -1)
                    {
                        break;
                    }
                }
                // Move to the next range if value is greater than range
                else if (datedTraceability[j].Timestamp > parsedStartDate.AddMinutes(i + 1))
                {
                    i++;
                    continue;
                }
                j++;
            }

            // Sums cover all bars. The cast to int truncates any fractional part.
            max = (int)chartBars.Select(bar => bar.MaximumValue).Sum();
            progress = (int)chartBars.Select(bar => bar.ProgressValue).Sum();
            TotalPeriod = $"{progress} conformes / {max}";
        }


        private void NumbersElementsAxisChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBoxNumeric textBoxNumeric)
            {
                // The numeric value is truncated to whole minutes.
                currentAxisValue = (int)textBoxNumeric.Value;
                UpdateCharts();
            }
        }

        /// <summary>
        /// Moves the end forward one minute and stops following new records. An end at or past now
        /// is clamped to the end of the current minute and following resumes.
        /// </summary>
        private void IncDateTime(object sender, RoutedEventArgs e)
        {
            if (!DateTime.TryParse(EndDate, out DateTime parsedDateTime))
            {
                parsedDateTime = DateTime.Now.AddSeconds(-DateTime.Now.Second);
                viewMoreRecent = true;
            }
            else
            {
                parsedDateTime = parsedDateTime.AddMinutes(1);
                viewMoreRecent = false;
            }
            if (parsedDateTime >= DateTime.Now)
            {
                parsedDateTime = DateTime.Now.AddSeconds(59 - DateTime.Now.Second);
                viewMoreRecent = true;
            }
            EndDate = parsedDateTime.ToString();
            UpdateCharts();
        }

        /// <summary>
        /// Moves the end back one minute and stops following new records. An unparsable end
        /// restarts from now.
        /// </summary>
        private void DecDateTime(object sender, RoutedEventArgs e)
        {
            if (!DateTime.TryParse(EndDate, out DateTime parsedDateTime))
            {
                parsedDateTime = DateTime.Now;
                viewMoreRecent = true;
            }
            else
            {
                parsedDateTime = parsedDateTime.AddMinutes(-1);
                viewMoreRecent = false;
            }
            EndDate = parsedDateTime.ToString();
            UpdateCharts();
        }

        private void StartDateChanged(object sender, TextChangedEventArgs e)
        {
            // The end is placed one window length after the typed start, then UpdateCharts derives
            // StartDate again from that end.
            if (sender is TextBox textBox && DateTime.TryParse(textBox.Text, out DateTime parsedDateTime))
            {
                parsedDateTime = parsedDateTime.AddMinutes(currentAxisValue);
                EndDate = parsedDateTime.ToString();
                UpdateCharts();
            }
        }

        private void EndDateChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox)
            {
                UpdateCharts();
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the calling property's name when no name is passed.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
