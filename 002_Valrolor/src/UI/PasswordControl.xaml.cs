using System.Windows.Controls;

namespace Valrolor.UI
{
  /// <summary>
  /// Logique d'interaction pour PasswordControl.xaml
  /// </summary>
  public partial class PasswordControl : UserControl
  {
    /// <summary>
    /// Empty control; the constructor only loads its XAML.
    /// </summary>
    public PasswordControl()
    {
      InitializeComponent();
    }
  }
}
