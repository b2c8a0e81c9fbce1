/*
 * Code-behind for a tools view that accepts files dropped from outside and hands their paths to
 * the ToolsViewModel in its DataContext. Three drop handlers share the same checks and differ only
 * in the list they fill: the queue, the hash list or the rename list. OnDragOver shows a copy
 * cursor only when the dragged data holds files.
 */
using System.Windows;
using System.Windows.Controls;
using DallaRex.UI.ViewModels;

namespace DallaRex.UI.Views
{
    public partial class ToolsView : UserControl
    {
        public ToolsView()
        {
            InitializeComponent();
        }

        private void OnImageDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Paths go to the view model unfiltered; when the DataContext is not a
                // ToolsViewModel the drop is dropped silently.
                if (e.Data.GetData(DataFormats.FileDrop) is string[] files && 
                    DataContext is ToolsViewModel vm)
                {
                    vm.AddFilesToQueue(files);
                }
            }
        }

        private void OnDragOver(object sender, DragEventArgs e)
        {
            // Non-file data gets None so the drop is refused, and Handled keeps default handling
            // from overriding this effect.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void OnHashDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                if (e.Data.GetData(DataFormats.FileDrop) is string[] files && 
                    DataContext is ToolsViewModel vm)
                {
                    vm.AddFilesToHash(files);
                }
            }
        }

        private void OnRenameDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                if (e.Data.GetData(DataFormats.FileDrop) is string[] files && 
                    DataContext is ToolsViewModel vm)
                {
                    vm.AddFilesToRename(files);
                }
            }
        }
    }
}
