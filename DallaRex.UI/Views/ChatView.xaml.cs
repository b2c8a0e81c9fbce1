/*
 * Lets users drag files from outside onto the chat view and hands the first dropped path to the
 * view model, together with the peer list entry under the cursor. During the drag, an overlay
 * shows text naming the target: the hovered peer if there is one, else the view model's selected
 * peer, else the broadcast channel. The overlay is hidden when the cursor truly leaves the
 * control, and again at drop time. FindPeerUnderPoint walks up the visual tree from a hit-test
 * result to a ListBoxItem. FindPeerAtScreenPoint first converts screen coordinates, so code
 * outside this view can reuse the lookup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DallaRex.Core.Models;
using DallaRex.UI.ViewModels;

namespace DallaRex.UI.Views
{
    public partial class ChatView : UserControl
    {
        public ChatView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only file drops are accepted here; any other data is left unhandled, so default
        /// processing continues.
        /// </summary>
        private void ChatView_PreviewDragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                UpdateDragDropOverlay(e, true);
                e.Handled = true;
            }
        }

        /// <summary>
        /// For non-file data, Effects is set to None so the cursor shows the drop is refused.
        /// DragOver also refreshes the overlay text as the pointer moves from one peer to another.
        /// </summary>
        private void ChatView_PreviewDragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                UpdateDragDropOverlay(e, true);
                e.Handled = true;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// DragLeave also fires when the pointer moves into child elements. So the overlay is
        /// hidden only when the position lies outside this control's 0..ActualWidth by
        /// 0..ActualHeight box. For example, X = -3 hides it, while X = 40 over a child keeps it.
        /// </summary>
        private void ChatView_PreviewDragLeave(object sender, DragEventArgs e)
        {
            // Check if mouse left the control bounds
            Point pt = e.GetPosition(this);
            if (pt.X < 0 || pt.Y < 0 || pt.X >= ActualWidth || pt.Y >= ActualHeight)
            {
                HideDragDropOverlay();
            }
        }

        private void ChatView_PreviewDrop(object sender, DragEventArgs e)
        {
            // The overlay is hidden first, so it clears even when the drop carries no usable file.
            HideDragDropOverlay();
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Handled = true;
                string[]? files = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (files != null && files.Length > 0)
                {
                    // Only the first path is used, and any other dropped paths are ignored. A
                    // directory path fails File.Exists, so nothing is attached for it.
                    string firstFile = files[0];
                    if (System.IO.File.Exists(firstFile))
                    {
                        if (DataContext is ChatViewModel vm)
                        {
                            // Find which peer was dropped on
                            ChatPeer? dropTarget = FindPeerUnderPoint(e.GetPosition(PeersListBox));
                            vm.AttachFileFromPath(firstFile, dropTarget);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Passing false only hides the overlay; both callers in this class pass true.
        /// </summary>
        private void UpdateDragDropOverlay(DragEventArgs e, bool isOver)
        {
            if (!isOver)
            {
                HideDragDropOverlay();
                return;
            }

            if (DragDropOverlay != null)
            {
                DragDropOverlay.Visibility = Visibility.Visible;

                // Inspect which pc is hovered or active
                if (DataContext is ChatViewModel vm && DragTargetInfoText != null)
                {
                    ChatPeer? hovered = FindPeerUnderPoint(e.GetPosition(PeersListBox));
                    if (hovered != null)
                    {
                        // The broadcast flag is checked before IsLocalPc, so a peer with both
                        // flags set gets the broadcast text.
                        if (hovered.IsBroadcastPeer)
                            DragTargetInfoText.Text = "Fișierul va fi trimis către: 📢 Toate Calculatoarele (Canal Public)";
                        else if (hovered.IsLocalPc)
                            DragTargetInfoText.Text = "Fișierul va fi atașat pentru: 💻 Acest PC (" + hovered.ComputerName + ")";
                        else
                            DragTargetInfoText.Text = $"Fișierul va fi trimis pe privat către: 💻 {hovered.ComputerName} ({hovered.UserName})";
                    }
                    else
                    {
                        // If not hovering a specific peer, show the currently active/selected target
                        ChatPeer? currentTarget = vm.SelectedPeer;
                        // A null selection or a broadcast selection both fall through to the
                        // broadcast-channel text.
                        if (currentTarget != null && !currentTarget.IsBroadcastPeer)
                        {
                            if (currentTarget.IsLocalPc)
                                DragTargetInfoText.Text = "Fișierul va fi atașat pentru: 💻 Acest PC (" + currentTarget.ComputerName + ")";
                            else
                                DragTargetInfoText.Text = $"Fișierul va fi trimis pe privat către: 💻 {currentTarget.ComputerName} ({currentTarget.UserName})";
                        }
                        else
                        {
                            DragTargetInfoText.Text = "Fișierul va fi trimis pe canalul: 📢 Toate Calculatoarele (Canal Public)";
                        }
                    }
                }
            }
        }

        private void HideDragDropOverlay()
        {
            if (DragDropOverlay != null)
            {
                DragDropOverlay.Visibility = Visibility.Collapsed;
            }
        }

        private ChatPeer? FindPeerUnderPoint(Point pt)
        {
            // Points outside the list's bounds return null without hit-testing. The comparison
            // uses >, so a point exactly on the right or bottom edge is still tested.
            if (PeersListBox == null || pt.X < 0 || pt.Y < 0 || pt.X > PeersListBox.ActualWidth || pt.Y > PeersListBox.ActualHeight)
            {
                return null;
            }

            var hitTest = VisualTreeHelper.HitTest(PeersListBox, pt);
            if (hitTest?.VisualHit != null)
            {
                DependencyObject current = hitTest.VisualHit;
                // The walk climbs parents until it finds a ListBoxItem whose DataContext is a
                // ChatPeer, and stops at the list box itself. Hits on padding or empty space
                // therefore give null.
                while (current != null && current != PeersListBox)
                {
                    if (current is ListBoxItem item && item.DataContext is ChatPeer peer)
                    {
                        return peer;
                    }
                    current = VisualTreeHelper.GetParent(current);
                }
            }
            return null;
        }

        /// <summary>
        /// Hit-test against the PeersListBox at the given screen coordinates.
        /// </summary>
        public ChatPeer? FindPeerAtScreenPoint(Point screenPt)
        {
            // A hidden list returns null before conversion is tried. Any exception thrown by
            // PointFromScreen also yields null instead of propagating.
            if (PeersListBox == null || !PeersListBox.IsVisible)
            {
                return null;
            }
            try
            {
                var localPt = PeersListBox.PointFromScreen(screenPt);
                return FindPeerUnderPoint(localPt);
            }
            catch
            {
                return null;
            }
        }
    }
}
