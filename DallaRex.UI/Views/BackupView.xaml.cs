/*
 * Loads the backup view and runs the selected cloud item's action when the list is double-clicked;
 * the returned task is discarded and not awaited.
 */
using System.Windows.Controls;
using System.Windows.Input;
using DallaRex.UI.ViewModels;

namespace DallaRex.UI.Views;

public partial class BackupView : UserControl
{
    public BackupView()
    {
        InitializeComponent();
    }

    private void CloudItemsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is BackupViewModel vm && vm.SelectedCloudItem != null)
        {
            _ = vm.HandleItemActionAsync(vm.SelectedCloudItem);
        }
    }
}
