using System.Windows;
using System.Windows.Data;

namespace Valrolor.Converters
{
    public partial class CornerRadiusConverter : IMultiValueConverter
    {
    }
}
