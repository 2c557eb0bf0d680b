/*
 * A dialog that asks for a 1-based row position, prefilled with the current one. The move handler
 * accepts only an integer from 1 to count; otherwise it shows a formatted error and stays open.
 * Position is set only on success, together with DialogResult true.
 */
using System.Globalization;
using System.Windows;

namespace Valrolor.UI
{
    /// <summary>Saisie interne du déplacement d'une ligne.</summary>
    internal partial class TableRowMoveWindow : Window
    {
        private readonly int count;
        internal int Position { get; private set; }
        internal TableRowMoveWindow(int count, int position)
        {
            InitializeComponent();
            this.count = count;
            // The given position is shown without checking it against count.
            PositionField.Text = position.ToString(CultureInfo.CurrentCulture);
        }
        private void OnMove(object sender, RoutedEventArgs e)
        {
            // With a count of 5, "0", "6" and "abc" are rejected; "3" is accepted. Integer style
            // allows a sign and surrounding spaces but no thousands separators.
            if (!int.TryParse(PositionField.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out int value) ||
                value < 1 || value > count) { ErrorText.Text = string.Format(CultureInfo.CurrentCulture, Properties.ResTableCommands.InvalidPosition, count); return; }
            Position = value;
            DialogResult = true;
        }
    }
}
