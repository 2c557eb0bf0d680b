using System.Windows.Controls;

namespace Valrolor.UI
{
  /// <summary>
  /// Logique d'interaction pour NumericPanel.xaml
  /// </summary>
  public partial class NumericPanel : UserControl
  {
    /// <summary>
    /// Empty control; the constructor only loads its XAML.
    /// </summary>
    public NumericPanel()
    {
      InitializeComponent();
    }
  }
}
