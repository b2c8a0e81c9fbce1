/*
 * Code-behind for a WPF server manager view that passes UI events to the ServerManagerViewModel
 * found in its DataContext. Tab buttons, the Enter key in the terminal input and quick-command
 * buttons set view-model properties or run ExecuteTerminalCommand, and double-clicks on folder
 * rows move the local or remote file listing. Once a view model is attached, its TerminalOutput
 * changes scroll the terminal to the end and its EditServer changes copy the password into the
 * PasswordBox. The password is copied in both directions, and a shared flag keeps each write from
 * echoing back through the other handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DallaRex.Core.Models;
using DallaRex.UI.ViewModels;

namespace DallaRex.UI.Views
{
    public partial class ServerManagerView : UserControl
    {
        /// <summary>
        /// True only while one password sync direction is writing, so the change handler on the
        /// other side returns early instead of writing the value back.
        /// </summary>
        private bool _isUpdatingPassword;

        public ServerManagerView()
        {
            InitializeComponent();
            // The DataContext is usually assigned after construction, so subscribing waits for
            // this event rather than reading DataContext here.
            DataContextChanged += ServerManagerView_DataContextChanged;
        }

        private void ServerManagerView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Any DataContext that is not a ServerManagerViewModel, including null, adds no
            // subscription.
            if (e.NewValue is ServerManagerViewModel vm)
            {
                vm.PropertyChanged += (s, args) =>
                {
                    if (args.PropertyName == nameof(ServerManagerViewModel.TerminalOutput))
                    {
                        // Background priority defers the scroll until after the layout pass for
                        // the new output, so ScrollToEnd reaches the real bottom.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // Any exception from scrolling is swallowed, so a failed scroll never
                            // breaks the output update.
                            try { TerminalScrollViewer?.ScrollToEnd(); } catch { }
                        }), System.Windows.Threading.DispatcherPriority.Background);
                    }

                    if (args.PropertyName == nameof(ServerManagerViewModel.EditServer))
                    {
                        SyncPasswordToBox();
                    }
                };
            }
        }

        private void Tab0_Click(object sender, RoutedEventArgs e) => SetTab(0);
        private void Tab1_Click(object sender, RoutedEventArgs e) => SetTab(1);
        private void Tab2_Click(object sender, RoutedEventArgs e) => SetTab(2);
        private void Tab3_Click(object sender, RoutedEventArgs e) => SetTab(3);
        private void Tab4_Click(object sender, RoutedEventArgs e) => SetTab(4);
        private void Tab5_Click(object sender, RoutedEventArgs e) => SetTab(5);

        /// <summary>
        /// Index 0 to 5 comes from the six tab buttons; no range check is made here.
        /// </summary>
        private void SetTab(int idx)
        {
            if (DataContext is ServerManagerViewModel vm) vm.SelectedTabIndex = idx;
        }

        /// <summary>
        /// A double-click on a folder row opens it; rows are found by the clicked element's data,
        /// so a double-click on a file or on empty space does nothing.
        /// </summary>
        private void LocalFiles_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is ServerManagerViewModel vm && (e.OriginalSource as FrameworkElement)?.DataContext is SftpRemoteItem { IsDirectory: true } folder)
                vm.LocalCurrentPath = folder.FullPath;
        }

        /// <summary>async void is safe here: LoadRemoteSftpAsync catches its own failures.</summary>
        private async void RemoteFiles_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is ServerManagerViewModel vm && (e.OriginalSource as FrameworkElement)?.DataContext is SftpRemoteItem { IsDirectory: true } folder)
                await vm.LoadRemoteSftpAsync(folder.FullPath);
        }

        private void TerminalInput_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Return runs the command, and the event is left unhandled so the key still
            // reaches the TextBox.
            if (e.Key == Key.Return)
            {
                if (DataContext is ServerManagerViewModel vm)
                {
                    if (vm.ExecuteTerminalCommand.CanExecute(null))
                        vm.ExecuteTerminalCommand.Execute(null);
                }
            }
        }

        private void QuickCmd_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string cmd)
            {
                if (DataContext is ServerManagerViewModel vm)
                {
                    // The button's Tag replaces whatever is typed in the input box, even when the
                    // command then cannot run.
                    vm.TerminalInput = cmd;
                    if (vm.ExecuteTerminalCommand.CanExecute(null))
                        vm.ExecuteTerminalCommand.Execute(null);
                }
            }
        }

        private void SyncPasswordToBox()
        {
            if (_isUpdatingPassword) return;
            if (DataContext is ServerManagerViewModel vm)
            {
                // Writing only on a real difference avoids a needless PasswordChanged; a null
                // view-model password differs from the box's empty text and is written as "".
                if (EditPasswordBox != null && EditPasswordBox.Password != vm.EditServer.Password)
                {
                    _isUpdatingPassword = true;
                    EditPasswordBox.Password = vm.EditServer.Password ?? "";
                    _isUpdatingPassword = false;
                }
            }
        }

        private void EditPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingPassword) return;
            if (DataContext is ServerManagerViewModel vm)
            {
                if (sender is PasswordBox pb)
                {
                    // The flag stops SyncPasswordToBox from copying the value straight back if
                    // this assignment raises an EditServer change.
                    _isUpdatingPassword = true;
                    vm.EditServer.Password = pb.Password;
                    _isUpdatingPassword = false;
                }
            }
        }
    }
}
