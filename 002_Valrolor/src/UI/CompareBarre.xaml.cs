using System.Windows.Controls;

namespace Valrolor.UI
{
    /// <summary>
    /// Logique d'interaction pour CompareBarre.xaml
    /// </summary>
    public partial class CompareBarre : UserControl
    {
        public CompareBarre()
        {
            // Loads the markup, which holds only an empty grid.
            InitializeComponent();
        }
    }
}
