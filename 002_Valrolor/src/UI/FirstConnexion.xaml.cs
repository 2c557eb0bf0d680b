/*
 * Code-behind that only loads the control's XAML-defined layout.
 */
using System.Windows.Controls;

namespace Valrolor.UI
{
    public partial class FirstConnexion : UserControl
    {
        public FirstConnexion()
        {
            InitializeComponent();
        }

    }
}
