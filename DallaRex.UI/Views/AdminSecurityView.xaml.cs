/*
 * Code-behind that only loads the view defined in XAML.
 */
using System.Windows.Controls;

namespace DallaRex.UI.Views;

public partial class AdminSecurityView : UserControl
{
    public AdminSecurityView()
    {
        InitializeComponent();
    }
}
