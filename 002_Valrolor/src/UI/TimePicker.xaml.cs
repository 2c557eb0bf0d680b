using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Valrolor.UI
{
   /// <summary>
   /// Drop-down listing every minute of the day.
   /// </summary>
   public partial class TimePicker : ComboBox
   {
      /// <summary>
      /// An empty choice followed by every minute of the day, formatted as HH:mm.
      /// </summary>
      public static ReadOnlyCollection<string> TimeOptions { get; } = Array.AsReadOnly(new[] { string.Empty }.Concat(Enumerable.Range(0, 1440).Select(minute => (minute / 60).ToString("00", CultureInfo.InvariantCulture) + ":" + (minute % 60).ToString("00", CultureInfo.InvariantCulture))).ToArray());
      /// <summary>
      /// Initializes the selection control.
      /// </summary>
      public TimePicker()
      {
         // Items come from the shared TimeOptions list set in XAML. It holds 1441 strings, with an
         // empty choice at index 0 and minute n at index n + 1, so 09:30 is at index 571.
         InitializeComponent();
      }
   }
}
