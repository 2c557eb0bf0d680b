/*
 * Code-behind for a user control whose constructor only loads its markup.
 */
using System.Windows.Controls;

namespace Valrolor.UI
{
    public partial class StatePanel : UserControl
    {
        public StatePanel()
        {
            InitializeComponent();
        }
    }
}
